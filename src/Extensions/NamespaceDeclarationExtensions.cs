/*
 * Adds a using import to a namespace declaration, placing it just ahead of the member passed as
 * the anchor.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Extensions
{
	internal static class NamespaceDeclarationExtensions
	{
		public static void InsertUsingBefore(this NamespaceDeclaration namespaceDeclaration, AstNode originalFirstMember, string import)
		{
			namespaceDeclaration.InsertChildBefore(
				originalFirstMember,
				new UsingDeclaration { Import = new SimpleType(import) },
				NamespaceDeclaration.MemberRole);
		}
	}
}
