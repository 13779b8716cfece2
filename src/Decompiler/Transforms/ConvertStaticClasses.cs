/*
 * Turns static classes into sealed classes by clearing the Static modifier and setting Sealed. The
 * base visit is not called, so nested types inside any class are never visited.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class ConvertStaticClasses : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
		{
			if (!typeDeclaration.IsStatic ())
				return null;

			typeDeclaration.Modifiers &= ~Modifiers.Static;
			typeDeclaration.Modifiers |= Modifiers.Sealed;
			return null;
		}
	}
}
