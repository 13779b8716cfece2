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
		/// The accessor's name without its get_ or set_ prefix: get_Foo gives Foo, and an explicit
		/// implementation such as IFoo.get_Bar gives IFoo.Bar.
		/// </summary>
		public static string PropertyName(this MethodDefinition accessor)
		{
			var name = accessor.Name;
			var start = name.LastIndexOf('.') + 1;
			return name.Substring(0, start) + name.Substring(start + "get_".Length);
		}

		public static bool IsStaticAccessorToGenericType(this MethodDefinition method)
		{
			return method.IsStatic
				&& (method.IsGetter || method.IsSetter)
				&& method.DeclaringType.HasGenericParameters;
		}
	}
}
