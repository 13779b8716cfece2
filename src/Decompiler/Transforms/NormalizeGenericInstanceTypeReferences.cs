/*
 * Makes type nodes written with type arguments carry a Cecil GenericInstanceType built from their
 * arguments' annotations, and rewrites nullable T? into Nullable<T>, keeping any array specifiers.
 * Each visitor calls base first, so argument nodes are normalized before their parent reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class NormalizeGenericInstanceTypeReferences : DepthFirstAstTransform
	{
		private readonly TypeReference _nullableTypeDefinition;

		public NormalizeGenericInstanceTypeReferences(ITypeSystemProvider typeSystemProvider)
		{
			// The open Nullable<> reference is resolved once here and reused for every nullable
			// specifier.
			_nullableTypeDefinition = typeSystemProvider.TypeReferenceFor(typeof (Nullable<>));
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);

			if (!simpleType.IsGenericInstance())
			{
				return null;
			}

			var type = simpleType.MandatoryTypeReference();
			// A node already annotated with a generic instance is kept as is.
			if (type.IsGenericInstance)
			{
				return null;
			}
			

			ReplaceTypeReferenceOf(simpleType, InstantiateGenericType(type, simpleType.TypeArguments));
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			base.VisitMemberType(memberType, data);

			// Arguments are collected from the outermost target inward, so Outer<A>.Inner<B>
			// yields [A, B], with the outer type's arguments first.
			var genericArguments = GenericArgumentsFor(memberType).ToList();
			if (genericArguments.Count > 0)
			{
				ReplaceTypeReferenceOf(memberType, InstantiateGenericType(memberType.MandatoryTypeReference(), genericArguments));
			}
			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			base.VisitComposedType(composedType, data);
			
			if (!composedType.HasNullableSpecifier)
				return null;
			
			// This needs BaseType to carry a type reference. Each array specifier wraps the
			// nullable result in one array type of its rank, the last (innermost) first.
			var elementType = composedType.BaseType.MandatoryTypeReference();
			
			var nullableType = AstTypeFor(_nullableTypeDefinition.InstantiateGenericType(new TypeReference[] { elementType }));
			// For T?[][,], the reversed specifiers wrap Nullable<T> in a rank-2 array first, then
			// in a rank-1 array.
			composedType.ReplaceWith(composedType.ArraySpecifiers.Reverse().Aggregate(nullableType, (t, s) => t.MakeArrayType(s.Dimensions)));
			
			return null;
		}

		private static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		static IEnumerable<AstType> GenericArgumentsFor(MemberType type)
		{
			return GenericArgumentsFor(type.Target).Concat(type.TypeArguments);
		}

		static IEnumerable<AstType> GenericArgumentsFor(AstType targetType)
		{
			var simpleType = targetType as SimpleType;
			if (null != simpleType)
				return simpleType.TypeArguments;

			var memberType = targetType as MemberType;
			if (null != memberType)
				return GenericArgumentsFor(memberType);

			return new AstType[] {};
		}

		/// <summary>
		/// Old TypeReference annotations are removed first, so the new instance is the only type
		/// reference on the node.
		/// </summary>
		static void ReplaceTypeReferenceOf(IAnnotatable type, GenericInstanceType genericInstanceType)
		{
			type.RemoveAnnotations<TypeReference>();
			type.AddAnnotation(genericInstanceType);
		}

		static GenericInstanceType InstantiateGenericType(TypeReference typeRef, IEnumerable<AstType> typeArguments)
		{
			return typeRef.InstantiateGenericType(typeArguments.Select(GenericArgumentFrom));
		}

		/// <summary>
		/// An unannotated argument is accepted only as an array composed type. It is rebuilt from
		/// its base type with one single-dimension ArrayType per specifier, so int[][] gives two
		/// nested ArrayTypes. Any other unannotated argument throws InvalidNode.
		/// </summary>
		static TypeReference GenericArgumentFrom(AstType genericArg)
		{
			if (genericArg.OptionalTypeReference() == null)
			{
				var composedType = genericArg as ComposedType;
				if (null == composedType || composedType.ArraySpecifiers.Count == 0)
					throw Errors.InvalidNode(genericArg, 
					                              string.Format("Invalid generic argument '{0}'", genericArg));
				var elementType = GenericArgumentFrom(composedType.BaseType);
				return composedType.ArraySpecifiers.Aggregate(elementType, (t, _) => new ArrayType(t));
			}
			return genericArg.MandatoryTypeReference();
		}
	}
}
