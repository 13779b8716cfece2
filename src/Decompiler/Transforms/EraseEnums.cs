/*
 * Rewrites enum declarations into sealed classes that follow the typesafe enum pattern, and
 * rewrites casts and operators so that enum values become number values and back again. Each
 * literal enum field becomes a public constant instance built from its name and number. A
 * generated static lookup method maps a number back to one of these instances. The cast, binary
 * and unary handlers visit their children first, so inner expressions are already rewritten when
 * the outer node is checked. Enum operands are swapped for value accesses, and results that must
 * stay enum-typed are wrapped in ValueOf. All types come from the shared TypeInference, and a null
 * inferred type usually leaves the node as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using Unity.CecilTools.Extensions;
using ClassType = ICSharpCode.Decompiler.CSharp.Syntax.ClassType;
using BaseReferenceExpression = ICSharpCode.Decompiler.CSharp.Syntax.BaseReferenceExpression;
using FieldDeclaration = ICSharpCode.Decompiler.CSharp.Syntax.FieldDeclaration;
using UnaryOperatorType = ICSharpCode.Decompiler.CSharp.Syntax.UnaryOperatorType;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Our emitter doesn't support enum definitions yet, so we just convert them into
	/// classes implementing the typesafe enum pattern to faithfully resemble their behaviour.
	///
	/// The other aspect of this transform is that we need to take care of erasing comparison with
	/// enum values and casting from enum to number and the other way around.
	/// </summary>
	internal class EraseEnums : ErrorLoggingDepthFirstAstTransform
	{
		/// <summary>
		/// Supplies the int and string types used for the parameters of the generated lookup method
		/// and constructor.
		/// </summary>
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		/// <summary>
		/// Infers the types of operands and cast targets; every enum check below depends on it.
		/// </summary>
		private readonly TypeInference _typeInference;

		public EraseEnums(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_typeInference = typeInference;
		}

		/// <summary>
		/// Enum declarations are converted in place and their children are not visited, because
		/// their original members are removed anyway.
		/// </summary>
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.ClassType != ClassType.Enum)
				return base.VisitTypeDeclaration(typeDeclaration, data);

			ConvertEnumToClass(typeDeclaration);

			return null;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			// Nested casts are rewritten before this one is examined.
			base.VisitCastExpression(castExpression, data);

			var targetExpressionToCastToEnum = castExpression.Expression;
			// A cast to a type other than an enum applied to a negation is dropped entirely, leaving
			// the negated expression as it stands.
			if (IsUnaryNegation(targetExpressionToCastToEnum) && !castExpression.Type.IsEnum())
			{
				castExpression.ReplaceWith(targetExpressionToCastToEnum);
				return null;
			}

			var targetExpressionToCastToEnumType = TypeOf(targetExpressionToCastToEnum);
			// When the operand's type cannot be inferred, the cast is kept unchanged.
			if (targetExpressionToCastToEnumType == null)
				return null;

			// For a cast to an enum from a number, there are two cases. A number that is itself a
			// cast from object, as in (Color)(int)obj, keeps the outer cast and becomes
			// System.Enum.Unbox(typeof(Color), obj). Any other number n becomes ValueOf(Color, n).
			// From another enum, the source's value is passed to the target's ValueOf.
			if (castExpression.Type.IsEnum())
			{
				if (targetExpressionToCastToEnumType.IsPrimitiveNumber())
				{
					if (IsCastFromObject(targetExpressionToCastToEnum))
						castExpression.Expression = Unbox(castExpression.Type.Clone(), UnboxedExpression(targetExpressionToCastToEnum).Detach());
					else
						castExpression.ReplaceWith(EnumMemberReferenceBuilder.ValueOf(castExpression.Type.Clone(), targetExpressionToCastToEnum.Detach()));
				}
				else
				if (targetExpressionToCastToEnumType.IsEnum())
					castExpression.ReplaceWith(EnumMemberReferenceBuilder.ValueOf(castExpression.Type.Clone(), EnumMemberReferenceBuilder.Value(targetExpressionToCastToEnum.Detach())));

				return null;
			}

			// A cast from an enum to a number, such as (int)color, is replaced by a value access
			// on a clone of color.
			if (targetExpressionToCastToEnumType.IsEnum() && _typeInference.IsPrimitiveNumber(castExpression.Type))
				castExpression.ReplaceWith(Value(targetExpressionToCastToEnum));

			return null;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			// Operands are rewritten first, so nested enum arithmetic is already wrapped in
			// ValueOf and is then unwrapped again here.
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);

			BinaryOperatorType binaryOperatorType = binaryOperatorExpression.Operator;

			// Short-circuit && and || have boolean operands, so they are left alone. String
			// concatenation is also skipped, so the enum operands there are not unwrapped.
			if (IsLogicalOperator(binaryOperatorType))
				return null;

			if (IsStringConcat(binaryOperatorExpression))
				return null;

			var leftType = TypeOf(binaryOperatorExpression.Left);
			var rightType = TypeOf(binaryOperatorExpression.Right);

			if (IsComparisonOperator(binaryOperatorType))
			{
				// A cast-to-enum operand whose inferred type is an integer loses its cast when the
				// other side is an enum, so the comparison ends up on raw numbers.
				if (IsCastToEnum(binaryOperatorExpression.Left) && leftType.IsIntegerType() && IsEnum(rightType))
					RemoveCast(binaryOperatorExpression.Left);
				if (IsCastToEnum(binaryOperatorExpression.Right) && rightType.IsIntegerType() && IsEnum(leftType))
					RemoveCast(binaryOperatorExpression.Right);
			}

			// Only expressions with at least one enum operand are rewritten from here on. Each
			// enum side is replaced by its value access.
			if (!IsEnum(leftType) && !IsEnum(rightType))
				return null;

			if (IsEnum(leftType))
				ReplaceByValueAccess(binaryOperatorExpression.Left);

			if (IsEnum(rightType))
				ReplaceByValueAccess(binaryOperatorExpression.Right);

			// Relational and equality operators yield booleans, so the unwrapped operands are
			// enough.
			if (IsComparisonOperator(binaryOperatorType))
				return null;

			if (IsEqualityComparison(binaryOperatorType))
				return null;

			// Arithmetic or bitwise results are wrapped back into the enum unless they are
			// annotated as a primitive number. For example, flags | Flags.B becomes ValueOf(Flags,
			// Value(flags) | Value(Flags.B)), using the left type when both are enums.
			if (!IsPrimitiveNumber(binaryOperatorExpression))
				binaryOperatorExpression.ReplaceWith(
					EnumMemberReferenceBuilder.ValueOf(ResultingEnumTypeFor(leftType, rightType), binaryOperatorExpression.Clone()));

			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);

			// Only bitwise complement is handled. ~x on an enum T becomes ValueOf(T, ~Value(x)).
			if (unaryOperatorExpression.Operator != UnaryOperatorType.BitNot)
				return null;

			var expressionType = TypeOf(unaryOperatorExpression.Expression);
			if (expressionType == null)
				return null;
			if (!expressionType.IsEnum())
				return null;

			var unaryOperatorExpressionWorkingWithValue = new UnaryOperatorExpression(
				unaryOperatorExpression.Operator,
				Value(unaryOperatorExpression.Expression));

			unaryOperatorExpression.ReplaceWith(EnumMemberReferenceBuilder.ValueOf(expressionType, unaryOperatorExpressionWorkingWithValue));

			return null;
		}

		private static bool IsUnaryNegation(Expression expression)
		{
			var unaryExpression = expression as UnaryOperatorExpression;
			return unaryExpression != null && unaryExpression.Operator == UnaryOperatorType.Minus;
		}

		/// <summary>
		/// Builds a System.Enum.Unbox call that takes the enum's typeof expression and the boxed
		/// value.
		/// </summary>
		private static Expression Unbox(AstType enumType, Expression value)
		{
			return ActionScriptAstNodeBuilder.SystemEnum().Invoke("Unbox", new TypeOfExpression(enumType), value);
		}

		/// <summary>
		/// True only when the expression is a cast whose own operand is inferred as System.Object.
		/// </summary>
		private bool IsCastFromObject(Expression expression)
		{
			var cast = expression as CastExpression;
			return cast != null && Corlib.IsSystemObject(TypeOf(cast.Expression));
		}

		/// <summary>
		/// Precondition: the argument is a CastExpression, which IsCastFromObject has already
		/// checked.
		/// </summary>
		private static Expression UnboxedExpression(Expression boxing)
		{
			return ((CastExpression) boxing).Expression;
		}

		private void RemoveCast(Expression expression)
		{
			// The cast's inferred type is read before the replacement and then attached to the
			// unwrapped expression, so later type queries still see it.
			var cast = (CastExpression) expression;
			var type = TypeOf(cast);
			cast.ReplaceWith(cast.Expression.Detach().WithTypeInformation(type));
		}

		private static bool IsCastToEnum(Expression expression)
		{
			var cast = expression as CastExpression;
			return cast != null && IsEnum(cast.Type.MandatoryTypeReference());
		}

		private static bool IsPrimitiveNumber(AstNode node)
		{
			if (!node.HasAnnotation<TypeInformation>())
				return false;

			var inferredType = node.Annotation<TypeInformation>().InferredType;
			return inferredType != null && inferredType.IsPrimitiveNumber();
		}

		/// <summary>
		/// Prefers the left type. Callers reach this only after checking that at least one side is
		/// an enum, so the throw signals a broken precondition.
		/// </summary>
		private static TypeReference ResultingEnumTypeFor(TypeReference leftType, TypeReference rightType)
		{
			if (IsEnum(leftType))
				return leftType;
			if (IsEnum(rightType))
				return rightType;
			throw new InvalidOperationException("Expecting at least one enum type!");
		}

		private static bool IsEnum(TypeReference t)
		{
			return t != null && t.IsEnum();
		}

		/// <summary>
		/// Recursive: in ("a" + x) + e, the outer + has a concatenation on its left, so the whole
		/// chain counts as string concatenation.
		/// </summary>
		private bool IsStringConcat(BinaryOperatorExpression binaryOperatorExpression)
		{
			return binaryOperatorExpression.Operator == BinaryOperatorType.Add 
				&& (IsStringOrStringConcat(binaryOperatorExpression.Left) || IsStringOrStringConcat(binaryOperatorExpression.Right));
		}

		private bool IsStringOrStringConcat(Expression expression)
		{
			return IsString(expression) || expression is BinaryOperatorExpression && IsStringConcat((BinaryOperatorExpression) expression);
		}

		private bool IsString(Expression e)
		{
			var type = TypeOf(e);
			// An operand with no inferred type is not treated as a string.
			return type != null && type.MetadataType == MetadataType.String;
		}

		private static bool IsComparisonOperator(BinaryOperatorType binaryOperatorType)
		{
			switch (binaryOperatorType)
			{
				case BinaryOperatorType.GreaterThan:
				case BinaryOperatorType.GreaterThanOrEqual:
				case BinaryOperatorType.LessThan:
				case BinaryOperatorType.LessThanOrEqual:
					return true;
				default:
					return false;
			}
		}

		private static void ReplaceByValueAccess(Expression enumExpression)
		{
			enumExpression.ReplaceWith(Value(enumExpression));
		}

		private static bool IsEqualityComparison(BinaryOperatorType binaryOperatorType)
		{
			switch (binaryOperatorType)
			{
				case BinaryOperatorType.Equality:
				case BinaryOperatorType.InEquality:
					return true;
				default:
					return false;
			}
		}

		private static bool IsLogicalOperator(BinaryOperatorType binaryOperatorType)
		{
			switch (binaryOperatorType)
			{
				case BinaryOperatorType.ConditionalAnd:
				case BinaryOperatorType.ConditionalOr:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Clones the expression because the original node is about to be replaced, and a node can
		/// sit in only one place in the tree.
		/// </summary>
		private static Expression Value(Expression enumExpression)
		{
			return EnumMemberReferenceBuilder.Value(enumExpression.Clone());
		}

		private TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}

		private void ConvertEnumToClass(TypeDeclaration typeDeclaration)
		{
			var enumDefinition = typeDeclaration.Definition();

			// The class keeps the enum's metadata base type, which is System.Enum for an enum.
			typeDeclaration.ClassType = ClassType.Class;
			typeDeclaration.Modifiers |= Modifiers.Sealed;
			typeDeclaration.BaseTypes.Clear();
			typeDeclaration.BaseTypes.Add(AstTypeFor(enumDefinition.BaseType));

			// All existing members are removed, including the original enum members.
			typeDeclaration.Members.RemoveAll();

			// Only literal fields are kept, so the non-literal underlying value field is dropped.
			// The fields and declarations arrays line up index by index, and the Zip below relies
			// on that.
			var fields = enumDefinition.Fields.Where(field => field.IsLiteral).ToArray();
			var typeSafeEnumValues = fields.Select(FieldDeclarationFor).ToArray();

			foreach (var typeSafeEnumValue in typeSafeEnumValues)
				typeDeclaration.AddChild(typeSafeEnumValue, Roles.TypeMemberRole);

			// Adds three members. The first is ValueOf($value), which switches on the number and
			// returns the matching constant, or else creates a new instance named by the number's
			// string. The second is a constructor that forwards the name and value to the base.
			// The third is a default-value method returning ValueOf(0). For enum Color { Red = 1
			// }, ValueOf(1) returns Red and ValueOf(5) returns new Color("5", 5).
			foreach (
				var enumMethod in new EntityDeclaration[]
					{
						new MethodDeclaration
							{
								Modifiers = Modifiers.Public | Modifiers.Static,
								Name = EnumMemberReferenceBuilder.ValueOfMethodName,
								Parameters =
									{
										new ParameterDeclaration { Type = _primitiveTypeBuilder.Int(),
										                         Name = "$value" }
									},
								ReturnType = AstTypeFor(enumDefinition),
								Body = new BlockStatement
									{
										Statements =
											{
												SwitchStatementFor("$value".ToIdentifier(),
												                   fields.Zip<FieldDefinition, FieldDeclaration, Tuple<FieldDefinition, FieldDeclaration>>(
												                   	typeSafeEnumValues,
												                   	Tuple.Create)),
												ReturnEnumValueFrom(typeDeclaration, "$value".ToIdentifier())
											}
									}
							},
						new ConstructorDeclaration
							{
								Parameters =
									{
										new ParameterDeclaration { Type = _primitiveTypeBuilder.String(), Name = "$name" },
										new ParameterDeclaration { Type = _primitiveTypeBuilder.Int(), Name = "$value" }
									},
								Body = new BlockStatement
									{
										Statements =
											{
												new BaseReferenceExpression().Invoke("$name".ToIdentifier(), "$value".ToIdentifier()).ToStatement()
											}
									}
							},
						DefaultValueMethodBuilder.DefaultValueMethodFor(
							typeDeclaration, EnumMemberReferenceBuilder.ValueOf(typeDeclaration.Reference(), 0.ToExpression()))
					})
				typeDeclaration.AddChild(enumMethod, Roles.TypeMemberRole);
		}

		private static Statement ReturnEnumValueFrom(TypeDeclaration typeDeclaration, Expression expression)
		{
			// The expression is used twice, once as the toString target and once as the value, so
			// the second use is a clone.
			return new ObjectCreateExpression(typeDeclaration.Reference(), expression.Invoke("toString"), expression.Clone()).Return();
		}

		private static Statement SwitchStatementFor(Expression value, IEnumerable<Tuple<FieldDefinition, FieldDeclaration>> enumFields)
		{
			var switchStatement = new SwitchStatement {Expression = value};

			foreach (var field in enumFields)
				switchStatement.SwitchSections.Add(
					new SwitchSection
						{
							CaseLabels = {new CaseLabel {Expression = field.Item1.Constant.ToExpression()}},
							Statements = {new ReturnStatement{Expression = field.Item2.Reference().WithAnnotation(field.Item1)}}
						});
			return switchStatement;
		}

		private static AstType AstTypeFor(TypeReference enumType)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(enumType);
		}

		/// <summary>
		/// Declares a public constant of the enum's own type, initialized with new T(name,
		/// constant) and annotated with its metadata field.
		/// </summary>
		private static FieldDeclaration FieldDeclarationFor(FieldDefinition enumField)
		{
			return new FieldDeclaration
				{
					Variables = {new VariableInitializer(enumField.Name, InitializerFor(enumField))},
					ReturnType = AstTypeFor(enumField.DeclaringType),
					Modifiers = Modifiers.Public | Modifiers.Const
				}.WithAnnotation(enumField);
		}

		private static Expression InitializerFor(FieldDefinition field)
		{
			return new ObjectCreateExpression(AstTypeFor(field.DeclaringType), field.Name.ToExpression(), field.Constant.ToExpression());
		}
	}
}
