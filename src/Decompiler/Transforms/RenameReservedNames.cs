/*
 * Prefixes with "$" any name found in the reserved-word set, so a local named each becomes $each
 * and a method named delete becomes $delete. The same rename is applied to variable declarations,
 * identifier references, method, type and property declarations, and identifier nodes, so
 * declarations and their uses stay in step. A prefixed name is never in the set, so a node reached
 * twice (a declaration's name and then its identifier child) is renamed only once.
 */
using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class RenameReservedNames : DepthFirstAstTransform
    {
        public RenameReservedNames()
        {
        }

        /// <summary>
        /// The default comparer makes matching case-sensitive, so "Class" or "Each" are not
        /// renamed.
        /// </summary>
        private static readonly ISet<string> ReservedNames = new HashSet<string>
            {
                "break", "case", "continue", "default", "do", "else", "for", "in",
                "each", "if", "label", "return", "super", "switch", "throw", "try", "catch", "finally", "while",
                "with", "dynamic", "final", "internal", "native", "override", "private", "protected", "public", "static",
                "class", "const", "extends", "function", "get", "implements", "namespace", "package", "set", "var",
                "import", "include", "use", "false", "null", "this", "true", "delete"
            };

        public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
        {
            variableInitializer.Name = SafeNameFor(variableInitializer.Name);
            return base.VisitVariableInitializer(variableInitializer, data);
        }

        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            identifierExpression.Identifier = SafeNameFor(identifierExpression.Identifier);
            return base.VisitIdentifierExpression(identifierExpression, data);
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            methodDeclaration.Name = SafeNameFor(methodDeclaration.Name);
            return base.VisitMethodDeclaration(methodDeclaration, data);
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            typeDeclaration.Name = SafeNameFor(typeDeclaration.Name);
            return base.VisitTypeDeclaration(typeDeclaration, data);
        }

        public override object VisitIdentifier(Identifier identifier, object data)
        {
            identifier.Name = SafeNameFor(identifier.Name);
            return base.VisitIdentifier(identifier, data);
        }

        public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
        {
            propertyDeclaration.Name = SafeNameFor(propertyDeclaration.Name);
            return base.VisitPropertyDeclaration(propertyDeclaration, data);
        }

        static bool IsReserved(string name)
        {
            return ReservedNames.Contains(name);
        }

        static string SafeNameFor(string identifier)
        {
            return IsReserved(identifier) ? "$" + identifier : identifier;
        }
    }
}
