/*
 * Node for an object literal whose slots are named argument expressions, each presumably one
 * name-value pair. Like the list literal, it dispatches only to an EcmaScriptOutputVisitor. Other
 * visitors are ignored and receive default results.
 */
using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    internal class ObjectLiteralExpression : CustomExpression
    {
        public ObjectLiteralExpression()
        {
            // Roles here resolves to the nested Roles class below, not to the library's Roles,
            // because the nested type shadows the imported name inside this class.
            Slots = new AstNodeCollection<NamedArgumentExpression>(this, Roles.Slot);
        }

        public ObjectLiteralExpression(IEnumerable<NamedArgumentExpression> slots) : this()
        {
            Slots.AddRange(slots);
        }

        public AstNodeCollection<NamedArgumentExpression> Slots { get; private set; }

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

            v.VisitObjectLiteralExpression(this);
        }

        /// <summary>
        /// Holds the single role under which slots are stored as children of this node.
        /// </summary>
        public static class Roles
        {
            /// <summary>
            /// Public static and not readonly, so any code can replace the role object; slots added
            /// before and after such a change would sit under different roles.
            /// </summary>
            public static Role<NamedArgumentExpression> Slot = new Role<NamedArgumentExpression>("Slot");
        }
    }
}
