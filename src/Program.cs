/*
 * Verifies each command-line assembly path in turn; a failure is printed, the remaining paths
 * still run, and the exit code becomes 1.
 */
using System;

namespace Unity
{
	static class Program
	{
		static int Main(string[] args)
		{
			int result = 0;

			foreach (string path in args)
			{
				try
				{
					WP8Verify.Process(path);
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to verify \"{0}\": {1}", path, e);
					result = 1;
				}
			}

			return result;
		}
	}
}
