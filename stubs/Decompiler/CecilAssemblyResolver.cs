// Part of the stand-in for the old ICSharpCode.Decompiler API (DecompilerContext, Ast, ILAst), which
// ICSharpCode.Decompiler 10.1 no longer has: lets 10.1 find referenced assemblies through the
// resolver of the Cecil module being decompiled.
using System.IO;
using System.Threading.Tasks;
using ICSharpCode.Decompiler.Metadata;
using Mono.Cecil;
using AssemblyNameReference = Mono.Cecil.AssemblyNameReference;
using IAssemblyResolver = ICSharpCode.Decompiler.Metadata.IAssemblyResolver;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Asks the Cecil module's own resolver, so the input folders and the base class library folder
	/// are searched as the rest of the program searches them. An assembly it cannot find is
	/// reported to the decompiler as missing.
	/// </summary>
	internal class CecilAssemblyResolver : IAssemblyResolver
	{
		private readonly ModuleDefinition _module;

		public CecilAssemblyResolver(ModuleDefinition module)
		{
			_module = module;
		}

		public MetadataFile Resolve(IAssemblyReference reference)
		{
			var assembly = AssemblyFor(reference.FullName);
			return assembly != null ? new PEFile(assembly.MainModule.FullyQualifiedName) : null;
		}

		public MetadataFile ResolveModule(MetadataFile mainModule, string moduleName)
		{
			var file = Path.Combine(Path.GetDirectoryName(mainModule.FileName), moduleName);
			return File.Exists(file) ? new PEFile(file) : null;
		}

		public Task<MetadataFile> ResolveAsync(IAssemblyReference reference)
		{
			return Task.FromResult(Resolve(reference));
		}

		public Task<MetadataFile> ResolveModuleAsync(MetadataFile mainModule, string moduleName)
		{
			return Task.FromResult(ResolveModule(mainModule, moduleName));
		}

		private AssemblyDefinition AssemblyFor(string fullName)
		{
			try
			{
				return _module.AssemblyResolver.Resolve(AssemblyNameReference.Parse(fullName));
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}
	}
}
