using cil2as.Decompiler.Ast;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Base for tree rewrites; it also walks into the arguments of raw text expressions, which the
	/// stock visitor does not reach.
	/// </summary>
	public class DepthFirstAstTransform : DepthFirstAstVisitor<object, object>, RawTextExpression.Visitor, IAstTransform
	{
		public void Run(AstNode node)
		{
			node.AcceptVisitor(this, null);
		}

		/// <summary>
		/// ICSharpCode.Decompiler 10.1 keeps the name of a namespace as a type node, which no step
		/// is meant to meet; only the members are visited.
		/// </summary>
		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			AstNode next;
			for (var child = namespaceDeclaration.FirstChild; child != null; child = next)
			{
				next = child.NextSibling;
				if (child.Role != NamespaceDeclaration.NamespaceNameRole)
					child.AcceptVisitor(this, data);
			}
			return null;
		}

		public void VisitRawTextExpression(RawTextExpression rawTextExpression)
		{
			foreach (var expression in rawTextExpression.Arguments)
			{
				Run(expression);
			}
		}
	}
}
