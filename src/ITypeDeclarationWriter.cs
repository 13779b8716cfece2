/*
 * Declares a contract for writing a type declaration to an indented text writer, along with a file
 * extension.
 */
using System.CodeDom.Compiler;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as
{
	interface ITypeDeclarationWriter
	{
		string FileExtension { get; }
		void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration);
	}
}
