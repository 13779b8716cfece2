/*
 * Helpers that tie a syntax-tree parameter declaration to its Mono.Cecil ParameterDefinition,
 * which is carried as a node annotation. MandatoryDefinition and the private type lookup both read
 * that annotation. Reference turns the parameter into a typed identifier expression.
 */
using System;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using ReferenceKind = ICSharpCode.Decompiler.TypeSystem.ReferenceKind;

namespace cil2as.Extensions
{
    internal static class ParameterDeclarationExtensions
    {
        /// <summary>
        /// Throws through Errors.Unexpected when the node has no ParameterDefinition annotation, so
        /// callers never receive null.
        /// </summary>
        public static ParameterDefinition MandatoryDefinition(this ParameterDeclaration parameter)
        {
            var pd = parameter.Definition();
            if (pd == null)
            {
                throw Errors.Unexpected(parameter, "ParameterDefinition missing from node.");
            }
            return pd;
        }

        private static ParameterDefinition Definition(this ParameterDeclaration parameter)
        {
            return parameter.Annotation<ParameterDefinition>();
        }

        /// <summary>
        /// Only out parameters match here; ref and plain parameters give false.
        /// </summary>
        public static bool IsOut(this ParameterDeclaration parameter)
        {
            return parameter.ParameterModifier == ReferenceKind.Out;
        }

        public static IdentifierExpression Reference(this ParameterDeclaration parameter)
        {
            return parameter.Name.ToIdentifier().WithTypeInformation(parameter.ParameterType());
        }

        /// <summary>
        /// Prefers the Cecil parameter type. When the annotation is absent, it falls back to
        /// resolving the declared syntax type through OptionalTypeReference.
        /// </summary>
        private static TypeReference ParameterType(this ParameterDeclaration parameter)
        {
            var pd = parameter.Definition();
            return pd != null ? pd.ParameterType : parameter.Type.OptionalTypeReference();
        }
    }
}
