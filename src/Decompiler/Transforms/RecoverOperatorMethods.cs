/*
 * Turns each binary operator that carries a method annotation into a static call on the declaring
 * type. For example, a + b on Vec becomes Vec.op_Addition(a, b), using the method's metadata name.
 * The new member reference also carries the original method found by OriginalMethodFinder.
 * Children are rewritten first, so nested operators end up as nested calls.
 */
using Unity.CecilTools;
using cil2as.Extensions;
using cil2as.Decompiler.Services;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace cil2as.Decompiler.Transforms
{
	class InternalRecoverOperatorMethods
	{
	}
	
	/// <summary>
	/// Turns binary operators that carry a method annotation back into static calls on the
	/// operator's declaring type.
	/// </summary>
	class RecoverOperatorMethods : DepthFirstAstTransform
	{
		public RecoverOperatorMethods()
		{
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			var method = binaryOperatorExpression.Annotation<MethodReference>();
			if (method == null)
				return null;

			binaryOperatorExpression.ReplaceWith(
				FullTypeNameOf(method.DeclaringType)
				.ToIdentifier()
				.Member(method.Name)
				.WithAnnotation(new OriginalMethod(OriginalMethodFinder.OriginalMethodFor(method)))
				.Invoke(binaryOperatorExpression.Left.Detach(),
				        binaryOperatorExpression.Right.Detach()));

			return null;
		}

		/// <summary>
		/// Nested types are named by joining the outer names with underscores, so Outer.Inner.Leaf
		/// gives "Outer_Inner_Leaf". The namespace is never included.
		/// </summary>
		static string FullTypeNameOf(TypeReference typeReference)
		{
			return typeReference.IsNested
				? FullTypeNameOf(typeReference.DeclaringType) + "_" + typeReference.Name
				: typeReference.Name;
		}
	}
}
