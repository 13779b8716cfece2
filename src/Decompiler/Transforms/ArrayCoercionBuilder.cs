/*
 * Builds the invocation Vector<elementType>(arrayExpression) in the tree, using the given element
 * type node as the only type argument.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	static class ArrayCoercionBuilder
	{
		public static Expression CoerceToArrayOf (AstType elementType, Expression arrayExpression)
		{
			var toVectorMethod = new IdentifierExpression("Vector") {
				TypeArguments = { elementType }
			};
			return toVectorMethod.Invoke (arrayExpression);
		}
	}
}
