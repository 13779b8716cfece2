/*
 * Runs the program in-process for the tests. Settings come from assembly metadata, Run calls
 * Program.Main with stderr captured, and each instance writes to an output folder of its own.
 * Parallel test execution is turned off for the assembly because Console.SetError swaps a writer
 * for the whole process, so concurrent runs would mix their messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cil2as.Tests
{
	/// <summary>
	/// Runs the program as a user would and keeps what it wrote, what it said on stderr and its
	/// exit code.
	/// </summary>
	public class Converter
	{
		/// <summary>
		/// A new GUID for each instance keeps runs from reading one another's files; the path is
		/// relative to the working directory.
		/// </summary>
		public readonly string OutputDir = "out-" + Guid.NewGuid().ToString("N");
		public int ExitCode;
		public string Errors;

		public static string Setting(string key)
		{
			// Single throws when the key is absent, or present more than once, among the
			// assembly's metadata attributes.
			return typeof(Converter).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
		}

		public static string SampleAssembly
		{
			get { return Setting("SampleAssembly"); }
		}

		public static string ReferenceFolder
		{
			get { return Setting("ReferenceFolder"); }
		}

		public static Converter Run(params string[] args)
		{
			var converter = new Converter();
			var stderr = new StringWriter();
			var original = Console.Error;
			Console.SetError(stderr);
			try
			{
				// The {out} placeholder in any argument is replaced by this run's folder, so
				// options such as --generate-whitelist can write into it.
				converter.ExitCode = Program.Main(args.Select(a => a.Replace("{out}", converter.OutputDir)).ToArray());
			}
			finally
			{
				Console.SetError(original);
			}
			converter.Errors = stderr.ToString();
			return converter;
		}

		public static Converter RunOnSample(params string[] options)
		{
			return Run(new[] { SampleAssembly, "{out}", "--baseclasslibraries-directory:" + ReferenceFolder }.Concat(options).ToArray());
		}

		public string File(string relativePath)
		{
			return System.IO.File.ReadAllText(Path.Combine(OutputDir, relativePath));
		}

		public string[] Files()
		{
			// Forward slashes and sorted order let the tests compare the file list with
			// Assert.Equal on any platform.
			return Directory.GetFiles(OutputDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(OutputDir, f).Replace('\\', '/')).OrderBy(f => f).ToArray();
		}
	}
}
