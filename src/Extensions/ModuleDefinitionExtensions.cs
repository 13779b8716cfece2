/*
 * Looks up Cecil definitions in a module from reflection types and delegates. GetType maps a
 * System.Type to its Cecil name with CecilTypeName. MethodDefinitionFor then asks that type for a
 * method by name only and passes no parameter types. SimpleAssemblyName returns the bare assembly
 * name.
 */
using System;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Extensions
{
	internal static class ModuleDefinitionExtensions
	{
		public static TypeDefinition GetType<T> (this ModuleDefinition module)
		{
			return module.GetType (typeof(T));
		}

		public static TypeDefinition GetType (this ModuleDefinition module, Type type)
		{
			return module.GetType (type.CecilTypeName());
		}

		public static MethodDefinition GetMethod<T1,T2,TResult> (this ModuleDefinition module, Func<T1,T2,TResult> methodRef)
		{
			return module.MethodDefinitionFor (methodRef.Method);
		}

		public static MethodDefinition MethodDefinitionFor(this ModuleDefinition module, System.Reflection.MethodInfo method)
		{
			return module.GetType(method.DeclaringType).GetMethod(method.Name);
		}

		public static string SimpleAssemblyName(this ModuleDefinition module)
		{
			return module.Assembly.Name.Name;
		}
	}
}
