/*
 * Turns a bare rethrow inside a catch block into a throw of the caught value. For example, catch
 * (Exception) { throw; } gets a generated variable name and then throws that name. A throw that
 * already has an expression, or one outside any catch clause, stays as it is.
 */
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using cil2as.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class ReplaceRethrowWithExplicitThrow : DepthFirstAstTransform
    {
        public ReplaceRethrowWithExplicitThrow()
        {
        }

        public override object VisitThrowStatement(ThrowStatement throwStatement, object data)
        {
            base.VisitThrowStatement(throwStatement, data);

            if (!HasNullExpression(throwStatement))
                return null;

            var catchClause = FindEnclosingCatchClause(throwStatement);
            if (catchClause == null)
                return null;

            // The nearest enclosing catch is used; one without a variable is given one to throw.
            if (string.IsNullOrEmpty(catchClause.VariableName))
                catchClause.VariableName = catchClause.Enclosing<EntityDeclaration>().UniqueName();
            throwStatement.Expression = catchClause.VariableName.ToIdentifier();

            return null;
        }

        static bool HasNullExpression(ThrowStatement throwStatement)
        {
            // A missing expression may show up as a null reference or as a null node, so both are
            // checked.
            return throwStatement.Expression == null || throwStatement.Expression.IsNull;
        }

        static CatchClause FindEnclosingCatchClause(AstNode throwStatement)
        {
            // The walk starts at the throw and tests each node's parent, stopping at the first
            // CatchClause it meets.
            for (var node = throwStatement; node != null; node = node.Parent)
            {
                if (node.Parent is CatchClause)
                    return node.Parent as CatchClause;
            }
            return null;
        }
    }
}
