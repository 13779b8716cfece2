/*
 * Reads the receiver of a call expression; the direct cast throws InvalidCastException when the
 * call target is not a member reference, such as a bare identifier call.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Extensions
{
	internal static class InvocationExpressionExtensions
	{
		public static MemberReferenceExpression TargetMemberReferenceExpression(this InvocationExpression invocation)
		{
			return (MemberReferenceExpression)invocation.Target;
		}

		public static Expression TargetObject(this InvocationExpression invocation)
		{
			return invocation.TargetMemberReferenceExpression().Target;
		}
	}
}
