/*
 * Builds the service container for one conversion run from ConversionOptions. It reads the input
 * modules with a resolver that knows their directories and derives the member filter. It then
 * chooses JavaScript or ActionScript variants of the type declaration writer, default value
 * provider and transformation pipeline, and seeds the container with typed setting objects. The
 * pipeline provider is created after the container and added last because its constructor receives
 * the container itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using cil2as.Decompiler;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Configuration
{
	static class ServiceProviderConfiguration
	{
		public static ServiceProvider From(ConversionOptions options)
		{
			var modules = ReadModules(options.Assemblies, options.BaseClassLibarariesDirectory);
			var filter = GetEffectiveFilter(options.FilterAttributeName, options.AutoFiltering, options.BlacklistFile, modules);
			// A list of specific types wraps the filter chosen so far in a WhitelistFilter, so
			// both must accept a type.
			if(options.SpecificTypes != null)
				filter = new WhitelistFilter(filter, options.SpecificTypes);
			// Without an explicit LibId, the simple assembly name of the first module is used;
			// First throws when no assemblies were given.
			var libid = options.LibId ?? modules.First().SimpleAssemblyName();
			// Cherry-picked members switch to a provider that also receives that member list;
			// otherwise a plain filtered provider over all modules is used.
			FilteredDefinitionProvider definitionProvider = options.CherryPickedMembers.Count > 0
			                                                	? new CherryPickedMemberDefinitionProvider(modules, filter,
			                                                	                                           options.CherryPickedMembers)
			                                                	: new FilteredDefinitionProvider(filter, modules);
			ITypeDeclarationWriter typeDeclarationWriter = options.Javascript
			                                               	? (ITypeDeclarationWriter) new JavaScriptTypeDeclarationWriter()
			                                               	: new ActionScriptTypeDeclarationWriter();
			IDefaultValueProvider defaultValueProvider=options.Javascript
			                                           	? (IDefaultValueProvider)new JavaScriptDefaultValueProvider()
			                                           	: new ActionScriptDefaultValueProvider();
			ServiceProvider serviceProvider = new ServiceProvider(
				new OutputDir(options.OutputDir),
				new LibId(libid),
				definitionProvider,
				new GenerateClassIndex(options.GenerateClassIndex),
				new GlobalPackage(options.WithGlobalPackage ? "global" : string.Empty),
				new DisabledTransforms(options.DisabledTransforms),
				WhiteListGeneratorFor(options.OutputWhitelistFile),
				typeDeclarationWriter,
				defaultValueProvider);
			ITransformationPipelineProvider transformationPipelineProvider = options.Javascript
			                                                                 	? (ITransformationPipelineProvider)
			                                                                 	  new JavaScriptTransformationPipelineProvider(
			                                                                 	  	serviceProvider)
			                                                                 	: new ActionScriptTransformationPipelineProvider(
			                                                                 	  	serviceProvider);
			// Added after construction because the pipeline provider needs the already-built
			// serviceProvider passed to its constructor.
			serviceProvider.AddService(transformationPipelineProvider);
			return serviceProvider;
		}

		private static WhiteListGenerator WhiteListGeneratorFor(string outputFileName)
		{
			// With no output file name, a generator that discards everything is returned, so
			// callers can always call Add and Generate without checking.
			if(string.IsNullOrEmpty(outputFileName)) return new DummyWhiteListGenerator();
			return new GendarmeWhiteListGenerator(outputFileName);
		}

		private static ModuleDefinition[] ReadModules(IEnumerable<string> assemblyFiles, string baseClassLibarariesDirectory)
		{
			var assemblyResolver = new MultiAssemblyResolver(assemblyFiles);
			// The base class library directory is an extra search path beyond the input
			// assemblies' own directories.
			if (baseClassLibarariesDirectory != null)
				assemblyResolver.AddSearchDirectory(baseClassLibarariesDirectory);
			
			var modules = (from assemblyFile in assemblyFiles
			               select ModuleDefinition.ReadModule(assemblyFile,
			                                                  new ReaderParameters
			                                                  	{
			                                                  		AssemblyResolver = assemblyResolver,
			                                                  		ReadingMode = ReadingMode.Immediate,
			                                                  	}))
				.ToArray();
			// Registering after reading lets references between input assemblies resolve to these
			// same module instances instead of loading them again from disk.
			assemblyResolver.RegisterModules(modules);
			return modules;
		}

		private static IMemberDefinitionFilter GetEffectiveFilter(string attributeName, bool auto, string blacklistFile, IEnumerable<ModuleDefinition> modules)
		{
			var attributeFilter = attributeName == null ? null : new AttributeFilter(GetAttributeTypeFrom(modules, attributeName));
			// Without auto filtering, the attribute filter is used alone, falling back to
			// AnyMemberDefinitionFilter.Default when no attribute name is given. With auto
			// filtering, AutoMemberDefinitionFilter combines the attribute filter (or
			// NoMemberDefinitionFilter.Default) with the blacklist filter (or
			// AnyMemberDefinitionFilter.Default).
			if(auto == false) return attributeFilter ?? AnyMemberDefinitionFilter.Default;
			var blackList = blacklistFile == null ? null : BlacklistMemberDefinitionFilter.FromFile(blacklistFile);
			return new AutoMemberDefinitionFilter(attributeFilter ?? NoMemberDefinitionFilter.Default, blackList ?? AnyMemberDefinitionFilter.Default);
		}

		static TypeDefinition GetAttributeTypeFrom(IEnumerable<ModuleDefinition> modules, string attributeName)
		{
			// SingleOrDefault throws InvalidOperationException if more than one module defines the
			// attribute type; finding none raises the ArgumentException below, which lists the
			// searched assembly names.
			var result = (from module in modules select module.GetType(attributeName)).Where(attributeType => attributeType != null).SingleOrDefault();
			if (result != null) return result;
			throw new ArgumentException(string.Format("Attribute '{0}' not found in '{1}'!", attributeName, modules.CommaSeparatedListOf(m => m.SimpleAssemblyName())));
		}
	}
}
