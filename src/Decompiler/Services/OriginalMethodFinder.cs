/*
 * Maps a method to the method it ultimately stands for. Constructors, interface methods,
 * non-virtual or static methods and base-hiding methods map to themselves. An explicit override
 * maps to the method it names. Other virtual methods walk to the overridden base-class method,
 * then prefer an interface method that it implements.
 */
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
	internal class OriginalMethodFinder
	{
		public static MethodDefinition OriginalMethodFor(MethodReference method)
		{
			return OriginalMethodFor(method.CheckedResolve());
		}

		public static MethodDefinition OriginalMethodFor(MethodDefinition definition)
		{
			if (definition.IsConstructor)
				return definition;

			if (definition.DeclaringType.IsInterface)
				return definition;

			if (definition.HasOverrides)
				return definition.Overrides.Single().Resolve();

			if (!definition.IsVirtual || !definition.HasThis)
				return definition;

			if (TypeHierarchyExplorer.DoesMethodHidesBase(definition))
				return definition;

			var inherited = TypeHierarchyExplorer.GetOverridenInBaseClassHierarchy(definition.DeclaringType, definition);

			if (inherited != null)
				return PreferInterfaceMethodOver(inherited);

			return PreferInterfaceMethodOver(definition);
		}

		private static MethodDefinition PreferInterfaceMethodOver(MethodDefinition method)
		{
			return InterfaceMethodFor(method) ?? method;
		}

		private static MethodDefinition InterfaceMethodFor(MethodDefinition method)
		{
			// A hiding method returns itself, so PreferInterfaceMethodOver leaves it unchanged.
			if (TypeHierarchyExplorer.DoesMethodHidesBase(method))
				return method;

			return TypeHierarchyExplorer.GetBaseMethodsInInterfaceHierarchy(method.DeclaringType, method)
				.FirstOrDefault(interfaceMethod => IsImplementationOfInterfaceMethod(method, interfaceMethod));
		}

		private static bool IsImplementationOfInterfaceMethod(MethodDefinition method, MethodDefinition interfaceMethod)
		{
			var explicitImplementation = CecilUtils.FindInTypeExplicitImplementationFor(interfaceMethod, method.DeclaringType);
			// The interface method counts unless the declaring type explicitly implements it with
			// a different method.
			return explicitImplementation == null || explicitImplementation == method;
		}
	}
}
