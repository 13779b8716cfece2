/*
 * Exposes the Cecil type system and maps runtime types to Cecil references.
 */
using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public interface ITypeSystemProvider
	{
		TypeSystem TypeSystem { get; }
		TypeReference TypeReferenceFor(Type runtimeType);
	}
}
