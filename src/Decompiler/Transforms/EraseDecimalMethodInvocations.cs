/*
 * Replaces calls to System.Decimal operator methods with plain expressions. After the children are
 * rewritten, an invocation whose target is a static member access on the Decimal type is matched
 * by member name. op_Implicit and op_Explicit become a cast of the first argument to the type
 * given by SystemSingle(). op_Equality and op_Inequality become == and != between the two
 * arguments. Any other Decimal member call, and every call on another type, is left as it is.
 */
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseDecimalMethodInvocations : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
		    base.VisitInvocationExpression(invocationExpression, data);
			if (!IsInvocationOnSystemDecimal(invocationExpression))
				return null;

			ReplaceDecimalInvocationWithProperExpression(invocationExpression);
			return null;
		}

		private static void ReplaceDecimalInvocationWithProperExpression(InvocationExpression invocation)
		{
			// IsInvocationOnSystemDecimal has already required a member-reference target, so this
			// cast holds.
			var memberReference = (MemberReferenceExpression)invocation.Target;
			if (IsImplicitOrExplicitCast(memberReference))
				invocation.ReplaceWith(CastToSingleFor(invocation));

			else if (IsInequalityOperator(memberReference))
				invocation.ReplaceWith(InequalityFor(invocation));

			else if (IsEqualityOperator(memberReference))
				invocation.ReplaceWith(EqualityFor(invocation));
		}

		private static Expression InequalityFor(InvocationExpression invocation)
		{
			// Example: decimal.op_Inequality(a, b) becomes a != b, built from clones of both
			// arguments.
			return invocation.Arguments.ElementAt(0).Clone().NotEqual(invocation.Arguments.ElementAt(1).Clone());
		}

		private static Expression EqualityFor(InvocationExpression invocation)
		{
			return invocation.Arguments.ElementAt(0).Clone().Equal(invocation.Arguments.ElementAt(1).Clone());
		}

		private static CastExpression CastToSingleFor(InvocationExpression invocation)
		{
			// Only the first argument is detached and cast, so op_Explicit(x) becomes a cast of x
			// to SystemSingle().
			return invocation.Arguments.ElementAt(0).Detach().CastTo(ActionScriptAstNodeBuilder.SystemSingle());
		}

		private static bool IsInequalityOperator(MemberReferenceExpression memberReference)
		{
			return memberReference.MemberName == "op_Inequality";
		}

		private static bool IsEqualityOperator(MemberReferenceExpression memberReference)
		{
			return memberReference.MemberName == "op_Equality";
		}

		private static bool IsImplicitOrExplicitCast(MemberReferenceExpression memberReference)
		{
			return memberReference.MemberName == "op_Implicit" || memberReference.MemberName == "op_Explicit";
		}

		private static bool IsInvocationOnSystemDecimal(InvocationExpression invocationExpression)
		{
			// Only Type.Member(...) forms qualify. An instance member access, or a type with no
			// resolvable reference, returns false.
			var memberReference = invocationExpression.Target as MemberReferenceExpression;
			if (memberReference == null)
				return false;
			
			var typeReference = memberReference.Target as TypeReferenceExpression;
			if (typeReference == null)
				return false;

			var targetType = typeReference.Type.OptionalTypeReference();
			return targetType != null && targetType.IsSystemDecimal();
        }
	}
}
