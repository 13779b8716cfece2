/*
 * Collects type definitions and emits them as a whitelist; Add records a type and then its
 * directly nested types. The dummy variant ignores all input. The Gendarme variant keeps types in
 * insertion order and, on Generate, replaces the output file with one block per type listing its
 * fields and methods, with member names stripped of the declaring type prefix.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public abstract class WhiteListGenerator
	{
		protected abstract void AddType(TypeDefinition type);

		public void Add(TypeDefinition type)
		{
			AddType(type);
			AddNestedTypes(type);
		}

		/// <summary>
		/// Only one level of nesting is covered: types nested inside a nested type are not added.
		/// </summary>
		private void AddNestedTypes(TypeDefinition type)
		{
			foreach (var nested in type.NestedTypes)
			{
				AddType(nested);
			}
		}
		public abstract void Generate();
	}
	
	public class DummyWhiteListGenerator : WhiteListGenerator
	{
		protected override void AddType(TypeDefinition type)
		{
		}

		public override void Generate()
		{
		}
	}

	public class GendarmeWhiteListGenerator : WhiteListGenerator
	{
		private readonly string _outputFileName;
		private readonly List<TypeDefinition> _whiteListedTypes;

		public GendarmeWhiteListGenerator(string outputFileName)
		{
			_outputFileName = outputFileName;
			_whiteListedTypes = new List<TypeDefinition>();
		}

		protected override void AddType(TypeDefinition type)
		{
			_whiteListedTypes.Add(type);
		}

		public override void Generate()
		{
			// The old file is removed first, so each Generate call replaces any earlier output
			// rather than extending it.
			if(File.Exists(_outputFileName)) File.Delete(_outputFileName);
			using(var writer = new StreamWriter(_outputFileName))
			{
				foreach(var type in _whiteListedTypes)
				{
					DumpTypeDefintion(writer, type);
				}
			}
		}

		private static void DumpTypeDefintion(TextWriter @out, TypeDefinition typeDefinition)
		{
			// Doubled braces emit a literal "{": a block reads "Ns.Foo {", then tab-indented
			// fields, a blank line, tab-indented methods, and "}" followed by a blank line.
			@out.WriteLine("{0} {{", typeDefinition.FullName);
			DumpFields(@out, typeDefinition);
			DumpMethods(@out, typeDefinition);
			@out.WriteLine("}\n");
		}

		private static void DumpFields(TextWriter @out, TypeDefinition typeDefinition)
		{
			if (typeDefinition.Fields.Count == 0) return;
			foreach (var field in typeDefinition.Fields)
			{
				@out.WriteLine("\t{0}", RemoveTypeNameFrom(field.FullName, typeDefinition));
			}
			@out.WriteLine();
		}

		private static void DumpMethods(TextWriter @out, TypeDefinition typeDefinition)
		{
			if (typeDefinition.Methods.Count == 0) return;
			foreach (var method in typeDefinition.Methods)
			{
				@out.WriteLine("\t{0}", RemoveTypeNameFrom(method.FullName, typeDefinition));
			}
		}

		private static string RemoveTypeNameFrom(string fullName, TypeDefinition typeDefinition)
		{
			// Example: a method full name "System.Void Ns.Foo::Bar()" becomes "System.Void
			// ::Bar()".
			return fullName.Replace(typeDefinition.FullName + "::", "::");
		}
	}
}
