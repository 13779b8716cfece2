/*
 * Shortens static member accesses on the type currently being declared: inside class Foo,
 * Foo.Count becomes Count. VisitTypeDeclaration keeps the innermost enclosing type definition in a
 * field. It saves and restores that field, so a nested type gets its own scope and the outer type
 * returns afterwards. An access qualifies only when its target is a type reference that is not
 * fake and resolves to exactly that definition; base types are not matched.
 */
using System.Runtime.CompilerServices;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
    class RemoveEnclosingTypeReferences : DepthFirstAstTransform
    {
        private TypeDefinition _enclosingType;

        public RemoveEnclosingTypeReferences()
        {
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // A qualifying access is replaced without visiting its children, since its target is
            // only a type name.
            if (ReferencedMemberIsDeclaredInEnclosingTypeHierarchy(memberReferenceExpression))
                RemoveTypeReferenceOf(memberReferenceExpression);
            else
                base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            return null;
        }

        bool ReferencedMemberIsDeclaredInEnclosingTypeHierarchy(MemberReferenceExpression memberReferenceExpression)
        {
            if (_enclosingType == null)
                return false;

            // Targets that are not type references, such as this or a variable, give null and are
            // left unchanged.
            var declaringType = DeclaringTypeOf(memberReferenceExpression);
            if (declaringType == null || declaringType.IsFake())
                return false;

            return _enclosingType == declaringType.Resolve();
        }

        static TypeReference DeclaringTypeOf(MemberReferenceExpression memberReferenceExpression)
        {
            var typeReferenceExpression = memberReferenceExpression.Target as TypeReferenceExpression;
            return typeReferenceExpression != null ? typeReferenceExpression.Type.OptionalTypeReference() : null;
        }

        static void RemoveTypeReferenceOf(MemberReferenceExpression memberReferenceExpression)
        {
            // The old node's annotations are copied so that later transforms still see which
            // member the bare name refers to.
            memberReferenceExpression.ReplaceWith(
                memberReferenceExpression.MemberName.ToIdentifier()
                                         .WithAnnotations(memberReferenceExpression));
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            var saveEnclosingType = _enclosingType;
            _enclosingType = typeDeclaration.Definition();
            try
            {
                return base.VisitTypeDeclaration(typeDeclaration, data);
            }
            finally
            {
                _enclosingType = saveEnclosingType;
            }
        }
    }
}
