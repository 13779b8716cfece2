/*
 * Rewrites ++ and -- on enum-typed operands, after visiting children first. The TypeInference
 * passed in supplies the operand's type. Prefix forms become a binary expression built by
 * UnaryExpressionToClosureRewriter. Postfix forms go through its Rewrite together with the whole
 * expression's inferred type. Every other operator, and every non-enum operand, is left unchanged.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseIncAndDecOperatorsOnEnums : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseIncAndDecOperatorsOnEnums(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
			var operand = unaryOperatorExpression.Expression;

			// An operand whose type cannot be inferred is treated as not an enum, so the
			// expression stays as it is.
			if (!IsOfEnumType(operand)) return null; 

			var unaryOperator = unaryOperatorExpression.Operator;

			if (unaryOperator == UnaryOperatorType.Increment || unaryOperator == UnaryOperatorType.Decrement)
			{
				unaryOperatorExpression.ReplaceWith(UnaryExpressionToClosureRewriter.BinaryExpressionFor(unaryOperatorExpression, operand, operand));
				return null;
			}

			// Only looked up once prefix forms have been handled, since only the postfix rewrite
			// needs it.
			var typeOfExpression = _typeInference.TypeOf(unaryOperatorExpression);
			if (unaryOperator == UnaryOperatorType.PostIncrement || unaryOperator == UnaryOperatorType.PostDecrement)
			{
				UnaryExpressionToClosureRewriter.Rewrite(unaryOperatorExpression, operand, operand, typeOfExpression);				
				return null;
			}

			return null;
		}

		bool IsOfEnumType(Expression target)
		{
			var typeReference = TypeOf(target);
			if (typeReference == null) return false;

			return typeReference.IsEnum();
		}

		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}
	}
}
