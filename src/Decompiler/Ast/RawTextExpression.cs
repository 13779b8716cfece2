/*
 * Expression made of a format string plus argument expressions, meant to be written out verbatim
 * by an output stage. Unlike the literal nodes, it dispatches to any visitor that implements the
 * nested Visitor interface rather than to one concrete class. Visitors without that interface get
 * no call, and typed overloads return default values.
 */
using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    public class RawTextExpression : CustomExpression
    {
        public RawTextExpression(string formatString, IEnumerable<Expression> arguments)
        {
            FormatString = formatString;
            // Roles here is the library's Roles class, since this class declares no nested one;
            // arguments become children of this node under the argument role.
            Arguments = new AstNodeCollection<Expression>(this, Roles.Argument);
            Arguments.AddRange(arguments);
        }

        public string FormatString { get; private set; }
        public AstNodeCollection<Expression> Arguments { get; private set; }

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
            var v = visitor as Visitor;
            if (v == null) return;

            v.VisitRawTextExpression(this);
        }

        /// <summary>
        /// Implementing this interface on a visitor is the only way to be called back for this
        /// node.
        /// </summary>
        public interface Visitor
        {
            void VisitRawTextExpression(RawTextExpression rawTextExpression);
        }
    }
}
