using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Unity.Tests.Sample
{
	/// <summary>
	/// Verified by the tests: uses types that the stand-in reference assemblies lack as base type,
	/// field type, in method bodies and in a nested type, beside types that they hold.
	/// </summary>
	class Sample : ArrayList
	{
		private Hashtable table = new Hashtable();
		private List<string> names = new List<string>();
		private Uri address = new Uri("http://localhost/");

		private long Big()
		{
			return 5000000000L;
		}

		private void Fill()
		{
			Stack stack = new Stack();
			stack.Push(1);
			stack.Push(2);
		}

		class Nested : ICloneable
		{
			private HybridDictionary entries = new HybridDictionary();

			public object Clone()
			{
				return entries;
			}
		}
	}
}
