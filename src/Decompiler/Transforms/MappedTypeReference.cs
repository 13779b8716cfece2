/*
 * A TypeReference that takes a new namespace and name but keeps the original's module, scope and
 * value-type flag. Resolve still yields the original's definition.
 */
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public class MappedTypeReference : TypeReference
	{
		private readonly TypeReference _originalType;

		public MappedTypeReference(string @namespace, string name, TypeReference originalType) : base(@namespace, name, originalType.Module, originalType.Scope, originalType.IsValueType)
		{
			this._originalType = originalType;
		}

		public override TypeDefinition Resolve()
		{
			return _originalType.Resolve();
		}
	}
}
