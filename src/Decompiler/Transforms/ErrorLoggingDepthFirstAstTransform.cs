/*
 * Wraps the visiting of expression statements so that any failure is reported as a
 * ConversionException tied to the statement's source node.
 */
using cil2as.Decompiler.Core;
using ICSharpCode.Decompiler.CSharp.Syntax;
using System;

namespace cil2as.Decompiler.Transforms
{
	public class ErrorLoggingDepthFirstAstTransform : DepthFirstAstTransform
	{
		public override object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			return WithErrorLoggingOn(expressionStatement, () => VisitChildren(expressionStatement, data));
		}

		protected object WithErrorLoggingOn(AstNode sourceNode, Func<object> action)
		{
            try
            {
                return action();
            }
            catch (ConversionException) { throw; }
            catch (Exception exception)
		    {
                throw new ConversionException(sourceNode, exception);
		    }
		}
	}
}
