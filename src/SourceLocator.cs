/*
 * Maps a syntax node to a source file and line through .mdb debug symbols. It takes the method
 * definition annotated on the enclosing declaration and reads that method's symbols. It then picks
 * the sequence point of an instruction inside the IL ranges found on the nearest annotated
 * ancestor, or else the method's first sequence point. It returns null when there is no method, no
 * body, no symbol file or no sequence point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;

namespace cil2as
{
	public class SourceLocator
	{
		private readonly MdbReaderProvider _symbolReaderProvider = new MdbReaderProvider();

		public SourceLocation ClosestSourceLocationFor(AstNode node)
		{
			var method = EnclosingMethodDefinitionOf(node);
			if (method == null || !method.HasBody || !ExistSymbolFileFor(method.DeclaringType.Module))
				return null;

			var methodSymbols = MethodSymbolsFor(method);
			// Ancestors begins at the parent, so ranges annotated on the node itself are not
			// consulted.
			var ranges = node.Ancestors.Select(n => n.Annotation<List<ILRange>>()).FirstOrDefault(r => r != null);
			if (ranges != null)
			{
				var instructionSymbol = methodSymbols.Instructions.FirstOrDefault(i => ranges.Any(range=>range.Contains(i.Offset)));
				// InstructionSymbol is a struct: when no instruction falls in those ranges,
				// FirstOrDefault returns an empty one, whose SequencePoint is null.
				if (instructionSymbol.SequencePoint != null)
					return SourceLocationFor(instructionSymbol.SequencePoint);
			}

			// Falls back to the first instruction that has a sequence point, or to none.
			var sequencePoint = methodSymbols.Instructions.FirstOrDefault(i => i.SequencePoint != null).SequencePoint;
			return sequencePoint != null ? SourceLocationFor(sequencePoint) : null;
		}

		private static SourceLocation SourceLocationFor(SequencePoint sequencePoint)
		{
			return new SourceLocation(sequencePoint.Document.Url, sequencePoint.StartLine);
		}

		private MethodSymbols MethodSymbolsFor(MethodDefinition method)
		{
			// A reader is opened for each lookup and disposed as soon as the method's symbols have
			// been read.
			using (var reader = MdbReaderFor(method.DeclaringType.Module))
			{
				// The body's variables are added before the read so that they are present in the
				// symbols the reader fills.
				var symbols = new MethodSymbols(method.MetadataToken);
				foreach (var variable in method.Body.Variables)
					symbols.Variables.Add(variable);

				reader.Read(symbols);
				return symbols;
			}
		}

		private static bool ExistSymbolFileFor(ModuleDefinition module)
		{
			// The symbol file must sit beside the module, named after it plus .mdb, as in
			// Foo.dll.mdb.
			var symbolFile = module.FullyQualifiedName + ".mdb";
			return System.IO.File.Exists(symbolFile);
		}

		static MethodDefinition EnclosingMethodDefinitionOf(AstNode node)
		{
			var enclosingMethod = node.EnclosingOrDefault<EntityDeclaration>();
			return enclosingMethod != null ? enclosingMethod.Annotation<MethodDefinition>() : null;
		}

		private MdbReader MdbReaderFor(ModuleDefinition module)
		{
			// The provider is an MdbReaderProvider, which is why its reader is cast to MdbReader.
			return (MdbReader)_symbolReaderProvider.GetSymbolReader(module, module.FullyQualifiedName);
		}

		/// <summary>
		/// Holds the document URL and start line taken from a sequence point.
		/// </summary>
		public class SourceLocation
		{
			public readonly string FileName;
			public readonly int LineNumber;

			public SourceLocation(string fileName, int lineNumber)
			{
				FileName = fileName;
				LineNumber = lineNumber;
			}
		}
	}
}
