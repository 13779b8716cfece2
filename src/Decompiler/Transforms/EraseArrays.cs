using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Arrays become ActionScript vectors: the output visitor prints array types and creations as
	/// Vector.&lt;T&gt;; this step rewrites what it cannot print. Casts to an array type become
	/// Vector.&lt;T&gt;(e) coercions, Length becomes length, a jagged creation such as new
	/// int[3][] gets int[] as its element type, and, as IntroduceCollectionAdapters, arrays passed
	/// as collection interfaces are wrapped in adapters.
	/// </summary>
	internal class EraseArrays : IntroduceCollectionAdapters
	{
		private readonly TypeInference _typeInference;

		public EraseArrays(TypeInference typeInference) : base(typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);

			var type = castExpression.Type.OptionalTypeReference();
			if (type == null || !type.IsArray)
				return null;

			castExpression.ReplaceWith(
				ArrayCoercionBuilder.CoerceToArrayOf(ElementAstTypeFor(type), castExpression.Expression.Detach())
					.WithTypeInformation(type));
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);

			// Array.Length is left as written by ApplyMemberMappings; on a vector it is length.
			if (memberReferenceExpression.MemberName == "Length" && IsArray(memberReferenceExpression.Target))
				memberReferenceExpression.MemberName = "length";
			return null;
		}

		/// <summary>
		/// The output visitor writes the creation's Type as the element type and ignores the
		/// additional specifiers, so they are moved into the element type: new int[3][] gives
		/// new Vector.&lt;Vector.&lt;int&gt;&gt;(3).
		/// </summary>
		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			base.VisitArrayCreateExpression(arrayCreateExpression, data);

			if (arrayCreateExpression.AdditionalArraySpecifiers.Count == 0)
				return null;

			var elementType = new ComposedType { BaseType = arrayCreateExpression.Type.Detach() };
			arrayCreateExpression.AdditionalArraySpecifiers.MoveTo(elementType.ArraySpecifiers);
			arrayCreateExpression.Type = elementType;
			return null;
		}

		private bool IsArray(Expression expression)
		{
			var type = _typeInference.TypeOf(expression);
			return type != null && (type.IsArray || Corlib.IsSystemArray(type));
		}

		private static AstType ElementAstTypeFor(TypeReference arrayType)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(ElementType.For(arrayType));
		}
	}
}
