using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Calls to the ASOperators marker methods of the flash platform assembly become the
	/// ActionScript operators they stand for: ASOperators.Delete(o, key) becomes delete o[key] and
	/// ASOperators.In(key, o) becomes key in o. Other ASOperators calls are left as they are.
	/// </summary>
	class EraseASOperatorsCalls : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			// Arguments are rewritten first, so nested marker calls are already operators.
			base.VisitInvocationExpression(invocationExpression, data);

			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null || !FlashCorlib.IsASOperatorsMethod(method))
				return null;

			switch (method.Name)
			{
				case "Delete":
					invocationExpression.ReplaceWith(DeleteExpressionFor(invocationExpression).WithTypeInformation(method.ReturnType));
					break;

				case "In":
					invocationExpression.ReplaceWith(InExpressionFor(invocationExpression).WithTypeInformation(method.ReturnType));
					break;
			}
			return null;
		}

		static Expression DeleteExpressionFor(InvocationExpression invocationExpression)
		{
			var arguments = invocationExpression.Arguments.DetachAll().ToArray();
			return new DeleteExpression { Expression = new IndexerExpression(arguments[0], arguments[1]) };
		}

		static Expression InExpressionFor(InvocationExpression invocationExpression)
		{
			var arguments = invocationExpression.Arguments.DetachAll().ToArray();
			return new InExpression { Left = arguments[0], Right = arguments[1] };
		}
	}
}
