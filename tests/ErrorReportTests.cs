/*
 * Runs the program on bad input and on assemblies compiled with mcs during the test, then checks
 * the messages on stderr, the exit code and which files are still written. A failed or duplicated
 * type sets the exit code to 1, and the other types are still converted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// What the program tells its user when something goes wrong: usage text, failed types with or
	/// without a source location, and the exit code.
	/// </summary>
	public class ErrorReportTests
	{
		[Fact]
		public void WithoutArgumentsTheUsageIsShownAndTheExitCodeIsOne()
		{
			var run = Converter.Run();

			Assert.Contains("Usage:", run.Errors);
			Assert.Contains("cil2as [assemblies] <output directory>", run.Errors);
			Assert.Equal(1, run.ExitCode);
		}

		[Fact]
		public void AFailedTypeIsReportedAtItsSourceLineAndLeftOutOfTheClassIndex()
		{
			var run = Converter.Run(Compile("Broken", true, "Broken.cs"), "{out}", "--baseclasslibraries-directory:" + Converter.ReferenceFolder, "--with-class-index");

			// The trailing space is where the source location follows when a symbol file is
			// present.
			Assert.Contains("ERROR: Failed to convert type 'Broken.Rejected': ActionScript.Statement and ActionScript.Expression can only be called with a literal string as 1st argument. ", run.Errors);
			Assert.Contains("Broken.cs(21)", run.Errors);
			Assert.Equal(1, run.ExitCode);
			// Only the accepted type and the class index are written; the failed type leaves no
			// file behind.
			Assert.Equal(new[] { "Broken/Accepted.as", "BrokenClassIndex.as" }, run.Files());
			Assert.DoesNotContain("Rejected", run.File("BrokenClassIndex.as"));
		}

		[Fact]
		public void WithoutASymbolFileTheErrorHasNoLocation()
		{
			var run = Converter.Run(Compile("Broken", false, "Broken.cs"), "{out}", "--baseclasslibraries-directory:" + Converter.ReferenceFolder);

			// Carriage returns are removed so that the check holds with either line ending.
			Assert.Contains("ERROR: Failed to convert type 'Broken.Rejected': ActionScript.Statement and ActionScript.Expression can only be called with a literal string as 1st argument.\n", run.Errors.Replace("\r", ""));
			Assert.DoesNotContain("Broken.cs", run.Errors);
			Assert.Equal(1, run.ExitCode);
		}

		[Fact]
		public void ATypeDefinedInTwoAssembliesFailsForTheSecond()
		{
			// The same source compiled into two assemblies defines Twin.Same twice; only the first
			// is converted and written.
			var run = Converter.Run(Compile("TwinA", false, "Twin.cs"), Compile("TwinB", false, "Twin.cs"), "{out}", "--baseclasslibraries-directory:" + Converter.ReferenceFolder);

			Assert.Contains("ERROR: Type 'Twin.Same' is defined in multiple scripts. Please rename one of them.", run.Errors);
			Assert.Equal(1, run.ExitCode);
			Assert.Equal(new[] { "Twin/Same.as" }, run.Files());
		}

		/// <summary>
		/// Compiles a source of Samples/Broken with mcs into a folder of its own; with debug, mcs
		/// writes the .mdb symbol file beside the assembly.
		/// </summary>
		static string Compile(string assemblyName, bool debug, string source)
		{
			var folder = Path.Combine(Path.GetTempPath(), "cil2as-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			var assembly = Path.Combine(folder, assemblyName + ".dll");
			// The path climbs from the sample assembly's build folder to the Broken sources, so it
			// depends on the layout of the build output.
			var sourceFile = Path.GetFullPath(Path.Combine(Converter.SampleAssembly, "../../../../../Broken", source));
			// With -nostdlib and the reference mscorlib, the assembly is built against the same
			// base library that the converter resolves.
			var arguments = string.Format("{0}-target:library -nostdlib \"-r:{1}/mscorlib.dll\" \"-out:{2}\" \"{3}\"", debug ? "-debug " : "", Converter.ReferenceFolder, assembly, sourceFile);
			using (var mcs = Process.Start(new ProcessStartInfo("mcs", arguments) { UseShellExecute = false }))
			{
				mcs.WaitForExit();
				Assert.Equal(0, mcs.ExitCode);
			}
			return assembly;
		}
	}
}
