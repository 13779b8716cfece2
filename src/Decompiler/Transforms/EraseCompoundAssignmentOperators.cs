using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Rewrites each a op= b into a = a op b, so the later steps meet plain assignments only. The
	/// operator's annotations move to the new binary expression.
	/// </summary>
	class EraseCompoundAssignmentOperators : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseCompoundAssignmentOperators(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			// Children first, so a compound assignment nested in either side is already plain.
			base.VisitAssignmentExpression(assignmentExpression, data);
			if (assignmentExpression.Operator == AssignmentOperatorType.Assign)
				return null;

			var left = assignmentExpression.Left;
			var leftValue = left.Clone();
			// The left side is now evaluated twice, so a target or index that could have side
			// effects is stored in a temporary on its first evaluation and read from it on the
			// second.
			foreach (var part in PartsEvaluatedIn(left).Zip(PartsEvaluatedIn(leftValue), Tuple.Create).Where(p => !CanBeEvaluatedTwice(p.Item1)).ToList())
				StoreInTemporary(part.Item1, part.Item2);

			var right = assignmentExpression.Right.Detach();
			assignmentExpression.Right = new BinaryOperatorExpression(leftValue, BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator), right).WithAnnotations(assignmentExpression);
			assignmentExpression.Operator = AssignmentOperatorType.Assign;
			return null;
		}

		static IEnumerable<Expression> PartsEvaluatedIn(Expression left)
		{
			var memberReference = left as MemberReferenceExpression;
			if (memberReference != null)
				return new[] { memberReference.Target };

			var indexer = left as IndexerExpression;
			if (indexer != null)
				return new[] { indexer.Target }.Concat(indexer.Arguments);

			return Enumerable.Empty<Expression>();
		}

		/// <summary>
		/// Names, this, base, types and literals, and fields read through them.
		/// </summary>
		static bool CanBeEvaluatedTwice(Expression expression)
		{
			if (expression is IdentifierExpression || expression is ThisReferenceExpression || expression is BaseReferenceExpression ||
			    expression is TypeReferenceExpression || expression is PrimitiveExpression)
				return true;

			var memberReference = expression as MemberReferenceExpression;
			return memberReference != null && memberReference.IsField() && CanBeEvaluatedTwice(memberReference.Target);
		}

		/// <summary>
		/// The first evaluation becomes (temporary = part), the second a read of the temporary.
		/// </summary>
		void StoreInTemporary(Expression part, Expression secondEvaluation)
		{
			var temporary = TemporaryFor(part);
			secondEvaluation.ReplaceWith(temporary.Reference());
			part.ReplaceWith(p => temporary.Reference().Assign(p));
		}

		VariableDeclarationStatement TemporaryFor(Expression part)
		{
			var declaration = new VariableDeclarationStatement(AstTypeFor(TypeOf(part)), UniqueVariableNameFor(part), null);

			// Declared ahead of the statement that holds the assignment.
			var enclosingStatement = part.Enclosing<Statement>();
			enclosingStatement.Parent.InsertChildBefore<Statement>(enclosingStatement, declaration, BlockStatement.StatementRole);
			return declaration;
		}

		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}

		static string UniqueVariableNameFor(Expression expression)
		{
			var enclosingMethod = expression.EnclosingMethod();
			return enclosingMethod != null ? enclosingMethod.UniqueName() : expression.EnclosingType().UniqueName();
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
