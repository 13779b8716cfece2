/*
 * Writes diagnostics to standard error: notices about ignored definitions, warnings and errors.
 * Warnings, and errors tied to an AST node, get a file name and line appended when the injected
 * SourceLocator can place that node.
 */
using System;
using Mono.Cecil;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Configuration
{
	public class Logger
	{
		private readonly SourceLocator _sourceLocator;
		
		public Logger (SourceLocator sourceLocator)
		{
			_sourceLocator = sourceLocator;
		}
		
		/// <summary>
		/// The kind word is "method" or "field" for those definitions and "type" for every other
		/// IMemberDefinition, so properties and events are also reported as types.
		/// </summary>
		public static void LogIgnoredDefinition(IMemberDefinition definition, string reason)
		{
			WriteLine("Ignoring {0} '{1}' because {2}.", DefinitionKind(definition), definition, reason);
		}

		public void Warning(AstNode sourceNode, string format, params object[] objects)
		{
			WriteLineWithLocation(sourceNode, "WARNING: " + format, objects);
		}

		public void Error(AstNode sourceNode, string format, params object[] args)
		{
			WriteLineWithLocation(sourceNode, "ERROR: " + format, args);
		}
		
		public void Error(string format, params object[] args)
		{
			WriteLine("ERROR: " + format, args);
		}

		void WriteLineWithLocation (AstNode sourceNode, string format, object[] args)
		{
			var sourceLocation = ClosestSourceLocationFor(sourceNode);
			// The " file(line) " suffix is appended to the format string itself, so it passes
			// through the same composite formatting as the caller's arguments; with no location
			// the message is written unchanged.
			if(sourceLocation != null)
			{
				WriteLine(format + string.Format(" {0}({1}) ", sourceLocation.FileName, sourceLocation.LineNumber), args);
			}
			else
			{
				WriteLine(format, args);				
			}
		}
		
		SourceLocator.SourceLocation ClosestSourceLocationFor(AstNode sourceNode)
		{
			return _sourceLocator.ClosestSourceLocationFor(sourceNode);
		}
		
		static void WriteLine(string format, params object[] args)
		{
			// Messages use Console.Error.WriteLine composite formatting, so a literal brace in a
			// format must be doubled.
			Console.Error.WriteLine(format, args);
		}
		
		static string DefinitionKind(IMemberDefinition definition)
		{
			if (definition is MethodDefinition) return "method";
			if (definition is FieldDefinition) return "field";
			return "type";
		}
	}
}
