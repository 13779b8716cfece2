// Stands in for Unity.CecilTools.ElementType, a helper library from the maker of the original
// program that is not served. Written from its callers in src/.
using System;
using Mono.Cecil;

namespace Unity.CecilTools
{
	public static class ElementType
	{
		/// <summary>
		/// The type one level down: int for int[], int[] for int[][], T for ref T or T*; a generic
		/// instance gives its open generic type.
		/// </summary>
		public static TypeReference For(TypeReference type)
		{
			var specification = type as TypeSpecification;
			if (specification == null)
				throw new ArgumentException(string.Format("{0} has no element type.", type), "type");
			return specification.ElementType;
		}
	}
}
