/*
 * Relates methods to the base-class and interface methods they match, using MethodMatcher over
 * each base type and each implemented interface. GetOverridenInBaseClassHierarchy climbs the base
 * classes recursively and stops at a method marked new-slot that hides a matching base method.
 * IsOverride and the interface lookup build on the same matching.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Decompiler.Services
{
    internal static class TypeHierarchyExplorer
    {
        public static bool IsOverride(MethodDefinition method)
        {
            if (!method.IsVirtual)
                return false;

            return GetOverridenInBaseClassHierarchy(method.DeclaringType, method) != null;
        }

        public static MethodDefinition GetOverridenInBaseClassHierarchy(TypeDefinition type, MethodDefinition method)
        {
            if (DoesMethodHidesBase(method))
                return null;

            // Takes the matching method in the first base type, in the order BaseTypesOf yields
            // them, that has one.
            MethodDefinition found = type.BaseTypesOf().Select(b => MethodMatcher.MethodMatching(method, b)).FirstOrDefault(m => m != null);
            if (found == null)
                return null;

            if (DoesMethodHidesBase(found))
                return found;

            // Climbs until no higher match exists and returns the topmost; with C.M overriding B.M
            // overriding A.M, this returns A.M, but if B.M hides A.M the walk stops at B.M.
            return GetOverridenInBaseClassHierarchy(found.DeclaringType, found) ?? found;
        }

        public static IEnumerable<MethodDefinition> GetBaseMethodsInInterfaceHierarchy(TypeDefinition type, MethodDefinition method)
        {
            // A method that is neither virtual nor declared in an interface gets an empty list;
            // otherwise the result is every non-null interface match, computed lazily.
            if (DoesMethodHaveNewModifier(method))
                return new List<MethodDefinition>();

            return type.AllInterfacesImplementedBy().Select(interfaceDefinition => MethodMatcher.MethodMatching(method, interfaceDefinition)).Where(baseMethod => baseMethod != null);
        }

        public static bool DoesMethodHidesBase(MethodDefinition definition)
        {
            if (definition.IsConstructor)
                return false;
            if (definition.DeclaringType.IsInterface)
                return false;
            if (definition.HasOverrides)
                return false;
            if (!definition.IsVirtual || !definition.HasThis)
                return false;

            // Constructors, interface members, methods with explicit overrides, and non-virtual or
            // static methods never count as hiding; otherwise a method hides only when it is
            // new-slot and a base class has a match.
            return HasOverridenInBaseClassHierarchy(definition.DeclaringType, definition) && definition.IsNewSlot;
        }
	
        private static bool HasOverridenInBaseClassHierarchy(TypeDefinition type, MethodDefinition method)
        {
            var found = type.BaseTypesOf().Select(b => MethodMatcher.MethodMatching(method, b)).FirstOrDefault(m => m != null);
            return found != null;
        }
	
        private static bool DoesMethodHaveNewModifier(MethodDefinition method)
        {
            return (!method.IsVirtual) && (!method.DeclaringType.IsInterface);
        }
    }
}
