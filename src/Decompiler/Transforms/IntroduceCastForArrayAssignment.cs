/*
 * The TypeInference service is asked for the type of an assignment and its target. Children are
 * visited first. An assignment qualifies only when its left side is an indexer whose target infers
 * to an array type and its parent is not a statement. The qualifying assignment is replaced by a
 * cast over its clone, because the original node leaves the tree in the replacement.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Casts an assignment to an array element to its inferred type
	/// when the assignment is used as a value rather than as a statement.
	/// </summary>
	internal class IntroduceCastForArrayAssignment : ErrorLoggingDepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public IntroduceCastForArrayAssignment( TypeInference typeInference )
		{
			_typeInference = typeInference;
		}

		public override object VisitAssignmentExpression( AssignmentExpression assignmentExpression, object data )
		{
			base.VisitAssignmentExpression(assignmentExpression, data);

			if (!IsAssigningToArray(assignmentExpression))
				return null;

			// In x = a[i] = y the inner assignment's parent is another assignment, so it gets the
			// cast; a[i] = y; alone sits in an expression statement and is left as is.
			if (!IsTypeOfExpressionRelevantToParent(assignmentExpression))
			    return null;

			assignmentExpression.ReplaceWith(CastFor(assignmentExpression.Clone()));

			return null;
		}
    
		private Expression CastFor(Expression expression)
		{
			return expression.CastTo(TypeOf(expression));
		}

		private static bool IsTypeOfExpressionRelevantToParent(Expression expression)
		{
			return !(expression.Parent is Statement);
		}

		private bool IsAssigningToArray(AssignmentExpression expression)
		{
			
			var indexer = expression.Left as IndexerExpression;
			if (indexer == null) return false;
			var typeReference = _typeInference.TypeOf(indexer.Target);
			// An indexer whose target type can't be inferred is treated as not being an array.
			if (typeReference == null) return false;
			return typeReference.IsArray;
		}

		private TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}
	}
}
