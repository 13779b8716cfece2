/*
 * Finds, in a given type, the virtual method that has the same name, return type and parameter
 * types as a given method. An explicit-interface prefix on the given method's name is dropped
 * first. Type comparison recurses through Cecil's type-specification kinds by overloads of
 * TypeMatch. A generic parameter on the candidate side matches any type, while every other leaf
 * type is compared by full name.
 */
using System.Linq;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
    internal static class MethodMatcher
    {
        public static MethodDefinition MethodMatching(MethodDefinition method, TypeDefinition type)
        {
            // The first match in declaration order wins; with no methods or no match the result is
            // null.
            return type.HasMethods 
                ? type.Methods.FirstOrDefault(candidate => IsMatch(candidate, method)) 
                : null;
        }

        private static bool IsMatch(MethodDefinition candidate, MethodDefinition method)
        {
            if (!candidate.IsVirtual) return false;
            // Only the given method's name is stripped, e.g. "System.IDisposable.Dispose" becomes
            // "Dispose", and it is compared against the candidate's name as written.
            if (candidate.Name != StripInterfaceSpecificationFromName(method.Name)) return false;
            if (!TypeMatch(candidate.ReturnType, method.ReturnType)) return false;
            if (candidate.Parameters.Count != method.Parameters.Count) return false;
            for (var i = 0; i < candidate.Parameters.Count; i++)
                if (!TypeMatch(candidate.Parameters[i].ParameterType, method.Parameters[i].ParameterType)) return false;
            return true;
        }

        private static string StripInterfaceSpecificationFromName(string name)
        {
            if (!name.Contains("."))
                return name;
            // Everything after the last dot is kept, so "A.B.Run" yields "Run"; a name with no dot
            // is returned unchanged.
            return name.Substring(name.LastIndexOf(".") + 1);
        }

        private static bool TypeMatch(IModifierType a, IModifierType b)
        {
            // Modifier types match only when both the modifier and the modified element type
            // match.
            if (!TypeMatch(a.ModifierType, b.ModifierType)) return false;
            return TypeMatch(a.ElementType, b.ElementType);
        }

        /// <summary>
        /// Callers have already checked that a and b have the same runtime class, so the casts
        /// below cannot fail.
        /// </summary>
        private static bool TypeMatch(TypeSpecification a, TypeSpecification b)
        {
            if (a is GenericInstanceType)
                return TypeMatch((GenericInstanceType) a, (GenericInstanceType) b);
            if (a is IModifierType)
                return TypeMatch((IModifierType) a, (IModifierType) b);
            // For the remaining kinds, such as arrays, pointers and by-reference types, only the
            // element types are compared.
            return TypeMatch(a.ElementType, b.ElementType);
        }

        private static bool TypeMatch(GenericInstanceType a, GenericInstanceType b)
        {
            if (!TypeMatch(a.ElementType, b.ElementType)) return false;
            if (a.GenericArguments.Count != b.GenericArguments.Count) return false;
            // With both counts at zero the loop would also do nothing, so this returns the same
            // result earlier.
            if (a.GenericArguments.Count == 0) return true;
            for (var i = 0; i < a.GenericArguments.Count; i++)
                if (!TypeMatch(a.GenericArguments[i], b.GenericArguments[i])) return false;
            return true;
        }

        /// <summary>
        /// Candidate types are passed as a and the given method's types as b, which makes the
        /// generic-parameter rule one-sided.
        /// </summary>
        private static bool TypeMatch(TypeReference a, TypeReference b)
        {
            // A candidate parameter of type T matches any type on the other side, but a generic
            // parameter on the given method's side is compared by full name.
            if (a is GenericParameter) return true;
            if (a is TypeSpecification || b is TypeSpecification)
            {
                // Both sides must be the same specification class, e.g. an array type never
                // matches a by-reference type with the same element type.
                if (a.GetType() != b.GetType())
                    return false;
                return TypeMatch((TypeSpecification) a, (TypeSpecification) b);
            }

            // Plain types match by full name, e.g. "System.String" against "System.String".
            return a.FullName == b.FullName;
        }
    }
}
