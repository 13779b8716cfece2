/*
 * "In" operation modelled as a binary operator node with the custom operator value 66, recognised
 * by comparing Operator with this constant.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    public class InExpression : BinaryOperatorExpression
    {
        public const BinaryOperatorType InExpressionOperatorType = (BinaryOperatorType) 66;

        public InExpression()
        {
            Operator = InExpressionOperatorType;
        }
    }
}
