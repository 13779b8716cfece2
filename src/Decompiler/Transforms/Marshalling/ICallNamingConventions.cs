/*
 * Joins the declaring type's name with a suffix picked by whether the method is a getter, setter,
 * constructor or other method.
 */
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal static class ICallNamingConventions
	{
		public static string ICallNameFor(MethodDefinition method)
		{
			string typeName = method.DeclaringType.Name;
			if (method.IsGetter)
			{
				return string.Concat(typeName, "_Get_Custom_Prop", method.PropertyName().ToPascalCase());
			}
			if (method.IsSetter)
			{
				return string.Concat(typeName, "_Set_Custom_Prop", method.PropertyName().ToPascalCase());
			}

			// Constructors reuse the type name: type Foo gives Foo_CUSTOM_Foo.
			if (method.IsConstructor)
				return string.Concat(typeName, "_CUSTOM_", typeName);

			return string.Concat(typeName, "_CUSTOM_", method.Name);
		}
	}
}
