// Stands in for ICSharpCode.Decompiler.Ast.Transforms.PushNegation of the old ICSharpCode.Decompiler
// API, which ICSharpCode.Decompiler 10.1 no longer has.
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// Pushes a logical not into comparisons (!(a == b) becomes a != b) and through &amp;&amp; and ||
	/// (!(a &amp;&amp; b) becomes !a || !b), and drops a double not. An ordering comparison is turned
	/// round only where both operands are known to be neither floating point nor nullable, since
	/// !(a &lt; b) and a &gt;= b differ for NaN and null; a comparison by a user-defined operator
	/// is left as it is.
	/// </summary>
	public class PushNegation : DepthFirstAstVisitor<object, object>, IAstTransform
	{
		public void Run(AstNode compilationUnit)
		{
			compilationUnit.AcceptVisitor(this, null);
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			if (unaryOperatorExpression.Operator != UnaryOperatorType.Not || !TryNegate(unaryOperatorExpression.Expression))
				return base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);

			var negated = unaryOperatorExpression.Expression.Detach();
			unaryOperatorExpression.ReplaceWith(negated);
			return negated.AcceptVisitor(this, data);
		}

		/// <summary>
		/// Turns the expression into its own negation, in place; false where no not can be pushed
		/// into it.
		/// </summary>
		private static bool TryNegate(Expression expression)
		{
			var parenthesized = expression as ParenthesizedExpression;
			if (parenthesized != null)
				return TryNegate(parenthesized.Expression);

			var unary = expression as UnaryOperatorExpression;
			if (unary != null && unary.Operator == UnaryOperatorType.Not)
			{
				unary.ReplaceWith(unary.Expression.Detach());
				return true;
			}

			var binary = expression as BinaryOperatorExpression;
			if (binary == null || binary.Annotation<MethodReference>() != null)
				return false;
			if (binary.Operator == BinaryOperatorType.ConditionalAnd || binary.Operator == BinaryOperatorType.ConditionalOr)
			{
				binary.Operator = binary.Operator == BinaryOperatorType.ConditionalAnd ? BinaryOperatorType.ConditionalOr : BinaryOperatorType.ConditionalAnd;
				Negate(binary.Left);
				Negate(binary.Right);
				return true;
			}

			var inverse = InverseOf(binary);
			if (inverse == BinaryOperatorType.Any)
				return false;
			binary.Operator = inverse;
			return true;
		}

		private static void Negate(Expression expression)
		{
			if (!TryNegate(expression))
				expression.ReplaceWith(e => new UnaryOperatorExpression(UnaryOperatorType.Not, (Expression) e));
		}

		private static BinaryOperatorType InverseOf(BinaryOperatorExpression comparison)
		{
			switch (comparison.Operator)
			{
				case BinaryOperatorType.Equality:
					return BinaryOperatorType.InEquality;
				case BinaryOperatorType.InEquality:
					return BinaryOperatorType.Equality;
			}
			if (!IsTotallyOrdered(comparison.Left) || !IsTotallyOrdered(comparison.Right))
				return BinaryOperatorType.Any;
			switch (comparison.Operator)
			{
				case BinaryOperatorType.LessThan:
					return BinaryOperatorType.GreaterThanOrEqual;
				case BinaryOperatorType.GreaterThanOrEqual:
					return BinaryOperatorType.LessThan;
				case BinaryOperatorType.GreaterThan:
					return BinaryOperatorType.LessThanOrEqual;
				case BinaryOperatorType.LessThanOrEqual:
					return BinaryOperatorType.GreaterThan;
				default:
					return BinaryOperatorType.Any;
			}
		}

		private static bool IsTotallyOrdered(Expression operand)
		{
			var primitive = operand as PrimitiveExpression;
			if (primitive != null)
				return !(primitive.Value is float || primitive.Value is double);

			var typeInformation = operand.Annotation<TypeInformation>();
			if (typeInformation == null)
				return false;
			var type = typeInformation.InferredType;
			return type.FullName != "System.Single" && type.FullName != "System.Double" && !(type.IsGenericInstance && type.GetElementType().FullName == "System.Nullable`1");
		}
	}
}
