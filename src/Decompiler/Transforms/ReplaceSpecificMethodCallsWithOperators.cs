/*
 * Narrows the inherited rewriting of method calls into operators. Calls with no method annotation
 * are neither rewritten nor walked. Calls to op_ methods stay calls while their arguments are
 * still visited. All other calls go to the base logic. Assignments are never handed to the base,
 * so their written form is kept.
 */
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class ReplaceSpecificMethodCallsWithOperators : ReplaceMethodCallsWithOperators
	{
		public ReplaceSpecificMethodCallsWithOperators(DecompilerContext context) : base(context)
		{
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<MethodReference>();
			if(method == null)
				return null;
			if (method.Name.StartsWith("op_"))
			{
				VisitChildren(invocationExpression, data);
				return null;
			}
			return base.VisitInvocationExpression(invocationExpression, data);
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignment, object data)
		{
			//Do not remove arithmetic operations that can raise and exception (ie: checked compiled)
			VisitChildren(assignment, data);
			return null;
		}
	}
}
