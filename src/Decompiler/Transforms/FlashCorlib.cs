/*
 * Recognises flash corlib types and attributes through Cecil metadata. A match usually requires
 * both the type name and a scope named "FlashPlatform.dll" or "FlashPlatform". Cecil gives a type
 * defined in the module being read that module's file name, with ".dll". A type referenced from
 * another assembly gets the bare assembly name. NotConvertedAttribute is the exception: it is
 * matched by name alone, from any assembly.
 */
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Knows about some of the attribute in flash specific corlib such as ASOperators, EraseTypeAttribute, etc.
	/// </summary>
	static class FlashCorlib
	{
		public static bool HasEraseTypeAttribute(this ICustomAttributeProvider definition)
		{
			return definition.HasCustomAttribute(IsEraseTypeAttribute);
		}

	    public static bool HasNotConvertedAttribute(this ICustomAttributeProvider definition)
		{
            return definition.HasCustomAttribute(IsNotConvertedAttribute);
		}

        public static bool IsASObject(TypeReference typeRef)
        {
		    // Both the name and the flash platform scope must match, so a user type called
		    // ASObject is not treated as one.
		    return typeRef.Name == ASObject && IsFlashPlatformType(typeRef);
        }

        private static bool IsNotConvertedAttribute(CustomAttribute a)
        {
            // Unlike the other checks, this one ignores the scope. An attribute with this name
            // from any assembly counts.
            return a.AttributeType.Name == NotConvertedAttribute;
        }

        private static bool IsEraseTypeAttribute(CustomAttribute a)
		{
			return IsFlashCorlibAttribute(a, EraseTypeAttribute);
		}

		static bool IsFlashCorlibAttribute(CustomAttribute a, string attributeName)
		{
			return a.AttributeType.Name == attributeName && IsFlashPlatformType(a.AttributeType);
		}

		static bool IsFlashPlatformType(TypeReference typeRef)
		{
			var scopeName = typeRef.Scope.Name;
			return scopeName == FlashPlatformDllName || scopeName == FlashPlatformName;
		}
				
		public static bool IsASOperatorsMethod(MethodReference method)
		{
			var declaringType = method.DeclaringType;
			// The declaring type must sit in the global namespace, so a namespaced type named
			// ASOperators in the flash platform does not match.
			return
				declaringType.Name == ASOperators &&
				declaringType.SafeNamespace() == string.Empty &&
				IsFlashPlatformType(declaringType);
		}
		private const string EraseTypeAttribute = "EraseTypeAttribute";
		private const string NotConvertedAttribute = "NotConvertedAttribute"; 
		private const string ASObject = "ASObject";
		private const string FlashPlatformDllName = "FlashPlatform.dll";
		private const string FlashPlatformName = "FlashPlatform";
        public const string ASOperators = "ASOperators";
	}
}
