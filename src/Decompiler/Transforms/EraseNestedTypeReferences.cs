/*
 * Replaces each qualified member type with the ActionScript type built from its type reference. A
 * reference that is not nested throws.
 */
using System;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class EraseNestedTypeReferences : DepthFirstAstTransform
	{
		public override object VisitMemberType(MemberType type, object data)
		{
			var typeReference = type.MandatoryTypeReference();
			if (!typeReference.IsNested) throw new InvalidOperationException();

			type.ReplaceWith(ActionScriptAstNodeBuilder.AstTypeFor(typeReference));
			return null;
		}
	}
}
