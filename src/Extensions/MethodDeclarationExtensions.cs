/*
 * Gets the Cecil MethodDefinition attached as an annotation to a method declaration, or null when
 * none is attached.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Extensions
{
	internal static class MethodDeclarationExtensions
	{
		public static MethodDefinition Definition(this MethodDeclaration node)
		{
			return node.Annotation<MethodDefinition> ();
		}
	}
}
