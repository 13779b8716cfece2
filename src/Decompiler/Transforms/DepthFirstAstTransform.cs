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
		/// The namespace's dotted name is a type node in the tree but names no type, so only the
		/// members are visited.
		/// </summary>
		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			foreach (var member in namespaceDeclaration.Members)
				member.AcceptVisitor(this, data);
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
