/*
 * After visiting nested nodes, wraps each thrown expression as `expr.WithStackTrace()`. A
 * primitive `new Error(...)` with at most one argument is left unchanged, as the optional pattern
 * node matches zero or one argument.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;

namespace cil2as.Decompiler.Transforms
{
	class EnsureStackTracesForThrownExceptions : DepthFirstAstTransform
	{
		static readonly INode PrimitiveErrorPattern = new ObjectCreateExpression(new PrimitiveType("Error"), 
			new OptionalNode(new AnyNode()));
	
		public override object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			base.VisitThrowStatement(throwStatement, data);
			if (PrimitiveErrorPattern.IsMatch(throwStatement.Expression))
				return null;
			throwStatement.Expression.ReplaceWith(throwStatement.Expression.Clone().Invoke("WithStackTrace"));
			return null;
		}
	}
}
