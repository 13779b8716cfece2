/*
 * Translates between compound assignment operators, binary operator kinds and CLI operator method
 * names such as op_Addition. ForAssignmentOperator and ForMethodName throw on anything they do not
 * map, whereas ToMethodName returns null, so its callers can test the result. The tables are not
 * symmetric: ForMethodName also knows equality and comparison names that ToMethodName never
 * produces.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using AssignmentOperatorType = ICSharpCode.Decompiler.CSharp.Syntax.AssignmentOperatorType;
using BinaryOpType = ICSharpCode.Decompiler.CSharp.Syntax.BinaryOperatorType;

namespace cil2as.Decompiler.Transforms
{
	static class BinaryOperator
	{
		/// <summary>
		/// Maps a compound assignment such as a += b to the operator of its expanded form a = a +
		/// b; any other assignment type, including plain Assign, throws InvalidOperationException.
		/// </summary>
		public static BinaryOpType ForAssignmentOperator(AssignmentOperatorType @operator)
		{
			switch (@operator)
			{
				case AssignmentOperatorType.Add:
					return BinaryOpType.Add;
				case AssignmentOperatorType.BitwiseAnd:
					return BinaryOpType.BitwiseAnd;
				case AssignmentOperatorType.BitwiseOr:
					return BinaryOpType.BitwiseOr;
				case AssignmentOperatorType.Divide:
					return BinaryOpType.Divide;
				case AssignmentOperatorType.ExclusiveOr:
					return BinaryOpType.ExclusiveOr;
				case AssignmentOperatorType.Modulus:
					return BinaryOpType.Modulus;
				case AssignmentOperatorType.Multiply:
					return BinaryOpType.Multiply;
				case AssignmentOperatorType.ShiftLeft:
					return BinaryOpType.ShiftLeft;
				case AssignmentOperatorType.ShiftRight:
					return BinaryOpType.ShiftRight;
				case AssignmentOperatorType.Subtract:
					return BinaryOpType.Subtract;
				default:
					throw new InvalidOperationException("Unknown operator: " + @operator);
			}
		}

		/// <summary>
		/// Accepts the sixteen op_ names listed, covering arithmetic, bitwise, shift, equality and
		/// comparison operators; any other name, including unary ones such as op_UnaryNegation,
		/// throws ArgumentException carrying the name.
		/// </summary>
		public static BinaryOpType ForMethodName (string name)
		{
			switch (name)
			{
				case "op_Addition":
					return BinaryOpType.Add;
				case "op_Subtraction":
					return BinaryOpType.Subtract;
				case "op_Multiply":
					return BinaryOpType.Multiply;
				case "op_Division":
					return BinaryOpType.Divide;
				case "op_Modulus":
					return BinaryOpType.Modulus;
				case "op_BitwiseAnd":
					return BinaryOpType.BitwiseAnd;
				case "op_BitwiseOr":
					return BinaryOpType.BitwiseOr;
				case "op_ExclusiveOr":
					return BinaryOpType.ExclusiveOr;
				case "op_LeftShift":
					return BinaryOpType.ShiftLeft;
				case "op_RightShift":
					return BinaryOpType.ShiftRight;
				case "op_Equality":
					return BinaryOpType.Equality;
				case "op_Inequality":
					return BinaryOpType.InEquality;
				case "op_LessThan":
					return BinaryOpType.LessThan;
				case "op_LessThanOrEqual":
					return BinaryOpType.LessThanOrEqual;
				case "op_GreaterThan":
					return BinaryOpType.GreaterThan;
				case "op_GreaterThanOrEqual":
					return BinaryOpType.GreaterThanOrEqual;
				default:
					throw new System.ArgumentException(name);
			}
		}

		/// <summary>
		/// Inverse of ForMethodName for the ten arithmetic, bitwise and shift operators only; other
		/// kinds give null, e.g. ToMethodName(Equality) is null although
		/// ForMethodName("op_Equality") returns Equality.
		/// </summary>
		public static string ToMethodName (BinaryOpType @operator)
		{
			switch (@operator)
			{
				case BinaryOpType.Add:
					return "op_Addition";
				case BinaryOpType.BitwiseAnd:
					return "op_BitwiseAnd";
				case BinaryOpType.BitwiseOr:
					return "op_BitwiseOr";
				case BinaryOpType.Divide:
					return "op_Division";
				case BinaryOpType.ExclusiveOr:
					return "op_ExclusiveOr";
				case BinaryOpType.Modulus:
					return "op_Modulus";
				case BinaryOpType.Multiply:
					return "op_Multiply";
				case BinaryOpType.ShiftLeft:
					return "op_LeftShift";
				case BinaryOpType.ShiftRight:
					return "op_RightShift";
				case BinaryOpType.Subtract:
					return "op_Subtraction";
				default:
					return null;
			}
		}
	}
}
