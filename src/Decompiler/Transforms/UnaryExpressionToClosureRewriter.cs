using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Rewrites ++ and -- on a location that cannot take the operator as it is. The location is
	/// read through a getter and written through a setter expression; both are cloned, so they may
	/// be the same node, or nodes still in the tree.
	/// </summary>
	static class UnaryExpressionToClosureRewriter
	{
		const string OriginalValueName = "$original";

		/// <summary>
		/// The prefix form: ++x becomes x = x + 1, whose value is the updated one.
		/// </summary>
		public static Expression BinaryExpressionFor(UnaryOperatorExpression unaryOperatorExpression, Expression getter, Expression setter)
		{
			return setter.Clone().Assign(Updated(unaryOperatorExpression.Operator, getter.Clone())).WithAnnotations(unaryOperatorExpression);
		}

		/// <summary>
		/// A postfix form must yield the old value, so it becomes a closure of the given type that
		/// keeps the old value, writes the updated one and returns the old:
		/// <code>(function():T { var $original:T = x; x = $original + 1; return $original; })()</code>
		/// A prefix form becomes the assignment of BinaryExpressionFor, and any other operator
		/// just reads the location through the getter.
		/// </summary>
		public static void Rewrite(UnaryOperatorExpression unaryOperatorExpression, Expression getter, Expression setter, TypeReference type)
		{
			switch (unaryOperatorExpression.Operator)
			{
				case UnaryOperatorType.PostIncrement:
				case UnaryOperatorType.PostDecrement:
					unaryOperatorExpression.ReplaceWith(ClosureFor(unaryOperatorExpression, getter, setter, type));
					return;
				case UnaryOperatorType.Increment:
				case UnaryOperatorType.Decrement:
					unaryOperatorExpression.ReplaceWith(BinaryExpressionFor(unaryOperatorExpression, getter, setter));
					return;
				default:
					unaryOperatorExpression.Expression.ReplaceWith(getter.Clone());
					return;
			}
		}

		static Expression ClosureFor(UnaryOperatorExpression unaryOperatorExpression, Expression getter, Expression setter, TypeReference type)
		{
			var body = new BlockStatement
			{
				OriginalValueName.Declare(type, getter.Clone()),
				setter.Clone().Assign(Updated(unaryOperatorExpression.Operator, OriginalValue(type))),
				OriginalValue(type).Return()
			};
			return new AnonymousMethodExpression(body).CastTo(type).Invoke().WithAnnotations(unaryOperatorExpression);
		}

		static Expression OriginalValue(TypeReference type)
		{
			return OriginalValueName.ToIdentifier().WithTypeInformation(type);
		}

		static Expression Updated(UnaryOperatorType unaryOperator, Expression value)
		{
			return IsIncrement(unaryOperator) ? value.Plus(1.ToExpression()) : value.Minus(1);
		}

		static bool IsIncrement(UnaryOperatorType unaryOperator)
		{
			return unaryOperator == UnaryOperatorType.Increment || unaryOperator == UnaryOperatorType.PostIncrement;
		}
	}
}
