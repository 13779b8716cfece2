/*
 * Annotates method declarations, invocations and member references with an OriginalMethod wrapping
 * the definition that OriginalMethodFinder returns for the node's method reference. Nodes with no
 * method reference, or whose reference has no original method, get nothing. OriginalMethod.For
 * reads the annotation back and returns null when none was added.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class AnnotateOriginalMethodReferences : DepthFirstAstTransform
    {
        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            AnnotateWithOriginalMethod(methodDeclaration);
            // The declaration is annotated before its body is walked.
            return base.VisitMethodDeclaration(methodDeclaration, data);
        }

        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            AnnotateWithOriginalMethod(invocationExpression);
            return base.VisitInvocationExpression(invocationExpression, data);
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // For a property access, the accessor is chosen by usage: in `x.P = 1` the setter is
            // used, and in `y = x.P` the getter is used.
            base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            var property = memberReferenceExpression.Annotation<PropertyDefinition>();
            if (property != null)
            {
                var method = memberReferenceExpression.IsBeingAssignedTo() ? property.SetMethod : property.GetMethod;
                AnnotateWithOriginalMethod(memberReferenceExpression, method); 
                return null;
            }
            AnnotateWithOriginalMethod(memberReferenceExpression);
            return null;
        }

        /// <summary>
        /// Static, so other code can annotate a single node outside a tree walk.
        /// </summary>
        public static void AnnotateWithOriginalMethod(AstNode candidateNode)
        {
            AnnotateWithOriginalMethod(candidateNode, MethodReferenceFrom(candidateNode));
        }

        private static void AnnotateWithOriginalMethod(AbstractAnnotatable candidateNode, MethodReference methodRef)
        {
            // A missing reference or a missing original method leaves the node unannotated rather
            // than failing.
            if (methodRef == null) return;
            var originalMethod = OriginalMethodFinder.OriginalMethodFor(methodRef);
            if (originalMethod == null) return;
            Annotate(candidateNode, originalMethod); 
        }

        private static MethodReference MethodReferenceFrom(AstNode memberReference)
        {       
            // In `a.Foo(x)` the member reference `a.Foo` is the invocation's target, and its
            // MethodReference sits on the parent invocation. Both the invocation and its target
            // therefore end up annotated with the same original method.
            return
                IsTargetOfInvocationExpression(memberReference)
                ? memberReference.Parent.Annotation<MethodReference>()
                : memberReference.Annotation<MethodReference>();             
        }

        private static bool IsTargetOfInvocationExpression(AstNode e)
        {
            return
                e.Parent is InvocationExpression &&
                e.Role == Roles.TargetExpression;            
        }

        private static void Annotate(IAnnotatable node, MethodDefinition originalMethod)
        {                        
            node.AddAnnotation(new OriginalMethod(originalMethod));
        }
    }

    /// <summary>
    /// Annotation wrapper that keeps the original definition distinguishable from other
    /// MethodDefinition annotations on the same node.
    /// </summary>
    internal class OriginalMethod
    {
        private readonly MethodDefinition _definition;

        public OriginalMethod(MethodDefinition definition)
        {
            _definition = definition;
        }

        public static MethodDefinition For(AbstractAnnotatable node)
        {            
            var original = node.Annotation<OriginalMethod>();
            return original != null ? original._definition : null;
        }

        public MethodDefinition Definition
        {
            get { return _definition; }
        }
    }
}
