// Stands in for the type members of Unity.CecilTools.Extensions, a helper library from the maker
// of the original program that is not served. Written from its callers in src/.
using System.Linq;
using Mono.Cecil;

namespace Unity.CecilTools.Extensions
{
	public static class TypeReferenceExtensions
	{
		/// <summary>
		/// Resolves the type, throwing a ResolutionException that names it when it cannot be
		/// resolved, as is a type known only by name, which belongs to no module. Like Resolve, an
		/// array, pointer or by-ref type resolves to its element type.
		/// </summary>
		public static TypeDefinition CheckedResolve(this TypeReference type)
		{
			var definition = type.Module != null ? type.Resolve() : null;
			if (definition == null)
				throw new ResolutionException(type);
			return definition;
		}

		public static bool IsEnum(this TypeReference type)
		{
			return HasDefinitionOfItsOwn(type) && type.CheckedResolve().IsEnum;
		}

		/// <summary>
		/// A value type that is neither primitive, enum, decimal (a number, like the primitives)
		/// nor void, such as DateTime or a user struct. A by-ref struct is not a struct.
		/// </summary>
		public static bool IsStruct(this TypeReference type)
		{
			if (!HasDefinitionOfItsOwn(type))
				return false;
			var definition = type.CheckedResolve();
			return definition.IsValueType && !definition.IsEnum && !definition.IsPrimitive && definition.FullName != "System.Void" && definition.FullName != "System.Decimal";
		}

		/// <summary>
		/// True when the type is the named type, derives from it or implements it; typeName is a
		/// full name such as "System.Delegate". Arrays, pointers, by-ref types and generic
		/// parameters give false.
		/// </summary>
		public static bool IsAssignableTo(this TypeReference type, string typeName)
		{
			if (!HasDefinitionOfItsOwn(type))
				return false;
			return CecilUtils.TypeAndBaseTypesOf(type.CheckedResolve())
				.Any(t => t.FullName == typeName || t.Interfaces.Any(i => i.FullName == typeName));
		}

		/// <summary>
		/// The namespace of the type, or for a nested type that of its outermost declaring type
		/// (Cecil gives nested types an empty namespace).
		/// </summary>
		public static string SafeNamespace(this TypeReference type)
		{
			while (type.DeclaringType != null)
				type = type.DeclaringType;
			return type.Namespace;
		}

		/// <summary>
		/// Arrays, pointers and by-ref types resolve to their element type and generic parameters
		/// to nothing, so questions about the type itself cannot be answered by resolving them;
		/// a type known only by name belongs to no module and cannot be resolved at all.
		/// </summary>
		static bool HasDefinitionOfItsOwn(TypeReference type)
		{
			return type.Module != null && !type.IsGenericParameter && (!(type is TypeSpecification) || type.IsGenericInstance);
		}
	}
}
