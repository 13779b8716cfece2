/*
 * Delete operation modelled as a unary operator node with the custom operator value 66, so other
 * code can recognise it by comparing Operator with this constant.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    public class DeleteExpression : UnaryOperatorExpression
    {
        public const UnaryOperatorType DeleteExpressionOperatorType = (UnaryOperatorType) 66;

        public DeleteExpression()
        {
            Operator = DeleteExpressionOperatorType;
        }
    }
}
