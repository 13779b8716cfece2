using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no checked or unchecked contexts: checked(e) and unchecked(e) become e,
	/// and checked { ... } and unchecked { ... } become the plain block, so overflow is not
	/// detected.
	/// </summary>
	class EraseCheckedExpressions : DepthFirstAstTransform
	{
		public override object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			base.VisitCheckedExpression(checkedExpression, data);
			checkedExpression.ReplaceWith(checkedExpression.Expression.Detach());
			return null;
		}

		public override object VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
		{
			base.VisitUncheckedExpression(uncheckedExpression, data);
			uncheckedExpression.ReplaceWith(uncheckedExpression.Expression.Detach());
			return null;
		}

		public override object VisitCheckedStatement(CheckedStatement checkedStatement, object data)
		{
			base.VisitCheckedStatement(checkedStatement, data);
			checkedStatement.ReplaceWith(checkedStatement.Body.Detach());
			return null;
		}

		public override object VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
		{
			base.VisitUncheckedStatement(uncheckedStatement, data);
			uncheckedStatement.ReplaceWith(uncheckedStatement.Body.Detach());
			return null;
		}
	}
}
