/*
 * Renders a type declaration as ActionScript into .as files by running the ActionScript output
 * visitor over the declaration's parent node.
 */
using System.CodeDom.Compiler;
using cil2as.Decompiler;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as
{
	class ActionScriptTypeDeclarationWriter : ITypeDeclarationWriter
	{
		public string FileExtension
		{
			get { return ".as"; }
		}

		public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
		{
			declaration.Parent.AcceptVisitor(new ActionScriptOutputVisitor(writer));
		}
	}
}
