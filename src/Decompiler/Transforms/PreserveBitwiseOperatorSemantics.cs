/*
 * Rewrites the boolean uses of |, & and ^ after the children are visited, using type inference to
 * confirm that both operands are boolean. For | and &, each operand is wrapped in an int(...) call
 * and the result in Boolean(...), so the operator works on integers. Each call is annotated with
 * the matching type from the type system provider. For ^, the operator becomes !=, which gives the
 * same result on two booleans.
 */
using System;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using FieldDefinition = Mono.Cecil.FieldDefinition;
using BinaryOperatorExpression = ICSharpCode.Decompiler.CSharp.Syntax.BinaryOperatorExpression;
using BinaryOperatorType = ICSharpCode.Decompiler.CSharp.Syntax.BinaryOperatorType;
using Expression = ICSharpCode.Decompiler.CSharp.Syntax.Expression;
using InvocationExpression = ICSharpCode.Decompiler.CSharp.Syntax.InvocationExpression;
using TypeSystem = Mono.Cecil.TypeSystem;
using Unity.CecilTools;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.TypeSystem;
using TypeSpecification = Mono.Cecil.TypeSpecification;

namespace cil2as.Decompiler.Transforms
{
	internal class PreserveBitwiseOperatorSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;
		private readonly ITypeSystemProvider _typeSystemProvider;

		public PreserveBitwiseOperatorSemantics(TypeInference typeInference, ITypeSystemProvider typeSystemProvider)
		{
			_typeInference = typeInference;
			_typeSystemProvider = typeSystemProvider;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression expression, object data)
		{
			// Children are visited first; the operands of a rewritten expression are not visited
			// again.
			base.VisitBinaryOperatorExpression(expression, data);
			switch (expression.Operator)
			{
				case BinaryOperatorType.BitwiseOr:
				case BinaryOperatorType.BitwiseAnd:
					// Both sides must be inferred as boolean; mixed or unknown types are left as
					// they are.
					if (IsBoolean(expression.Left) && IsBoolean(expression.Right))
					{
						PreserveBitwiseBooleanOperatorSemantics(expression);
					}
					break;
				case BinaryOperatorType.ExclusiveOr:
					if (IsBoolean(expression.Left) && IsBoolean(expression.Right))
					{
						//this is safe because we should never see ! and ^ used to perform comparisons
						//we are on safe ground because C# boolean operators don't support shortcircuit
						//evaluation.
						expression.Operator = BinaryOperatorType.InEquality;
					}
					break;
			}
			return null;
		}

		private void PreserveBitwiseBooleanOperatorSemantics(BinaryOperatorExpression expression)
		{
			// For example, a | b becomes Boolean(int(a) | int(b)); the operands are detached so
			// they can be reparented under the new node.
			InvocationExpression left = CoercionToInt(expression.Left.Detach());
			InvocationExpression right = CoercionToInt(expression.Right.Detach());
			expression.ReplaceWith(CoercionToBoolean(new BinaryOperatorExpression(left, expression.Operator, right)));
		}

		private InvocationExpression CoercionToBoolean(BinaryOperatorExpression binaryOperatorExpression)
		{
			return CoercionToPrimitiveType(TypeSystem().Boolean, "Boolean", binaryOperatorExpression);
		}

		private InvocationExpression CoercionToInt(Expression expression)
		{
			return CoercionToPrimitiveType(TypeSystem().Int32, "int", expression);
		}

		private TypeSystem TypeSystem()
		{
			return _typeSystemProvider.TypeSystem;
		}

		private static InvocationExpression CoercionToPrimitiveType(TypeReference type, string primitiveTypeName, Expression e)
		{
			// The call carries the given type as its type information.
			return primitiveTypeName.ToIdentifier().Invoke(e).WithTypeInformation(type);
		}

		private bool IsBoolean(Expression expression)
		{
			TypeReference type = _typeInference.TypeOf(expression);
			// An operand with no inferred type does not count as boolean.
			return type != null && type.MetadataType == MetadataType.Boolean;
		}
	}
}
