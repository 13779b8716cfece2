/*
 * Restricts a filtered provider to members named explicitly as "Type::Member(...)" strings. The
 * type part of each string picks the types the base provider holds. IsProvided passes to the base
 * checks only those members whose signature string, or whose full type name, is in the picked set.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
namespace cil2as.Configuration
{
	internal class CherryPickedMemberDefinitionProvider : FilteredDefinitionProvider
	{
		private readonly HashSet<string> _cherryPicked;

		public CherryPickedMemberDefinitionProvider(ModuleDefinition[] modules, IMemberDefinitionFilter memberDefinitionFilter, IEnumerable<string> cherryPicked)
			:base(memberDefinitionFilter, modules, SelectRequiredTypesFor(cherryPicked, modules))
		{
			// The type names are added alongside the members so that the declaring types
			// themselves pass IsProvided.
			_cherryPicked = new HashSet<string>(cherryPicked.Concat(TypeNamesFromSignatures(cherryPicked)));
		}

		private static IEnumerable<TypeDefinition> SelectRequiredTypesFor(IEnumerable<string> cherryPickedMembers, IEnumerable<ModuleDefinition> modules)
		{
			var typeList = TypeNamesFromSignatures(cherryPickedMembers).ToList();
			// Every type name is looked up in every module, and names found in no module are
			// dropped. If nothing is found, the base constructor throws for the empty type list.
			return modules.SelectMany(m => typeList, (m, t) => new { m, t })
				.Select(a => new { a, typeDef = a.m.GetType(a.t) })
				.Where(a => a.typeDef != null)
				.Select(a => a.typeDef);
		}

		private static IEnumerable<string> TypeNamesFromSignatures(IEnumerable<string> cherryPickedMembers)
		{
			return cherryPickedMembers.Select(TypeNameFromSignature).Distinct();
		}

		public override FilteringResult IsProvided(IMemberDefinition memberDefinition)
		{
			if (_cherryPicked.Contains(SignatureStringFor(memberDefinition)))
				return base.IsProvided(memberDefinition);
			return FilteringResult.Refused("hasn't been cherry picked");
		}

		private static string TypeNameFromSignature(string s)
		{
			// For example, "Foo::Bar(System.Int32)" gives "Foo". A string without "::" is taken
			// whole as a type name.
			var index = s.LastIndexOf("::");
			return index == -1 ? s : s.Substring(0, index);
		}

		private static string SignatureStringFor(IMemberDefinition memberDefinition)
		{
			var method = memberDefinition as MethodDefinition;
			if (method != null)
				return method.FullName.Substring(method.ReturnType.FullName.Length + 1);
			return memberDefinition.FullName;
		}
	}
}
