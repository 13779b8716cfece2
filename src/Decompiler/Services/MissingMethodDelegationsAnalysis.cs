/*
 * Finds the interface methods of a type whose implementation needs an added delegation. Each
 * method is matched to an implementation in the type or its base types. A pair is reported in
 * three cases: the implementation sits on a base type that does not implement the interface, one
 * method on this type implements several interface methods, or an override on this type traces
 * back to some other original method. The constructor runs the same analysis on every base type
 * through For. Any declaration a base type already reports is then dropped here.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
	public class MissingMethodDelegationsAnalysis
	{
		/// <summary>
		/// Links an interface method to the method that implements it somewhere in the analysed
		/// type's hierarchy.
		/// </summary>
		public class DeclarationImplementationPair
		{
			public readonly MethodDefinition Declaration;
			public readonly MethodDefinition Implementation;

			public DeclarationImplementationPair(MethodDefinition declaration, MethodDefinition implementation)
			{
				Declaration = declaration;
				Implementation = implementation;
			}
		}

		private readonly TypeDefinition _typeDefinition;

		private readonly List<DeclarationImplementationPair> _declarationImplementationPairs;
		/// <summary>
		/// Holds the pairs reported for base types. Each base type's own analysis recurses further
		/// up, so this is built once per base type at construction.
		/// </summary>
		private readonly List<DeclarationImplementationPair> _missingDelegationsOnBaseTypes;

		private MissingMethodDelegationsAnalysis(TypeDefinition typeDefinition)
		{
			_typeDefinition = typeDefinition;
			_declarationImplementationPairs = DeclarationImplementationPairsFor(_typeDefinition).ToList();

			_missingDelegationsOnBaseTypes = CecilUtils.BaseTypesOf(_typeDefinition).SelectMany(For).ToList();
		}

		public static IEnumerable<DeclarationImplementationPair> For(TypeDefinition typeDefinition)
		{
			return new MissingMethodDelegationsAnalysis(typeDefinition).Run();
		}

		private IEnumerable<DeclarationImplementationPair> Run()
		{
			// A pair can land in more than one category, and Concat keeps such duplicates.
			return MissingBaseMethodDelegations()
				.Concat(MissingMultiInterfaceMethodDelegations())
				.Concat(MissingOverridenMethodDelegations())
				.Where(pair => NoBaseTypeAlsoMisses(pair.Declaration));
		}

		private bool NoBaseTypeAlsoMisses(MethodDefinition declaration)
		{
			// Declarations are compared by reference. A base type reporting the same interface
			// method suppresses it here, so only the base type handles it.
			return !_missingDelegationsOnBaseTypes.Any(baseTypePair => baseTypePair.Declaration == declaration);
		}

		private static IEnumerable<DeclarationImplementationPair> DeclarationImplementationPairsFor(TypeDefinition type)
		{
			var typeHierarchy = CecilUtils.TypeAndBaseTypesOf(type).ToList();

			// Only interfaces listed directly on this type are scanned. Interface methods with no
			// implementation found in the hierarchy are dropped.
			return type.Interfaces.SelectMany(@interface => @interface.CheckedResolve().Methods, (@interface, method) => new {@interface, method})
				.Select(interfaceMethod => new {interfaceMethod, implementation = ImplementationFor(interfaceMethod.method, typeHierarchy)})
				.Where(a => a.implementation != null)
				.Select(a => new DeclarationImplementationPair(a.interfaceMethod.method, a.implementation));
		}

		private IEnumerable<DeclarationImplementationPair> MissingOverridenMethodDelegations()
		{
			// Keeps implementations declared on this type that are overrides whose original method
			// is not this interface declaration.
			return _declarationImplementationPairs
				.Select(pair => new {pair, implementation = pair.Implementation})
				.Where(a => a.implementation.DeclaringType == _typeDefinition &&
				            IsOverride(a.implementation) &&
				            !OriginalMethodFor(a.implementation).SameAs(a.pair.Declaration))
				.Select(a => a.pair);
		}

		private IEnumerable<DeclarationImplementationPair> MissingMultiInterfaceMethodDelegations()
		{
			// When one method on this type implements several interface methods, the first pair is
			// kept and the rest are reported. For example, M implementing I.Foo then J.Foo reports
			// only the J.Foo pair.
			return _declarationImplementationPairs
				.Select(pair => new {pair, implementation = pair.Implementation})
				.Where(a => a.implementation.DeclaringType == _typeDefinition)
				.GroupBy(a => a.implementation, a => a.pair)
				.Where(g => g.Count() > 1)
				.SelectMany(g => g.Skip(1), (g, p) => p);
		}

		private IEnumerable<DeclarationImplementationPair> MissingBaseMethodDelegations()
		{
			// Reports pairs whose implementation is declared on another type that does not itself
			// implement the declaring interface.
			return _declarationImplementationPairs
				.Select(pair => new { pair, declaringType = pair.Declaration.DeclaringType })
				.Select(pairAndType => new { pairAndType, implementation = pairAndType.pair.Implementation })
				.Where(a => IsDelegationMissingFor(a.implementation, a.pairAndType.declaringType, _typeDefinition))
				.Select(a => a.pairAndType.pair);
		}

		private static bool IsOverride(MethodDefinition implementation)
		{
			return TypeHierarchyExplorer.IsOverride(implementation);
		}

		private static bool IsDelegationMissingFor(MethodDefinition implementation, TypeReference @interface, TypeDefinition typeDefinition)
		{
			var typeDefinitionWhereImpementationIsDefined = implementation.DeclaringType;
			return typeDefinitionWhereImpementationIsDefined != typeDefinition &&
			       !typeDefinitionWhereImpementationIsDefined.Implements(@interface);
		}

		private static MethodDefinition OriginalMethodFor(MethodDefinition implementation)
		{
			return OriginalMethodFinder.OriginalMethodFor(implementation);
		}

		private static MethodDefinition ImplementationFor(MethodDefinition method, List<TypeDefinition> typeHierarchy)
		{
			// Explicit implementations are searched only in typeHierarchy[0]. Otherwise the first
			// type in list order with a matching method wins.
			var implementation = CecilUtils.FindInTypeExplicitImplementationFor(method, typeHierarchy[0]);

			if (implementation == null)
				implementation = typeHierarchy
					.Select(t => MethodMatcher.MethodMatching(method, t))
					.Where(m => m != null)
					.FirstOrDefault();
			return implementation;
		}
	}
}
