/*
 * Converts every type the member definition provider lists, one type at a time, through the script
 * generator. It then writes a class index of the types that converted, if that is enabled, and
 * asks the white list generator to generate. A failure is logged and collected rather than
 * stopping the run. The list of failures decides what the index leaves out and gives the count
 * that Run returns, which Main uses as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using Mono.Cecil;

namespace cil2as
{
	class AssemblyConverter
	{
		private readonly PackageNameProvider _packageNameProvider;
		private readonly Logger _logger;
		private readonly OutputDir _outputDir;
		private readonly IMemberDefinitionProvider _memberDefinitionProvider;
		private readonly LibId _libId;
		private readonly GenerateClassIndex _generateClassIndex;
		private readonly EcmaScriptGenerator _ecmaScriptGenerator;
		private readonly WhiteListGenerator _whiteListGenerator;

		public AssemblyConverter(
			IMemberDefinitionProvider memberDefinitionProvider,
			EcmaScriptGenerator ecmaScriptGenerator,
			PackageNameProvider packageNameProvider,
			Logger logger, OutputDir outputDir,
			LibId libId,
			GenerateClassIndex generateClassIndex,
			WhiteListGenerator whiteListGenerator
		)
		{
			_packageNameProvider = packageNameProvider;
			_logger = logger;
			_outputDir = outputDir;
			_memberDefinitionProvider = memberDefinitionProvider;
			_libId = libId;
			_generateClassIndex = generateClassIndex;
			_ecmaScriptGenerator = ecmaScriptGenerator;
			_whiteListGenerator = whiteListGenerator;
		}

		/// <summary>
		/// Returns the number of types that failed, so zero means every type converted. The index
		/// is built only after conversion because it must leave the failed types out.
		/// </summary>
		public int Run()
		{
			var failedTypes = ConvertTypesToActionScript();

			GenerateClassIndexExcluding(failedTypes);
			GenerateWhiteList();

			return failedTypes.Count;
		}

		private void GenerateWhiteList()
		{
			_whiteListGenerator.Generate();
		}

		private List<TypeDefinition> ConvertTypesToActionScript()
		{
			var failedTypes = new List<TypeDefinition>();
			var conversionSet = new HashSet<string>();
			foreach (var type in _memberDefinitionProvider.Types)
			{
				try
				{
					var typeName = type.FullName;
					// A second type with a full name already converted is reported as a failure. A
					// name joins the set only after its generation succeeds, so a type that failed
					// does not block a later type of the same name.
					if (conversionSet.Contains(typeName))
						throw new ApplicationException(string.Format("Type '{0}' is defined in multiple scripts. Please rename one of them.", typeName));
					_ecmaScriptGenerator.GenerateActionScriptCodeFor(type);
					conversionSet.Add(typeName);
					AddTypeToWhiteList(type);
					// Only types that get this far are white-listed, and they skip the failure
					// bookkeeping below.
					continue;
				}
				catch (Decompiler.Core.InvalidNodeException exception)
				{
					_logger.Error(exception.SourceNode, "Failed to convert type '{0}': {1}.", type, exception.Message);
				}
				catch (Decompiler.Core.ConversionException exception)
				{
					_logger.Error(exception.SourceNode, "Failed to convert type '{0}': {1}\n{2}", type, exception.Message, exception);
				}
				catch (ApplicationException exception)
				{
					// This catch comes before the general one, so the duplicate-name message,
					// which already names the type, is logged alone.
					_logger.Error(exception.Message);
				}
				catch (Exception exception)
				{
					_logger.Error("Failed to convert type '{0}': {1}\n{2}", type, exception.Message, exception);
				}

				// Reached only after one of the catches above.
				failedTypes.Add(type);
			}

			return failedTypes;
		}

		private void AddTypeToWhiteList(TypeDefinition type)
		{
			_whiteListGenerator.Add(type);
		}

		private void GenerateClassIndexExcluding(IEnumerable<TypeDefinition> failedTypes)
		{
			// When the index is disabled no file is written, but Run still returns the failure
			// count.
			if (!_generateClassIndex.Value)
				return;

			// For example, a library id of Foo gives class FooClassIndex, written to
			// FooClassIndex.as at the output root.
			var className = _libId.Value + "ClassIndex";
			var generator = new ClassIndexGenerator(className);
			foreach (var type in AllTypesExcept(failedTypes))
			{
				generator.Add(ActionScriptNameFor(type));
			}

			FileWriter.WriteFile(_outputDir.Combine(className + ".as"), generator.ToString());
		}

		IEnumerable<TypeDefinition> AllTypesExcept(IEnumerable<TypeDefinition> failedTypes)
		{
			// Enumerable.Except also drops any repeats in the provider's list.
			return _memberDefinitionProvider.Types.Except(failedTypes);
		}

		private string ActionScriptNameFor(TypeReference type)
		{
			string packageName = _packageNameProvider.PackageFor(type);
			var actionScriptTypeName = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);

			// For example, package a.b and class C give a.b.C, while an empty or null package
			// gives just C.
			return string.IsNullOrEmpty(packageName) ? actionScriptTypeName : packageName + "." + actionScriptTypeName;
		}
	}
}
