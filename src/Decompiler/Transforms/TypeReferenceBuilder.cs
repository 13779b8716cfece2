using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Builds type references for types known only by name. They belong to no module, which is
	/// what makes them fake.
	/// </summary>
	static class TypeReferenceBuilder
	{
		public static TypeReference FakeTypeReferenceFor(string @namespace, string typeName)
		{
			return new TypeReference(@namespace, typeName, null, null);
		}

		/// <summary>
		/// The name is split at its last dot, so "a.b.C" gives namespace "a.b" and name "C"; a
		/// name without a dot has an empty namespace.
		/// </summary>
		public static TypeReference FakeTypeReferenceFor(string fullName)
		{
			var lastDot = fullName.LastIndexOf('.');
			return FakeTypeReferenceFor(lastDot < 0 ? "" : fullName.Substring(0, lastDot), fullName.Substring(lastDot + 1));
		}
	}
}
