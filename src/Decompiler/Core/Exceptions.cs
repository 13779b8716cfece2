/*
 * Exception hierarchy for conversion failures, where every exception records the syntax node
 * involved. Three internal subclasses separate unsupported, invalid and unexpected nodes. They add
 * nothing beyond the base constructor that takes a message.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Core
{
    public class ConversionException : Exception
    {
        /// <summary>
        /// Neither constructor checks this value, so it may be null.
        /// </summary>
        public readonly AstNode SourceNode;

        public ConversionException(AstNode sourceNode, string message)
            : base(message)
        {
            SourceNode = sourceNode;
        }

        /// <summary>
        /// The message is taken from the inner exception; a null innerException raises
        /// NullReferenceException while the base constructor arguments are evaluated.
        /// </summary>
        public ConversionException(AstNode sourceNode, Exception innerException)
            : base(innerException.Message, innerException)
        {
            SourceNode = sourceNode;
        }
    }

    internal class UnsupportedNodeException : ConversionException
    {
        public UnsupportedNodeException(AstNode sourceNode, string message) : base(sourceNode, message)
        {
        }
    }

    internal class InvalidNodeException : ConversionException
    {
        public InvalidNodeException(AstNode sourceNode, string message)
            : base(sourceNode, message)
        {
        }
    }

    internal class UnexpectedNodeException : ConversionException
    {
        public UnexpectedNodeException(AstNode sourceNode, string message)
            : base(sourceNode, message)
        {
        }
    }
}
