/*
 * Rewrites type references in a syntax tree into their mapped target-language forms, walking the
 * tree depth first. Type declaration names pass through TypeMapper.MapBuiltinTypeName, and
 * primitive keywords become ActionScriptTypeNameFor names. Simple types go through ReplaceType,
 * which prefers a built-in mapping, leaves NotRenamed types as written and otherwise substitutes a
 * renamed SimpleType. Attributes and constraints return null, so their subtrees are never visited,
 * and a member type throws.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class ApplyTypeMappings : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
		{
			typeDeclaration.Name = TypeMapper.MapBuiltinTypeName(typeDeclaration.Name);
			return base.VisitTypeDeclaration (typeDeclaration, data);
		}
		
		public override object VisitAttribute (Attribute attribute, object data)
		{
			return null; // do not visit attribute type declarations
		}

		/// <summary>
		/// Constraint clauses are not written out, and their type parameter may take no built-in type.
		/// </summary>
		public override object VisitConstraint (Constraint constraint, object data)
		{
			return null;
		}

		public override object VisitMemberType (MemberType memberType, object data)
		{
			throw Errors.Unexpected(memberType, null);
		}

		public override object VisitSimpleType (SimpleType simpleType, object data)
		{
			// Children are visited first, while this node is still attached to the tree.
			base.VisitSimpleType (simpleType, data);

			TypeReference type = simpleType.OptionalTypeReference();
			// Without a TypeReference annotation there is nothing to map from, so the node keeps
			// its name.
			if (type == null) return null;

			ReplaceType(simpleType, type);

			return null;
		}

		public override object VisitPrimitiveType (PrimitiveType primitiveType, object data)
		{
			TypeReference type = primitiveType.OptionalTypeReference();
			if (type == null) return null;

			primitiveType.Keyword = TypeMapper.ActionScriptTypeNameFor(type);

			return null;
		}
		
		static void ReplaceType(AstType type, TypeReference typeRef)
		{
			var builtInType = TypeMapper.MapType (typeRef);
			// A non-null result is a built-in counterpart; it is annotated with the original
			// TypeReference so later passes can still resolve the type.
			if (builtInType != null) {
				type.ReplaceWith (builtInType.WithAnnotation (typeRef));
				return;
			}

			// Types marked NotRenamed, directly, on their declaring type or on their generic
			// element type, keep their source spelling.
			if (AttributePredicates.IsNotRenamed(typeRef))
				return;

			type.ReplaceWith(new SimpleType(TypeMapper.ActionScriptTypeNameFor(typeRef)).WithAnnotations(type));
		}
	}
}
