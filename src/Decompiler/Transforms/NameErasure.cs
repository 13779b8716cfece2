/*
 * Builds names with generic arity written into them. A type or method with N generic parameters
 * gets $N appended, so a method Get<T, U> becomes Get$2. Generic instances use their element type,
 * and nested types are prefixed with their declaring type's erased name and an underscore,
 * recursing through every level. Types marked NotRenamed keep their simple name.
 */
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	static class NameErasure
	{
		public static string ErasedNameFor(TypeReference type)
		{
			if (AttributePredicates.IsNotRenamed(type))
				return type.SimpleName();
			var resolved = (type.IsGenericInstance ? ((GenericInstanceType) type).ElementType : type);
			return resolved.IsNested ? NestedTypeNameFor(resolved) : ErasedGenericNameFor(resolved);
		}

		public static string ErasedNameFor(MethodDefinition method)
		{
			// Simple property accessors take the property's name instead of the accessor method's
			// name.
			return ErasedGenericNameFor(
				method,
				method.IsSimplePropertyAccessor() ? method.PropertyName() : method.Name);
		}

		static string ErasedGenericNameFor(MethodDefinition method, string originalName)
		{
			return ErasedGenericNameForProvider(method, originalName);
		}

		static string ErasedGenericNameFor(TypeReference type)
		{
			return ErasedGenericNameForProvider(type, type.SimpleName());
		}

		static string ErasedGenericNameForProvider(IGenericParameterProvider provider, string currentName)
		{
			return provider.HasGenericParameters ? currentName + "$" + provider.GenericParameters.Count : currentName;
		}

		static string NestedTypeNameFor(TypeReference type)
		{
			return ErasedNameFor(type.DeclaringType) + "_" + ErasedGenericNameFor(type);
		}
	}
}
