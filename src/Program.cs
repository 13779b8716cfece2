/*
 * Parses the options, builds the services from them, and runs the assembly converter, returning
 * its failed-type count as the exit code.
 */
using System;
using Unity.CecilTools.Extensions;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as
{
	public static class Program
	{
		public static int Main(params string[] args)
		{
			int errorCount;
			try
			{
				var options = ConversionOptions.Parse(args);
				var provider = ServiceProviderConfiguration.From(options);

				errorCount = provider.GetService<AssemblyConverter>().Run();
			}
			catch (Exception exc)
			{
				// Any exception that escapes setup or the run is printed whole and gives exit code
				// 1.
				Console.Error.WriteLine(exc);
				errorCount = 1;
			}

			return errorCount;
		}
	}
}
