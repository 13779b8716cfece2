/*
 * Checks Mono.Cecil custom attributes by predicate or by exact full type name. HasCustomAttributes
 * is tested first, so providers with no attributes return false without scanning the collection.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
	internal static class CustomAttributeProviderExtensions
	{
		public static bool HasCustomAttribute (this ICustomAttributeProvider definition, string fullAttributeTypeName)
		{
			return definition.HasCustomAttribute (attr => attr.AttributeType.FullName == fullAttributeTypeName);
		}

		public static bool HasCustomAttribute(this ICustomAttributeProvider definition, Func<CustomAttribute, bool> attributePredicate)
		{
			return definition.HasCustomAttributes && definition.CustomAttributes.Any (attributePredicate);
		}

		/// <summary>
		/// Matches only the exact full name of CompilerGeneratedAttribute; attribute types derived
		/// from it are not recognised.
		/// </summary>
		public static bool IsCompilerGenerated (this ICustomAttributeProvider field)
		{
			return field.HasCustomAttribute ("System.Runtime.CompilerServices.CompilerGeneratedAttribute");
		}
	}
}
