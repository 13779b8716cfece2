// Stands in for the node-building helpers that NRefactory's Expression had and that the syntax tree
// of ICSharpCode.Decompiler 10.1 no longer has. Each builds the node the old helper built.
using System.Collections.Generic;

namespace ICSharpCode.Decompiler.CSharp.Syntax
{
	public static class NRefactoryExpressionExtensions
	{
		/// <summary>
		/// target.memberName
		/// </summary>
		public static MemberReferenceExpression Member(this Expression target, string memberName)
		{
			return new MemberReferenceExpression(target, memberName);
		}

		/// <summary>
		/// target[arguments]
		/// </summary>
		public static IndexerExpression Indexer(this Expression target, params Expression[] arguments)
		{
			return new IndexerExpression(target, arguments);
		}

		/// <summary>
		/// target.methodName(arguments)
		/// </summary>
		public static InvocationExpression Invoke(this Expression target, string methodName, IEnumerable<Expression> arguments)
		{
			return new InvocationExpression(target.Member(methodName), arguments);
		}

		public static InvocationExpression Invoke(this Expression target, string methodName, params Expression[] arguments)
		{
			return target.Invoke(methodName, (IEnumerable<Expression>)arguments);
		}

		/// <summary>
		/// target(arguments)
		/// </summary>
		public static InvocationExpression Invoke(this Expression target, IEnumerable<Expression> arguments)
		{
			return new InvocationExpression(target, arguments);
		}

		public static InvocationExpression Invoke(this Expression target, params Expression[] arguments)
		{
			return target.Invoke((IEnumerable<Expression>)arguments);
		}

		/// <summary>
		/// (type)expression
		/// </summary>
		public static CastExpression CastTo(this Expression expression, AstType type)
		{
			return new CastExpression(type, expression);
		}

		/// <summary>
		/// expression as type
		/// </summary>
		public static AsExpression CastAs(this Expression expression, AstType type)
		{
			return new AsExpression(expression, type);
		}

		/// <summary>
		/// expression is type
		/// </summary>
		public static IsExpression IsType(this Expression expression, AstType type)
		{
			return new IsExpression(expression, type);
		}
	}
}
