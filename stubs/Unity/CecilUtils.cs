// Stands in for Unity.CecilTools.CecilUtils, a helper library from the maker of the original
// program that is not served. Written from its callers in src/.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace Unity.CecilTools
{
	public static class CecilUtils
	{
		/// <summary>
		/// The base types of a type, nearest first, up to and including the root (System.Object
		/// for a class). Each base type is resolved, so an unresolvable one throws.
		/// </summary>
		public static IEnumerable<TypeDefinition> BaseTypesOf(this TypeDefinition type)
		{
			for (var baseType = type.BaseType; baseType != null; baseType = type.BaseType)
			{
				type = baseType.CheckedResolve();
				yield return type;
			}
		}

		public static IEnumerable<TypeDefinition> TypeAndBaseTypesOf(TypeDefinition type)
		{
			return new[] { type }.Concat(type.BaseTypesOf());
		}

		/// <summary>
		/// Every interface the type or one of its base types implements, including the interfaces
		/// those interfaces extend, each once.
		/// </summary>
		public static IEnumerable<TypeDefinition> AllInterfacesImplementedBy(this TypeDefinition type)
		{
			return TypeAndBaseTypesOf(type)
				.SelectMany(t => t.Interfaces)
				.Select(i => i.CheckedResolve())
				.SelectMany(i => new[] { i }.Concat(i.AllInterfacesImplementedBy()))
				.Distinct();
		}

		/// <summary>
		/// The method of the type (not of its base types) that explicitly implements the given
		/// interface method, that is whose overrides name it; null when there is none.
		/// </summary>
		public static MethodDefinition FindInTypeExplicitImplementationFor(MethodDefinition interfaceMethod, TypeDefinition type)
		{
			return type.Methods.FirstOrDefault(m => m.HasOverrides && m.Overrides.Any(o => o.CheckedResolve().SameAs(interfaceMethod)));
		}
	}
}
