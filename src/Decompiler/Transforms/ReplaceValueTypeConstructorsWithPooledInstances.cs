/*
 * Replaces constructions of poolable structs with a call to a pool accessor from
 * ValueTypePoolBuilder, so that short-lived values reuse pooled instances. A construction is
 * replaced only when three conditions hold: the builder accepts the type, escape analysis shows
 * the value lives no longer than one frame, and the expression is not inside a static getter.
 * Methods in the cil2as namespace and methods that carry the deserialization support annotation
 * are skipped entirely.
 */
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class ReplaceValueTypeConstructorsWithPooledInstances : ErrorLoggingDepthFirstAstTransform
    {
        readonly ValueTypePoolBuilder _valueTypePoolBuilder;
        readonly ExpressionEscapeAnalysis _expressionEscapeAnalysis;

        public ReplaceValueTypeConstructorsWithPooledInstances(ValueTypePoolBuilder valueTypePoolBuilder, ExpressionEscapeAnalysis expressionEscapeAnalysis)
        {
            _valueTypePoolBuilder = valueTypePoolBuilder;
            _expressionEscapeAnalysis = expressionEscapeAnalysis;
        }

        public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
        {
            // Children are visited first, so struct constructions nested in constructor arguments
            // are considered on their own.
            base.VisitObjectCreateExpression(objectCreateExpression, data);

            var type = objectCreateExpression.Type.OptionalTypeReference();
            // A type with no metadata reference cannot be checked, so its construction is left as
            // written.
            if (type == null)
                return null;

            if (!ValueTypePoolBuilder.IsPoolableStruct(type))
                return null;

            if (!_expressionEscapeAnalysis.IsGuaranteedToNotLiveLongerThanOneFrame(objectCreateExpression))
                return null;

            // Static getters are excluded even when the value does not escape the frame.
            if (IsInStaticPropertyAccessor(objectCreateExpression))
                return null;

            objectCreateExpression.ReplaceWith(InstanceFromPool(type));
            
            return null;
        }

        static bool IsInStaticPropertyAccessor(AstNode node)
        {
            var enclosingMethod = node.EnclosingMethod();
            if (enclosingMethod == null)
                return false;

            if(!enclosingMethod.IsStatic())
                return false;

            var method = enclosingMethod.Definition();
            return method != null && method.IsGetter;
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            if (methodDeclaration.Namespace() == cil2as.Decompiler.Ast.Namespace.cil2as)
                return null;

		    if (methodDeclaration.HasAnnotation<ImplementDeserializationSupportAnnotation>())
		        return null;

            return base.VisitMethodDeclaration(methodDeclaration, data);
        }

        InvocationExpression InstanceFromPool(TypeReference type)
        {
            return _valueTypePoolBuilder.InstanceFromPoolMethodFor(type).Invoke();
        }
    }
}
