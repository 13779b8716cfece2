using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// An ActionScript closure does not keep the this of the method that creates it. Every this in
	/// the visited nodes is therefore replaced by a local that holds it, declared first in the body
	/// of the enclosing member, so closures built around those nodes reach the right object.
	/// </summary>
	class ThisCapturer : DepthFirstAstTransform
	{
		const string CapturedThisName = "$$this";

		readonly AstNode _scope;

		public ThisCapturer() : this(null)
		{
		}

		/// <summary>
		/// The local goes into the body of the member enclosing the scope, so the scope must still
		/// be in the tree while it is visited. Without a scope each this reference is its own.
		/// </summary>
		public ThisCapturer(AstNode scope)
		{
			_scope = scope;
		}

		public override object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			DeclareCapturedThisIn(MemberBodyEnclosing(_scope ?? thisReferenceExpression), thisReferenceExpression.EnclosingType());
			thisReferenceExpression.ReplaceWith(CapturedThisName.ToIdentifier().WithAnnotations(thisReferenceExpression));
			return null;
		}

		/// <summary>
		/// Anonymous method bodies are blocks nested in the member's, so the outermost block is the
		/// member's body.
		/// </summary>
		static BlockStatement MemberBodyEnclosing(AstNode node)
		{
			return node.Ancestors.OfType<BlockStatement>().Last();
		}

		static void DeclareCapturedThisIn(BlockStatement body, TypeDeclaration typeDeclaration)
		{
			if (IsThisCapturedIn(body))
				return;
			body.InsertFirst(new VariableDeclarationStatement(typeDeclaration.Reference(), CapturedThisName, new ThisReferenceExpression()));
		}

		static bool IsThisCapturedIn(BlockStatement body)
		{
			return body.Statements.OfType<VariableDeclarationStatement>().Any(d => d.Variables.Any(v => v.Name == CapturedThisName));
		}
	}
}
