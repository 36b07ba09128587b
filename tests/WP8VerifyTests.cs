/*
 * xUnit tests that run WP8Verify on the compiled Sample type and check the warnings it prints and
 * the exit code it returns. Most checks call the program's entry point in the same process, with
 * Console output captured and split into lines. The last check instead starts the program as a
 * separate mono process with HOME at an empty folder. Warning builds each expected line in the
 * program's format, always naming this test assembly as the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Unity.Tests
{
	public class WP8VerifyTests
	{
		private const string Module = "WP8Verify.Tests, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		private const string MscorlibAssembly = "mscorlib, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
		private const string SystemAssembly = "System, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";

		/// <summary>
		/// Sample is compiled into this test assembly, so its location is the file handed to the
		/// program.
		/// </summary>
		private static readonly string samplePath = typeof(Sample.Sample).Assembly.Location;

		private static string Warning(string type, string assembly, string usedBy, string context)
		{
			return string.Format(@"Windows Phone 8 doesn't support ""{0}, {1}"". Used by ""{2}, {3}"". Context: {4}", type, assembly, usedBy, Module, context);
		}

		/// <summary>
		/// Runs the program's entry point on the paths and returns what it printed.
		/// </summary>
		private static string[] Run(out int exitCode, params string[] paths)
		{
			var output = new StringWriter();
			TextWriter console = Console.Out;
			// Output is captured only for the call, and the finally block restores it even if
			// Invoke throws, so later output is not swallowed.
			Console.SetOut(output);
			try
			{
				// The paths array is wrapped so it reaches the entry point as its single string[]
				// argument, and the result is read as the exit code.
				exitCode = (int)Assembly.Load("WP8Verify").EntryPoint.Invoke(null, new object[] { paths });
			}
			finally
			{
				Console.SetOut(console);
			}
			// RemoveEmptyEntries drops the empty piece after the final newline.
			return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void ReportsTypesMissingFromReferenceAssemblies()
		{
			int exitCode;
			string[] lines = Run(out exitCode, samplePath);

			string[] expected =
			{
				Warning("System.Collections.ArrayList", MscorlibAssembly, "Unity.Tests.Sample.Sample", "Base type."),
				Warning("System.Collections.Hashtable", MscorlibAssembly, "Unity.Tests.Sample.Sample", "\"table\" field type."),
				Warning("System.Collections.Stack", MscorlibAssembly, "Unity.Tests.Sample.Sample", "\"Fill\" method."),
				Warning("System.Collections.Hashtable", MscorlibAssembly, "Unity.Tests.Sample.Sample", "Constructor."),
				Warning("System.Collections.ArrayList", MscorlibAssembly, "Unity.Tests.Sample.Sample", "Constructor."),
				Warning("System.ICloneable", MscorlibAssembly, "Unity.Tests.Sample.Sample/Nested", "\"System.ICloneable\" interface."),
				Warning("System.Collections.Specialized.HybridDictionary", SystemAssembly, "Unity.Tests.Sample.Sample/Nested", "\"entries\" field type."),
				Warning("System.Collections.Specialized.HybridDictionary", SystemAssembly, "Unity.Tests.Sample.Sample/Nested", "\"Clone\" method."),
				Warning("System.Collections.Specialized.HybridDictionary", SystemAssembly, "Unity.Tests.Sample.Sample/Nested", "Constructor."),
			};
			// Only lines about Sample types are compared, in order, so warnings about other types
			// in this assembly do not affect the test.
			Assert.Equal(expected, lines.Where(line => line.Contains("Used by \"Unity.Tests.Sample.")));
			// Unsupported types are only warnings, so the exit code stays 0.
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void FailedFileIsReportedAndOthersStillVerified()
		{
			int exitCode;
			string[] lines = Run(out exitCode, "missing.dll", samplePath);

			Assert.StartsWith("Failed to verify \"missing.dll\": System.IO.FileNotFoundException", lines[0]);
			Assert.Contains(Warning("System.Collections.ArrayList", MscorlibAssembly, "Unity.Tests.Sample.Sample", "Base type."), lines);
			// Verifying went on past the missing file, yet its failure still sets exit code 1.
			Assert.Equal(1, exitCode);

			// With HOME at an empty folder the registry names no reference assemblies, so the
			// sample fails rather than passing with no warnings.
			string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WP8Verify.exe");
			var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", program, samplePath))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = home,
			};
			// A separate process is used so that HOME can differ from the test run's own
			// environment.
			start.EnvironmentVariables["HOME"] = home;
			using (Process process = Process.Start(start))
			{
				// Output is read to the end before WaitForExit so a full pipe cannot stall the
				// child.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.StartsWith(string.Format("Failed to verify \"{0}\": System.IO.DirectoryNotFoundException", samplePath), output);
				Assert.Equal(1, process.ExitCode);
			}
		}
	}
}
