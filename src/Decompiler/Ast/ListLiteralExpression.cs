/*
 * Node for a list literal that holds an ordered sequence of item expressions. All three visitor
 * entry points forward to one helper, and that helper calls only an EcmaScriptOutputVisitor. Any
 * other visitor gets no callback and no descent into the items, and the typed overloads then
 * return default(T) or default(S), so a generic tree walker sees nothing here.
 */
using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    internal class ListLiteralExpression : CustomExpression
    {
        public ListLiteralExpression()
        {
            // The collection is bound to this node under the expression role, so added items
            // become children of this node.
            Items = new AstNodeCollection<Expression>(this, Roles.Expression);
        }

        public ListLiteralExpression(IEnumerable<Expression> items) : this()
        {
            Items.AddRange(items);
        }

        public AstNodeCollection<Expression> Items { get; private set; }

        public override T AcceptVisitor<T>(IAstVisitor<T> visitor)
        {
            DoAcceptVisitor(visitor);
            return default(T);
        }

        public override S AcceptVisitor<T, S>(IAstVisitor<T, S> visitor, T data)
        {
            DoAcceptVisitor(visitor);
            return default(S);
        }

        public override void AcceptVisitor(IAstVisitor visitor)
        {
            DoAcceptVisitor(visitor);
        }

        private void DoAcceptVisitor(object visitor)
        {
            var v = visitor as EcmaScriptOutputVisitor;
            if (v == null) return;

            v.VisitListLiteralExpression(this);
        }
    }
}
