/*
 * Removes the declarations of types, members and base types whose metadata definition the member
 * definition provider does not accept, logging the provider's reason for each. Each kind of
 * declaration is routed to ApplyFilter with the matching definition. Properties and indexers are
 * filtered per accessor. Type declarations visit their children first, so the members of a nested
 * type are filtered before the type itself may be removed. Finalize methods are dropped outright,
 * and destructor nodes are not expected because destructors arrive as ordinary Finalize methods.
 */
using Unity.CecilTools.Extensions;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class RemoveFilteredOutMembers : DepthFirstAstTransform
    {
        readonly IMemberDefinitionProvider _provider;

        public RemoveFilteredOutMembers(IMemberDefinitionProvider provider)
        {
            _provider = provider;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            base.VisitTypeDeclaration(typeDeclaration, data);

            var typeDefinition = typeDeclaration.Definition();
            // Only nested types are checked here, so a top-level type is never removed by this
            // transform, but its base list is still filtered. When a nested type is rejected its
            // node is gone, and its base types are not examined.
            if (typeDefinition.DeclaringType != null &&
                !ApplyFilter(typeDeclaration, typeDefinition))
                return null;

            FilterBaseTypes(typeDeclaration);

            return null;
        }

        private void FilterBaseTypes(TypeDeclaration typeDeclaration)
        {
            // Struct base lists are left as written.
            if (typeDeclaration.ClassType == ClassType.Struct)
                return;

            // Filter colliding interfaces
            foreach (var baseAstType in typeDeclaration.BaseTypes)
            {
                var baseType = baseAstType.OptionalTypeReference();
                // System.Object is skipped, so it is never passed to the provider or removed.
                if (baseType.MetadataType == Mono.Cecil.MetadataType.Object)
                    continue;

                // A rejected base class or interface is removed from the list; CheckedResolve
                // supplies the definition the provider needs.
                ApplyFilter(baseAstType, baseType.CheckedResolve());
            }
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            // A parameterless Finalize is removed without asking the provider, while an overload
            // with parameters is filtered like any other method. The member visitors do not call
            // the base visitor, so method bodies are never walked.
            if (IsDestructor(methodDeclaration))
            {
                methodDeclaration.Remove();
                return null;
            }
            
            ApplyFilter(methodDeclaration, methodDeclaration.Annotation<Mono.Cecil.MethodDefinition>());
            return null;
        }

        public override object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
        {
            ApplyFilter(operatorDeclaration, operatorDeclaration.Annotation<Mono.Cecil.MethodDefinition>());
            return null;
        }

        static bool IsDestructor(MethodDeclaration methodDeclaration)
        {
            return methodDeclaration.Name == "Finalize" && methodDeclaration.Parameters.Count == 0;
        }

        public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
        {
            ApplyFilter(constructorDeclaration, constructorDeclaration.Annotation<Mono.Cecil.MethodDefinition>());
            return null;
        }

        public override object VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
        {
            // should have been detected as a normal method
            throw new System.NotSupportedException("destructors should have been detected by VisitMethodDeclaration");
        }

        public override object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
        {
            var property = indexerDeclaration.Annotation<Mono.Cecil.PropertyDefinition>();
            // A missing accessor is a null node and is skipped. The property or indexer
            // declaration itself stays even when both of its accessors are removed.
            ApplyFilterToOptionalNode(indexerDeclaration.Getter, property.GetMethod);
            ApplyFilterToOptionalNode(indexerDeclaration.Setter, property.SetMethod);
            return null;
        }

        public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
        {
            var property = propertyDeclaration.Annotation<Mono.Cecil.PropertyDefinition>();
            ApplyFilterToOptionalNode(propertyDeclaration.Getter, property.GetMethod);
            ApplyFilterToOptionalNode(propertyDeclaration.Setter, property.SetMethod);
            return null;
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            ApplyFilter(fieldDeclaration, fieldDeclaration.Definition());
            return null;
        }

        void ApplyFilterToOptionalNode(AstNode node, Mono.Cecil.IMemberDefinition member)
        {
            if (node.IsNull)
                return;

            ApplyFilter(node, member);
        }

        bool ApplyFilter(AstNode node, Mono.Cecil.IMemberDefinition member)
        {
            // An accepted definition keeps its node and returns true. Otherwise the node is
            // removed, and false tells the caller it is gone.
            var result = _provider.IsProvided(member);
            if (result.HasBeenAccepted)
                return true;

            Logger.LogIgnoredDefinition(member, result.Reason);
            node.Remove();

            return false;
        }
    }
}
