/*
 * Marks method declarations that implement a simple property accessor with MethodSemantic.Getter
 * or MethodSemantic.Setter. It relies on the OriginalMethod annotation added by
 * AnnotateOriginalMethodReferences, and leaves methods without it unchanged.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;
using cil2as.Decompiler.Transforms;

namespace cil2as.Decompiler.Transforms
{
    internal class AnnotatePropertyDispatcherWithMethodSemantic : DepthFirstAstTransform
    {
        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            // An existing semantic is kept. Method bodies are not walked, because the base visit
            // is never called.
            if (methodDeclaration.HasAnnotation<MethodSemantic>()) return null;
            MethodDefinition method = OriginalMethod.For(methodDeclaration);
            if (method == null) return null;
            if (!method.IsSimplePropertyAccessor()) return null;
            // A simple accessor that is not a getter is taken to be the setter.
            methodDeclaration.AddAnnotation(method.IsGetter ? MethodSemantic.Getter : MethodSemantic.Setter);
            return null;
        }
    }
}
