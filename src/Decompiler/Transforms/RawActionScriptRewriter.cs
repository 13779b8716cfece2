/*
 * Rewrites calls to static methods of a type named ActionScript into raw target-language output
 * while the tree is walked. A Statement call becomes a raw-text node built from a literal format
 * string and an inline object[] of placeholder expressions. An Expression call does the same and
 * wraps the result in a cast to the method's generic argument. An Import call adds a using entry
 * to the namespace being visited and deletes the call. VisitNamespaceDeclaration holds the
 * namespace field for the duration of its subtree, so Import works only on calls reached through
 * that visit.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    class RawActionScriptRewriter : DepthFirstAstTransform
    {
        private NamespaceDeclaration _currentNamespaceDeclaration;

        public RawActionScriptRewriter()
        {
        }

        /// <summary>
        /// Children are visited first, so ActionScript calls nested in arguments are rewritten
        /// before the outer call is replaced. Only the declaring type's simple name is compared, so
        /// any type called ActionScript matches, whatever its namespace; other method names on it
        /// are left untouched.
        /// </summary>
        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            base.VisitInvocationExpression(invocationExpression, data);

            var method = invocationExpression.Annotation<MethodReference>();
            if (method == null)
                return null;

            if (method.DeclaringType.Name != "ActionScript")
                return null;
            
            switch (method.Name)
            {
                case "Statement":
                    EmitStatementFor(invocationExpression);
                    break;

                case "Expression":
                    EmitExpressionFor(invocationExpression);
                    break;

                case "Import":
                    EmitImportFor(invocationExpression);
                    break;
            }

            return null;
        }

        public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
        {
            // The field is cleared, not restored, once the subtree is done, so after leaving a
            // namespace Import throws until another namespace is entered.
            _currentNamespaceDeclaration = namespaceDeclaration;
            try
            {
                return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
            }
            finally
            {
                _currentNamespaceDeclaration = null;
            }
        }

        static void EmitStatementFor(InvocationExpression invocationExpression)
        {
            invocationExpression.ReplaceWith(RawTextExpressionFor(invocationExpression));
        }

        static void EmitExpressionFor(InvocationExpression invocationExpression)
        {
            // The cast type is read from the generic instance annotation, so the call has to be
            // generic: Expression<int>(...) yields raw text cast to int.
            var method = invocationExpression.Annotation<GenericInstanceMethod>();
            invocationExpression.ReplaceWith(
                RawTextExpressionFor(invocationExpression)
                .CastTo(method.GenericArguments[0]));
        }

        private static RawTextExpression RawTextExpressionFor(InvocationExpression invocationExpression)
        {
            var arguments = invocationExpression.Arguments.ToArray();

            // Trailing spaces and semicolons are trimmed in any mix, so "x = 1; ;" becomes "x =
            // 1"; the raw text is then usable both as an expression and as a statement.
            var format = RemoveTrailingSemicolonFrom(StringFromInvocationArgument(arguments[0]));

            // Only an array created in place has initializer elements that can be taken; an array
            // passed through a variable is rejected.
            var placeholderInitializer = arguments[1] as ArrayCreateExpression;
            if (placeholderInitializer == null)
                throw Errors.InvalidNode(invocationExpression, "ActionScript.Statement and ActionScript.Expression can only be called with an in place object[] as 2nd argument.");

            // The initializer's elements are detached so the raw-text node can own them as its
            // placeholders, in their written order.
            return new RawTextExpression(format, placeholderInitializer.Initializer.Elements.DetachAll());
        }

        void EmitImportFor(InvocationExpression invocationExpression)
        {
            if (_currentNamespaceDeclaration == null)
                throw Errors.Unexpected(invocationExpression, "ActionScript.Import outside a namespace declaration.");

            // Import takes exactly one argument, a literal string; Single throws on any other
            // count.
            var import = StringFromInvocationArgument(invocationExpression.Arguments.Single());
            // The using entry goes before the namespace's first type declaration; First throws
            // when the namespace holds no type.
            _currentNamespaceDeclaration.InsertUsingBefore(FirstTypeDeclaration(), import);
            RemoveExpression(invocationExpression);
        }

        TypeDeclaration FirstTypeDeclaration()
        {
            return _currentNamespaceDeclaration.Children.OfType<TypeDeclaration>().First();
        }

        static string StringFromInvocationArgument(Expression expression)
        {
            var primitive = expression as PrimitiveExpression;
            if (primitive == null || !(primitive.Value is string))
                throw Errors.InvalidNode(expression, "ActionScript.Statement and ActionScript.Expression can only be called with a literal string as 1st argument");

            return (string) primitive.Value;
        }

        static void RemoveExpression(AstNode node)
        {
            // When the call is a whole statement, the statement is removed so that no empty
            // expression statement is left; otherwise only the expression node goes.
            if (node.Parent is ExpressionStatement)
                node.Parent.Remove();
            else
                node.Remove();
        }

        static string RemoveTrailingSemicolonFrom(string str)
        {
            return str.TrimEnd(' ', ';');
        }
    }
}
