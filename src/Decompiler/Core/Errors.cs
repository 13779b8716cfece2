/*
 * Factory helpers that create conversion exceptions tied to the syntax node being processed. Each
 * helper returns the exception instead of throwing it, so the throw happens at the call site.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Core
{
    internal static class Errors
    {
        public static Exception Unexpected(AstNode node, string message = null)
        {
            return new UnexpectedNodeException(node, message);
        }

        public static Exception NotSupported(AstNode node, string message = null)
        {
            return new UnsupportedNodeException(node, message);
        }

        /// <summary>
        /// A call such as NotSupported(node, "text") with no extra arguments binds to the
        /// optional-message overload above, because C# prefers a normal-form match over an expanded
        /// params form, so braces in that text are not parsed; with arguments, string.Format throws
        /// FormatException on a malformed format.
        /// </summary>
        public static Exception NotSupported(AstNode node, string format, params object[] args)
        {
            return new UnsupportedNodeException(node, string.Format(format, args));
        }

        public static Exception InvalidNode(AstNode node, string message)
        {
            return new InvalidNodeException(node, message);
        }
    }
}
