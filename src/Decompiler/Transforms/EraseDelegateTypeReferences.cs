/*
 * Replaces each simple or member type reference that resolves to a delegate or callable type with
 * the primitive type Function, after visiting its children. Unresolved references and generic
 * parameters are kept.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class EraseDelegateTypeReferences : DepthFirstAstTransform
    {
        public override object VisitSimpleType(SimpleType simpleType, object data)
        {
            base.VisitSimpleType(simpleType, data);
            ReplaceDelegateType(simpleType);
            return null;
        }

        public override object VisitMemberType(MemberType memberType, object data)
        { 
            base.VisitMemberType(memberType, data);
            ReplaceDelegateType(memberType);
            return null;
        }

        private static void ReplaceDelegateType(AstType type)
        {
            var reference = type.OptionalTypeReference();
            if (reference == null || reference.IsGenericParameter)
                return;

            // Example: a parameter typed Func<int> ends up typed as Function.
            if (reference.IsDelegate() || reference.IsCallable())
                type.ReplaceWith(new PrimitiveType("Function"));
        }
    }
}
