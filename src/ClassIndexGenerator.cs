/*
 * Builds the source of an ActionScript class that imports every added name and references each
 * one, in the order added, inside a static InitializeClasses function that can trace each name
 * first. Add only collects names; nothing is rendered until ToString.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;

namespace cil2as
{
	public class ClassIndexGenerator : CodeGenerator
	{
		private readonly string _className;
		private readonly List<string> _types = new List<string>();

		public ClassIndexGenerator(string className)
		{
			_className = className;
		}

		public void Add(string typeName)
		{
			_types.Add(typeName);
		}

		public override string ToString()
		{
			// A fresh writer is installed for each call and cleared in finally, so the index can
			// be rendered more than once and the base helpers have no writer outside this call.
			Writer = new IndentedTextWriter(new StringWriter(), "\t");
			try
			{
				Write("package ");
				BeginBlock();

				Write("public class {0} ", _className);
				BeginBlock();
				foreach (var type in _types)
				{
					WriteLine("import {0};", type);
				}
				WriteLine();

				Write("public static function InitializeClasses(verbose:Boolean):int");
				BeginBlock();
				WriteLine("var c:Class;");
				foreach (var type in _types)
				{
					WriteLine("if (verbose) trace('Initializing {0}');", type);
					// Assigning each class to c is what references it.
					WriteLine("c = {0};", type);
				}

				WriteLine("return 44;");
				EndBlock();

				EndBlock();

				EndBlock();
				return Writer.InnerWriter.ToString();
			}
			finally
			{
				Writer = null;
			}
		}
	}
}
