using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// The types chosen for conversion, and whether a given definition is among them.
	/// </summary>
	public interface IMemberDefinitionProvider
	{
		IEnumerable<TypeDefinition> Types { get; }
		FilteringResult IsProvided(IMemberDefinition memberDefinition);
	}
}
