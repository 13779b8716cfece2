/*
 * Answers naming questions about Cecil members and types by matching custom attributes on their
 * simple type name only, ignoring the namespace. NewNameOf returns a RenameTo attribute's first
 * constructor argument. IsNotRenamed checks for NotRenamed on a member or its declaring type, or
 * on a type reference's resolved definition.
 */
using Mono.Cecil;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	static class AttributePredicates
	{
		public static string NewNameOf (IMemberDefinition method)
		{
			// Returns null when there is no RenameTo attribute; with several, the first wins, and
			// the cast throws if its first argument is not a string.
			if (!HasRenameToAttribute(method))
				return null;
			
			var attribute = method.CustomAttributes.First(IsRenameToAttribute);
			return (string) attribute.ConstructorArguments.First().Value;
		}
		
		static bool HasRenameToAttribute (ICustomAttributeProvider definition)
		{
			return definition.HasCustomAttribute(IsRenameToAttribute);
		}
		
		public static bool IsNotRenamed (this IMemberDefinition method)
		{
			return HasNotRenamedAttribute(method) ||
				(method.DeclaringType != null && HasNotRenamedAttribute(method.DeclaringType));
		}
		
		public static bool HasNotRenamedAttribute (this ICustomAttributeProvider definition)
		{
			return definition.HasCustomAttribute(IsNotRenamedAttribute);
		}
		
		static bool IsRenameToAttribute (CustomAttribute a)
		{
			return a.AttributeType.Name == "RenameToAttribute";
		}
		
		static bool IsNotRenamedAttribute (CustomAttribute a)
		{
			return a.AttributeType.Name == "NotRenamedAttribute";
		}
		
		public static bool IsNotRenamed(TypeReference typeRef)
		{
			// Fake types and generic parameters have no definition to carry attributes, so they
			// count as renamed; generic instances defer to their element type, e.g. List<int>
			// checks List<T>.
			if (typeRef.IsFake() || typeRef.IsGenericParameter)
				return false;
			
			var instance = typeRef as GenericInstanceType;
			if (instance != null)
				return IsNotRenamed(instance.ElementType);
			
			return HasNotRenamedAttribute(typeRef.CheckedResolve());
		}
	}
}
