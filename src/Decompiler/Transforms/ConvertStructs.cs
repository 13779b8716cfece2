/*
 * Rewrites struct declarations, nested ones included, into sealed classes whose first base type is
 * the base type recorded in the Cecil definition, ahead of any interfaces already listed.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class ConvertStructs : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
		{
			// Nested types are converted before this declaration is checked or changed.
			base.VisitTypeDeclaration (typeDeclaration, data);

			if (typeDeclaration.ClassType != ClassType.Struct)
				return null;

			TransformIntoSealedClass (typeDeclaration);
			IntroduceValueTypeBaseType (typeDeclaration);

			return null;
		}

		static void IntroduceValueTypeBaseType (TypeDeclaration typeDeclaration)
		{
			// For a struct this base type is System.ValueType, mapped into a syntax node by
			// AstTypeFor.
			var baseType = typeDeclaration.Definition().BaseType;
			typeDeclaration.BaseTypes.InsertFirst(ActionScriptAstNodeBuilder.AstTypeFor(baseType));
		}
		
		static void TransformIntoSealedClass(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Modifiers |= Modifiers.Sealed;
			typeDeclaration.ClassType = ClassType.Class;
		}
	}
}
