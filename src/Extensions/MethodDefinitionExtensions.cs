using Mono.Cecil;

namespace cil2as.Extensions
{
	internal static class MethodDefinitionExtensions
	{
		public static bool IsDefaultConstructor(this MethodDefinition method)
		{
			return method.IsConstructor && !method.IsStatic && !method.HasParameters;
		}

		/// <summary>
		/// A getter with no parameters or a setter with only its value, so indexer accessors are
		/// not simple.
		/// </summary>
		public static bool IsSimplePropertyAccessor(this MethodDefinition method)
		{
			return (method.IsGetter && method.Parameters.Count == 0)
				|| (method.IsSetter && method.Parameters.Count == 1);
		}

		/// <summary>
		/// The accessor's name without its get_ or set_ prefix: get_Foo gives Foo.
		/// </summary>
		public static string PropertyName(this MethodDefinition accessor)
		{
			return accessor.Name.Substring("get_".Length);
		}

		public static bool IsStaticAccessorToGenericType(this MethodDefinition method)
		{
			return method.IsStatic
				&& (method.IsGetter || method.IsSetter)
				&& method.DeclaringType.HasGenericParameters;
		}
	}
}
