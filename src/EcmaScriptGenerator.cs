/*
 * Turns one type definition into one output file per type declaration in its syntax tree. The AST
 * builder makes the tree, a collector gathers the declarations in it, and the declaration writer
 * renders each one to a string that is written under the output directory. The writer chooses both
 * the language and the file extension, so the same path serves the ActionScript and JavaScript
 * writers.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as
{
	class EcmaScriptGenerator
	{
		private readonly ITypeDeclarationWriter _declarationWriter;
		private readonly OutputDir _outputDir;
		private readonly EcmaScriptAstBuilder _astBuilder;

		public EcmaScriptGenerator(ITypeDeclarationWriter declarationWriter, EcmaScriptAstBuilder ecmaScriptAstBuilder, OutputDir outputDir)
		{
			_declarationWriter = declarationWriter;
			_outputDir = outputDir;
			_astBuilder = ecmaScriptAstBuilder;
		}

		public void GenerateActionScriptCodeFor(TypeDefinition type)
		{
			foreach(var typeDeclaration in Decompile(type))
				WriteActionScriptCodeFor(typeDeclaration);
		}

		private IEnumerable<TypeDeclaration> Decompile(TypeDefinition type)
		{
			var collector = new TypeDeclarationCollector();
			AstFor(type).AcceptVisitor(collector);
			return collector.TypeDeclarations;
		}

		private SyntaxTree AstFor(TypeDefinition type)
		{
			return _astBuilder.AstFor(type);
		}

		private class TypeDeclarationCollector : DepthFirstAstVisitor<object, object>
		{
			public readonly List<TypeDeclaration> TypeDeclarations = new List<TypeDeclaration>();

			public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
			{
				// The base visit runs first, so nested declarations are listed before the type
				// that contains them.
				base.VisitTypeDeclaration(typeDeclaration, data);
				TypeDeclarations.Add(typeDeclaration);
				return null;
			}
		}

		private void WriteActionScriptCodeFor(TypeDeclaration typeDeclaration)
		{
			// The code is rendered fully in memory before the write, so a declaration whose
			// rendering throws leaves no file of its own.
			FileWriter.WriteFile(OutputFileFor(typeDeclaration), ToActionScriptCode(typeDeclaration));
		}

		private string OutputFileFor(TypeDeclaration type)
		{
			var fileName = type.Name + _declarationWriter.FileExtension;
			var ns = type.NamespaceDeclaration();
			if (string.IsNullOrEmpty(ns.Name))
				return _outputDir.Combine(fileName);

			// Namespace dots become directory separators. For example, type Bar in namespace a.b
			// goes to a/b/Bar.as with the ActionScript writer, while a type with no namespace sits
			// at the output root.
			var namespacePath = ns.Name.Replace('.', Path.AltDirectorySeparatorChar);
			return _outputDir.Combine(namespacePath + Path.AltDirectorySeparatorChar + fileName);
		}

		private string ToActionScriptCode(TypeDeclaration type)
		{
			var dest = new StringWriter();
			var writer = new IndentedTextWriter(dest, "\t");
			_declarationWriter.WriteTo(writer, type);

			return dest.ToString();
		}
	}
}
