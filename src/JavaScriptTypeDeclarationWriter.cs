/*
 * Renders a type declaration as JavaScript into .js files by running the JavaScript output visitor
 * over the declaration's parent node.
 */
using System.CodeDom.Compiler;
using cil2as.Decompiler;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as
{
	class JavaScriptTypeDeclarationWriter : ITypeDeclarationWriter
	{
		public string FileExtension
		{
			get { return ".js"; }
		}

		public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
		{
			declaration.Parent.AcceptVisitor(new JavaScriptOutputVisitor(writer));
		}
	}
}
