// Stands in for the method members of Unity.CecilTools.Extensions, a helper library from the
// maker of the original program that is not served. Written from its callers in src/.
using Mono.Cecil;

namespace Unity.CecilTools.Extensions
{
	public static class MethodReferenceExtensions
	{
		/// <summary>
		/// Resolves the method, throwing a ResolutionException that names it when it cannot be
		/// resolved.
		/// </summary>
		public static MethodDefinition CheckedResolve(this MethodReference method)
		{
			var definition = method.Resolve();
			if (definition == null)
				throw new ResolutionException(method);
			return definition;
		}

		/// <summary>
		/// The same method, even when read twice from the same module.
		/// </summary>
		public static bool SameAs(this MethodDefinition method, MethodDefinition other)
		{
			return method == other
				|| (method.FullName == other.FullName && method.Module.FullyQualifiedName == other.Module.FullyQualifiedName);
		}

		/// <summary>
		/// A user-defined implicit or explicit conversion operator.
		/// </summary>
		public static bool IsConversionOperator(this MethodDefinition method)
		{
			return method.IsSpecialName && (method.Name == "op_Implicit" || method.Name == "op_Explicit");
		}
	}
}
