// Stands in for NRefactory's AcceptVisitor without a data argument, which the syntax tree of
// ICSharpCode.Decompiler 10.1 no longer has for visitors that take one.
namespace ICSharpCode.Decompiler.CSharp.Syntax
{
	public static class NRefactoryAstNodeExtensions
	{
		/// <summary>
		/// Visits the node with the default value as data.
		/// </summary>
		public static S AcceptVisitor<T, S>(this AstNode node, IAstVisitor<T, S> visitor)
		{
			return node.AcceptVisitor(visitor, default(T));
		}
	}
}
