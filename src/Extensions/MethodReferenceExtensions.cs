/*
 * Reads Cecil method signatures. Signature renders the name and the parameter type names, so a
 * method Add taking two Int32 parameters gives "Add(System.Int32, System.Int32)".
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
	internal static class MethodReferenceExtensions
	{
		public static IEnumerable<TypeReference> ParameterTypes(this MethodReference method)
		{
			return method.Parameters.Select (p => p.ParameterType);
		}

		public static bool HasNonVoidReturnType(this MethodReference method)
		{
			return method.ReturnType.MetadataType != MetadataType.Void;
		}

		public static string Signature(this MethodReference method)
		{
			return method.Name + "(" + method.ParameterTypes().CommaSeparatedListOf(a => a.ToString()) + ")";
		}
	}
}
