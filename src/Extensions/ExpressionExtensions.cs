using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class ExpressionExtensions
	{
		/// <summary>
		/// Casts to the AstType built from the reference, then passes the same TypeReference to
		/// WithTypeInformation, so the cast node carries the Cecil type as well as its syntax.
		/// </summary>
		public static Expression CastTo (this Expression self, TypeReference type)
		{
			return self.CastTo (Decompiler.Transforms.ActionScriptAstNodeBuilder.AstTypeFor (type)).WithTypeInformation (type);
		}

		public static Statement ToStatement (this Expression self)
		{
			return new ExpressionStatement (self);
		}

		public static Expression Conditional (this Expression condition, Expression trueValue, Expression falseValue)
		{
			return new ConditionalExpression (condition, trueValue, falseValue);
		}
			
		public static Expression ToExpression (this object value)
		{
			return new PrimitiveExpression (value);
		}

		public static Expression Equal (this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.Equality, rhs); 
		}

		public static Expression NotEqual (this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.InEquality, rhs); 
		}

		/// <summary>
		/// Adding zero returns lhs unchanged instead of building lhs + 0; a value of 3 builds lhs +
		/// 3 with a PrimitiveExpression on the right.
		/// </summary>
		public static Expression Plus(this Expression lhs, int value)
		{
			return value == 0 ? lhs : lhs.Plus (value.ToExpression ());
		}

		public static Expression Plus(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.Add, rhs); 
		}

		public static Expression Times (this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.Multiply, rhs); 
		}

		/// <summary>
		/// Unlike Plus, zero is not special-cased here: Minus(0) still builds lhs - 0, so the
		/// concrete BinaryOperatorExpression return type always holds.
		/// </summary>
		public static BinaryOperatorExpression Minus(this Expression lhs, int rhs)
		{
			return lhs.Minus (rhs.ToExpression ());
		}

		public static BinaryOperatorExpression Minus(this Expression lhs, Expression expression)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.Subtract, expression); 
		}

		public static Expression LessThan (this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.LessThan, rhs);
		}

		public static Expression GreaterThanOrEqual (this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression (lhs, BinaryOperatorType.GreaterThanOrEqual, rhs);
		}

		public static Expression PostIncrement (this Expression expression)
		{
			return new UnaryOperatorExpression (UnaryOperatorType.PostIncrement, expression);
		}

		public static Expression Assign (this Expression lhs, Expression rhs)
		{
			return new AssignmentExpression (lhs, AssignmentOperatorType.Assign, rhs); 
		}

		public static Expression PlusAssign (this Expression lhs, Expression rhs)
		{
			return new AssignmentExpression (lhs, AssignmentOperatorType.Add, rhs); 
		}

		/// <summary>
		/// Folds left with Aggregate, so [a, b, c] becomes (a + b) + c, and a single item is
		/// returned as is; an empty sequence makes Aggregate throw InvalidOperationException.
		/// </summary>
		public static Expression Sum (this IEnumerable<Expression> expressions)
		{
			return expressions.Aggregate ((a, b) => a.Plus (b));
		}

		public static Statement Return (this Expression expression)
		{
			return new ReturnStatement (expression);
		}

		public static VariableDeclarationStatement Declare (this string identifier, TypeReference type, Expression initializer = null)
		{
			return new VariableDeclarationStatement (Decompiler.Transforms.ActionScriptAstNodeBuilder.AstTypeFor (type), identifier, initializer);
		}

		public static IdentifierExpression ToIdentifier (this string identifier)
		{
			return new IdentifierExpression (identifier);
		}

		/// <summary>
		/// True only for the target of an assignment: the node must be in the left-hand role, and
		/// its parent must actually be an AssignmentExpression.
		/// </summary>
		public static bool IsBeingAssignedTo (this Expression expression)
		{
			return expression.Role == AssignmentExpression.LeftRole && expression.Parent is AssignmentExpression;
		}

		/// <summary>
		/// Parameters carry an ILVariable annotation too, so they are excluded here to leave only
		/// local variables.
		/// </summary>
		public static bool IsLocalVariable(this Expression expression)
		{
			if (!expression.HasAnnotation<ILVariable> ())
				return false;
			return !expression.IsParameter ();
		}

		public static bool IsParameter(this Expression expression)
		{
			var v = expression.Annotation<ILVariable> ();
			if (v == null)
				return false;
			return v.IsParameter;
		}

		/// <summary>
		/// Any expression carrying a FieldReference annotation counts as a field, whatever its
		/// syntax.
		/// </summary>
		public static bool IsField(this Expression expression)
		{
			return expression.HasAnnotation<FieldReference> ();
		}
	}
}
