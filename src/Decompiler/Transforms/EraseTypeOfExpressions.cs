/*
 * Replaces each `typeof(T)` with the expression that TypeExpressionBuilder produces for T,
 * detaching T from the original node.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class EraseTypeOfExpressions : DepthFirstAstTransform
	{
		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			typeOfExpression.ReplaceWith(new TypeExpressionBuilder().TypeExpressionFor(typeOfExpression.Type.Detach()));
			return null;
		}
	}

}
