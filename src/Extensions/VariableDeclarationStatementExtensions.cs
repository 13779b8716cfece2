/*
 * Derives a name and a typed identifier expression from a local variable declaration, using its
 * first declared variable.
 */
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Extensions
{
    internal static class VariableDeclarationStatementExtensions
    {
        public static string VariableName(this VariableDeclarationStatement variableDeclarationStatement)
        {
            // First() throws on an empty declaration. For "int a, b;" only "a" is returned.
            return variableDeclarationStatement.Variables.First().Name;
        }

        public static Expression Reference(
            this VariableDeclarationStatement variableDeclarationStatement)
        {
            // The identifier is typed from the declared syntax type through OptionalTypeReference.
            return variableDeclarationStatement.VariableName().ToIdentifier().WithTypeInformation(
                variableDeclarationStatement.Type.OptionalTypeReference()
                );
        }
    }
}
