/*
 * Supplies the types to convert and decides whether any member is provided. Types come either from
 * the convertible top-level types of the given modules, each kept only if IsProvided accepts it,
 * or from an explicit list. Definitions outside the given modules count as provided. Any other
 * definition must pass the filter, and so must each of its enclosing types. The type system and
 * imported references come from the module of the first type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;
namespace cil2as.Configuration
{
	public class FilteredDefinitionProvider : IMemberDefinitionProvider, ITypeSystemProvider
	{
		private readonly TypeDefinition[] _types;
		private readonly IMemberDefinitionFilter _filter;
		private readonly ModuleDefinition[] _modules;

		public FilteredDefinitionProvider(IMemberDefinitionFilter filter, ModuleDefinition[] modules)
		{
			_filter = filter;
			_modules = modules;
			// _filter and _modules must be assigned first, because FilterTypes calls IsProvided,
			// which reads both.
			_types = FilterTypes(modules);
		}

		protected FilteredDefinitionProvider(IMemberDefinitionFilter filter, ModuleDefinition[] modules, IEnumerable<TypeDefinition> types)
		{
			_filter = filter;
			_modules = modules;
			_types = types.ToArray();
			// Module reads _types[0], so this path requires at least one type.
			if (_types.Length == 0)
				throw new ArgumentException("at least one type must be specified");
		}

		public TypeSystem TypeSystem { get { return Module.TypeSystem; } }

		private ModuleDefinition Module
		{
			get { return _types[0].Module; }
		}

		/// <summary>
		/// A type of the running corlib is taken from the corlib the module references.
		/// </summary>
		public TypeReference TypeReferenceFor(Type runtimeType)
		{
			var reference = Module.Import(runtimeType);
			if (runtimeType.Assembly == typeof(object).Assembly)
				reference.Scope = TypeSystem.Corlib;
			return reference;
		}

		public IEnumerable<TypeDefinition> Types
		{
			get { return _types; }
		}

		public virtual FilteringResult IsProvided(IMemberDefinition memberDefinition)
		{
			if (IsExternalDefinition(memberDefinition))
				return FilteringResult.Accepted;
			var result = _filter.Filter(memberDefinition);
			// A member counts only if its enclosing types also pass, and the result is theirs. For
			// example, an accepted method in a refused type is refused with the type's reason.
			if (result.HasBeenAccepted && memberDefinition.DeclaringType != null)
				return IsProvided(memberDefinition.DeclaringType);
			return result;
		}

		private bool IsExternalDefinition(IMemberDefinition memberDefinition)
		{
			var type = memberDefinition as TypeDefinition;
			if (type != null)
				return IsExternalType(type);
			// A non-type member is judged external by the module of its declaring type.
			return IsExternalType(memberDefinition.DeclaringType);
		}

		private bool IsExternalType(TypeDefinition type)
		{
			return _modules.Contains(type.Module) == false;
		}

		private TypeDefinition[] FilterTypes(IEnumerable<ModuleDefinition> modules)
		{
			// ModuleDefinition.Types lists top-level types only, so nested types are not gathered
			// here.
			return Filter(modules.SelectMany(m => m.Types).Where(IsConvertible));
		}

		private static bool IsConvertible(TypeDefinition type)
		{
			// Skips the <Module> type, the compiler's private implementation types, delegates, and
			// types marked as not converted.
			return type.Name != "<Module>" && !type.Name.StartsWith("<PrivateImplementationDetails>") && !type.IsDelegate() && !IsNotConverted(type);
		}

		static bool IsNotConverted(TypeDefinition typeDefinition)
		{
			// The attribute is matched by simple name only, so one from any namespace counts.
			return typeDefinition.Name == "NotConvertedAttribute" || typeDefinition.CustomAttributes.Any(ca => ca.AttributeType.Name == "NotConvertedAttribute");
		}

		private T[] Filter<T>(IEnumerable<T> definitions) where T : IMemberDefinition
		{
			var ret = new List<T>();

			foreach (var definition in definitions)
			{
				var result = IsProvided(definition);
				if (result.HasBeenAccepted)
					ret.Add(definition);
				else
					Logger.LogIgnoredDefinition(definition, result.Reason);
			}
			return ret.ToArray();
		}
	}
}
