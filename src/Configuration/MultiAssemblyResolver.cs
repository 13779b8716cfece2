/*
 * Cecil resolver that searches the directory of every input assembly and can pre-register
 * already-read modules, so references to them resolve to those loaded assemblies.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace cil2as.Configuration
{
	class MultiAssemblyResolver : DefaultAssemblyResolver
	{
		public MultiAssemblyResolver(IEnumerable<string> assemblyFiles)
		{
			foreach (var assemblyFile in assemblyFiles)
			{
				AddSearchDirectory(Path.GetDirectoryName(assemblyFile));
			}
		}

		public void RegisterModules(IEnumerable<ModuleDefinition> modules)
		{
			foreach (var module in modules) RegisterAssembly(module.Assembly);
		}
	}
}
