using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript computes +, -, * and / on numbers, so an int or uint result can be fractional
	/// or out of range. Each such operation typed int or uint in C# is wrapped in int(...) or
	/// uint(...), which truncates and wraps around as C# does: a / b becomes int(a / b). A uint
	/// shifted right takes &gt;&gt;&gt;.
	/// </summary>
	internal class PreserveIntegerMathSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public PreserveIntegerMathSemantics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression expression, object data)
		{
			// Operands are wrapped first, so a / b + c becomes int(int(a / b) + c).
			base.VisitBinaryOperatorExpression(expression, data);
			// Operations of unknown type are left as they are.
			var type = _typeInference.TypeOf(expression);
			if (type == null)
				return null;

			// >> shifts the sign in, >>> zeros, which is what C# shifts into a uint.
			if (expression.Operator == BinaryOperatorType.ShiftRight && type.MetadataType == MetadataType.UInt32)
				expression.Operator = BinaryOperatorType.UnsignedShiftRight;

			if (!IsArithmetic(expression.Operator))
				return null;

			var coercion = IntegerCoercionFor(type);
			if (coercion == null)
				return null;

			expression.ReplaceWith(coercion.ToIdentifier().Invoke(expression.Clone()).WithTypeInformation(type));
			return null;
		}

		private static bool IsArithmetic(BinaryOperatorType op)
		{
			switch (op)
			{
				case BinaryOperatorType.Add:
				case BinaryOperatorType.Subtract:
				case BinaryOperatorType.Multiply:
				case BinaryOperatorType.Divide:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Null for every type but int and uint; long has no ActionScript counterpart.
		/// </summary>
		private static string IntegerCoercionFor(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Int32:
					return "int";
				case MetadataType.UInt32:
					return "uint";
			}
			return null;
		}
	}
}
