/*
 * Adds marshalling support to type declarations that MarshallingSupport accepts for their
 * definition. Each supported type gains the UnityEngine.Marshalling IMarshallable interface in its
 * base type list. It also gains three members from one MarshallingMethodBuilder: a marshal-to
 * method, an unmarshal-from method and a size-of member. The fields handed to the builder are the
 * type's mutable instance fields, cut down to the first one when the type carries the
 * only-marshal-first-field attribute.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler.Transforms
{
	internal class ImplementSequentialLayoutMarshalling : DepthFirstAstTransform
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public ImplementSequentialLayoutMarshalling( 
			PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitTypeDeclaration( TypeDeclaration typeDeclaration, object data )
		{
			// Nested types are visited first, so inner types already have their members when the
			// enclosing type is processed.
			base.VisitTypeDeclaration(typeDeclaration, data);

			if (!IsMarshallingSupportedFor(typeDeclaration))
				return null;

			typeDeclaration.BaseTypes.Add(IMarshallable());

			// One builder with one field list serves all three members, so they work from the same
			// fields in the same order.
			var marshallingBuilder = new MarshallingMethodBuilder(MarshallableFieldsOf(typeDeclaration), _primitiveTypeBuilder);
			typeDeclaration.Members.Add(marshallingBuilder.BuildMarshalTo());
			typeDeclaration.Members.Add(marshallingBuilder.BuildUnmarshalFrom());

            typeDeclaration.Members.Add(marshallingBuilder.SizeOf());
			

			return null;
		}

		private static bool IsMarshallingSupportedFor(TypeDeclaration typeDeclaration)
		{
			return MarshallingSupport.IsSupported(typeDeclaration.Definition());
		}

		private static AstType IMarshallable()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("UnityEngine.Marshalling", "IMarshallable", isInterface: true);
		}

		private static IEnumerable<FieldDeclaration> MarshallableFieldsOf(TypeDeclaration typeDeclaration)
		{
			var mutableFields = typeDeclaration.MutableInstanceFields();
			// With fields a, b and c, all three are marshalled, or only a when the attribute is
			// present; on a type without mutable fields, Take(1) gives an empty list.
			return ShouldOnlyMarshallFirstFieldOf(typeDeclaration) ? mutableFields.Take(1) : mutableFields;
		}

		private static bool ShouldOnlyMarshallFirstFieldOf( TypeDeclaration typeDeclaration )
		{
			return MarshallingSupport.IsAnnotatedWithOnlyMarshallFirstFieldAttribute(typeDeclaration.Definition());
		}

	}
}
