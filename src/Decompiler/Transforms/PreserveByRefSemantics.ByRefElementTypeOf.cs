using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Decompiler.Transforms
{
	internal partial class PreserveByRefSemantics
	{
		/// <summary>
		/// The type a by-ref parameter refers to, e.g. int for ref int.
		/// </summary>
		private static TypeReference ByRefElementTypeOf(TypeReference byRefType)
		{
			return ElementType.For(byRefType);
		}
	}
}
