/*
 * Inside anonymous methods and lambdas, strips this and base qualifiers from member accesses, so
 * this.count becomes count and base.Run becomes Run. Each anonymous body is walked by a fresh
 * inner visitor, which covers every lambda nested in it too; the outer visitor does not descend
 * further. Code outside anonymous bodies is untouched.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class RemoveThisAndSuperReferencesFromAnonymousMethodsAndLambdas : DepthFirstAstTransform
    {
        public RemoveThisAndSuperReferencesFromAnonymousMethodsAndLambdas()
        {
        }

        public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
        {
            anonymousMethodExpression.Body.AcceptVisitor(new RemoveThisAndSuperReferences(), null);
            return null;
        }

        public override object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
        {
            lambdaExpression.Body.AcceptVisitor(new RemoveThisAndSuperReferences(), null);
            return null;
        }

        class RemoveThisAndSuperReferences : DepthFirstAstTransform
        {
            public RemoveThisAndSuperReferences()
            {
            }

            public override object VisitThisReferenceExpression(ThisReferenceExpression expression, object data)
            {
                RemoveTargetIfInMemberReference(expression);
                return null;
            }

            public override object VisitBaseReferenceExpression(BaseReferenceExpression expression, object data)
            {
                RemoveTargetIfInMemberReference(expression);
                return null;
            }

            static void RemoveTargetIfInMemberReference(AstNode node)
            {
                // A bare this or base, such as one passed as an argument, has no member access
                // parent and stays.
                var memberReferenceExpression = node.Parent as MemberReferenceExpression;
                if (memberReferenceExpression == null)
                    return;
                // Only the member name is kept, so the new identifier carries none of the old
                // node's annotations.
                memberReferenceExpression.ReplaceWith(memberReferenceExpression.MemberName.ToIdentifier());
            }
        }
    }
}
