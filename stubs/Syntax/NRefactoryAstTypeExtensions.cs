// Stands in for the node-building helpers that NRefactory's AstType had and that the syntax tree of
// ICSharpCode.Decompiler 10.1 no longer has. A member of a type is reached through a
// TypeReferenceExpression, as the old helpers did.
using System.Collections.Generic;

namespace ICSharpCode.Decompiler.CSharp.Syntax
{
	public static class NRefactoryAstTypeExtensions
	{
		/// <summary>
		/// Type.memberName
		/// </summary>
		public static MemberReferenceExpression Member(this AstType type, string memberName)
		{
			return new TypeReferenceExpression(type).Member(memberName);
		}

		/// <summary>
		/// Type.methodName(arguments)
		/// </summary>
		public static InvocationExpression Invoke(this AstType type, string methodName, IEnumerable<Expression> arguments)
		{
			return new TypeReferenceExpression(type).Invoke(methodName, arguments);
		}

		public static InvocationExpression Invoke(this AstType type, string methodName, params Expression[] arguments)
		{
			return new TypeReferenceExpression(type).Invoke(methodName, arguments);
		}
	}
}
