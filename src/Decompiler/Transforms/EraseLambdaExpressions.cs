/*
 * Replaces each lambda with an anonymous method that has the same parameters and annotations.
 * Nested lambdas are converted first by the base visit, and references to this inside the lambda
 * are captured before the swap. An expression body is wrapped in a block that returns it. A body
 * that is neither a block nor an expression throws InvalidOperationException.
 */
using System;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Semantics;

namespace cil2as.Decompiler.Transforms
{
	class EraseLambdaExpressions : DepthFirstAstTransform
	{
		public override object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
		{
			base.VisitLambdaExpression(lambdaExpression, data);
			CaptureThisReferencesIn(lambdaExpression);
			lambdaExpression.ReplaceWith(
				new AnonymousMethodExpression(AnonymousBodyFor(lambdaExpression.Body), lambdaExpression.Parameters.DetachAll()).
					WithAnnotations(lambdaExpression));
			return null;
		}

		static void CaptureThisReferencesIn(LambdaExpression lambdaExpression)
		{
			lambdaExpression.AcceptVisitor(new ThisCapturer(lambdaExpression), null);
		}

		static BlockStatement AnonymousBodyFor(AstNode body)
		{
			var blockStatement = body as BlockStatement;
			if (blockStatement != null)
				return (BlockStatement) blockStatement.Clone();
			
			var expression = body as Expression;
			if (expression == null)
				throw new InvalidOperationException();

			return new BlockStatement
			{
				Statements = { expression.Clone().Return() }
			};
		}
	}
}
