/*
 * Attaches the matching Cecil GenericParameter to simple type names that name a generic parameter
 * of an enclosing type or method and carry no type reference yet. Each type and method declaration
 * pushes its definition's generic parameters for the time its children are visited and pops them
 * afterwards, so a lookup sees only the enclosing scopes. Lookup searches from the innermost scope
 * outward, so a method's type parameter wins over a same-named parameter of its class.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class AnnotateGenericParameterReferences : DepthFirstAstTransform
    {
        /// <summary>
        /// One entry per enclosing type or method declaration, with the innermost on top; pushes
        /// and pops are paired so the stack is empty again after each declaration.
        /// </summary>
        private readonly Stack<Mono.Collections.Generic.Collection<GenericParameter>> _typeParametersStack = new Stack<Mono.Collections.Generic.Collection<GenericParameter>>();

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            // Pushed before the children are visited and popped after them, so sibling
            // declarations never see these parameters.
            EnterGenericParameterProvider(typeDeclaration.Definition());
            base.VisitTypeDeclaration(typeDeclaration, data);
            LeaveGenericParameterProvider();
            return null;
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            EnterGenericParameterProvider(methodDeclaration.Definition());
            base.VisitMethodDeclaration(methodDeclaration, data);
            LeaveGenericParameterProvider();
            return null;
        }

        private void EnterGenericParameterProvider(IGenericParameterProvider genericParameterProvider)
        {
            _typeParametersStack.Push(genericParameterProvider.GenericParameters);
        }

        private void LeaveGenericParameterProvider()
        {
            _typeParametersStack.Pop();
        }

        public override object VisitSimpleType(SimpleType simpleType, object data)
        {
            base.VisitSimpleType(simpleType, data);
            // Names that already resolved to a type reference are left alone, even if they match a
            // parameter name.
            if (simpleType.OptionalTypeReference() != null) return null;
            var gp = ResolveTypeParameter(simpleType.Identifier);
            // A name that matches no parameter in scope gets no annotation.
            if (gp != null) simpleType.AddAnnotation(gp);
            return null;
        }

        private GenericParameter ResolveTypeParameter(string identifier)
        {
            // Stack enumeration starts at the top, so the first match comes from the innermost
            // declaration that defines the name.
            return _typeParametersStack.SelectMany(a => a).FirstOrDefault(parameter => parameter.Name == identifier);
        }
    }
}
