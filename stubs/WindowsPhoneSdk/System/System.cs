// Stand-in for the Windows Phone 8 SDK's reference System.dll. It declares a chosen subset of its
// types, with empty bodies, so that WP8Verify can index their names; a type left out here is
// reported as missing.

namespace System
{
	public class Uri
	{
	}
}

namespace System.Collections.Generic
{
	public class Queue<T> : IEnumerable<T>
	{
	}

	public class Stack<T> : IEnumerable<T>
	{
	}
}
