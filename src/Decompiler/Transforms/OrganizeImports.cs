/*
 * Gathers imports per namespace and rewrites type references to short or package-qualified names.
 * Using declarations are removed as they are met, and their names go into a sorted set; type
 * references add their own names. After a namespace's members are visited, the set is written back
 * as using declarations before the namespace's first member and then cleared. The type being
 * visited is tracked so that a short name matching a member of that type or any base type gets its
 * qualified form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;

using cil2as.Configuration;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

using Unity.CecilTools;
using Unity.CecilTools.Extensions;

using Mono.Cecil;
using Attribute = ICSharpCode.Decompiler.CSharp.Syntax.Attribute;

namespace cil2as.Decompiler.Transforms
{
	internal class OrganizeImports : DepthFirstAstTransform
	{
		/// <summary>
		/// Ordered by ImportComparer; entries that compare equal are kept once.
		/// </summary>
		private readonly SortedSet<string> _imports = new SortedSet<string>(new ImportComparer());
		private NamespaceDeclaration _namespaceDeclaration;
		private readonly PackageNameProvider _packageNameProvider;
		private TypeDefinition _currentTypeDefinition;
		
		public OrganizeImports(PackageNameProvider packageNameProvider)
		{
			_packageNameProvider = packageNameProvider;
		}
		
		private string CurrentPackage
		{
			// Outside any namespace the current package is the empty string.
			get { return _namespaceDeclaration == null ? string.Empty : _namespaceDeclaration.Name; }
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_namespaceDeclaration = namespaceDeclaration;
			base.VisitNamespaceDeclaration(namespaceDeclaration, data);
			// Flushing after the visit puts every import gathered inside this namespace at its
			// head.
			FlushImports();
			return null;
		}

		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			_imports.Add(usingDeclaration.Import.ToString());
			// The declaration leaves the tree here and comes back later from FlushImports, in
			// sorted order.
			usingDeclaration.Remove();
			return null;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var enclosingTypeDefinition = _currentTypeDefinition;
			_currentTypeDefinition = typeDeclaration.Definition();
			try
			{
				base.VisitTypeDeclaration(typeDeclaration, data);
			}
			finally
			{
				// Reset even when an exception is thrown, so a failed type does not leak its
				// hierarchy into name checks for later code; the members after a nested type
				// are checked against the enclosing type again.
				_currentTypeDefinition = enclosingTypeDefinition;
			}
			return null;
		}

		/// <summary>
		/// Attribute types get neither imports nor renaming.
		/// </summary>
		public override object VisitAttribute(Attribute attribute, object data)
		{
			//Do not visit node attributes.
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			// Qualified member types are not expected at this stage and raise an error.
			throw Errors.Unexpected(memberType);
		}

		private void FlushImports()
		{
			if (_imports.Count == 0)
			{
				return;
			}

			var namespaceDeclaration = _namespaceDeclaration;
			AstNode firstMember = namespaceDeclaration.Members.First();
			foreach (var import in _imports)
			{
				// Each import is inserted before the same first member, so the usings end up in
				// the set's order.
				namespaceDeclaration.InsertUsingBefore(firstMember, import);
			}
			_imports.Clear();
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
            
            var typeReference = simpleType.OptionalTypeReference();
		    if (typeReference == null)
		    {
		        return null;
		    }
            
            // Types marked as not renamed keep their identifier and are imported only if they have
            // a namespace.
            if (AttributePredicates.IsNotRenamed(typeReference))
			{
				if (!string.IsNullOrEmpty(typeReference.SafeNamespace()))
				{
                    EnsureTypeIsImported(typeReference.FullName);
				}
				return null;
			}

			// Builtins and generic parameters keep their names and need no import.
			if (IsBuiltinPrimitive(typeReference))
			{
				return null;
			}

			if (typeReference.IsGenericParameter)
			{
				return null;
			}

			// Mapped types are imported by their mapped name, but their identifier is not changed
			// here.
			if (IsMappedType(typeReference))
			{
				EnsureTypeIsImported(MappedTypeNameFor(typeReference));
				return null;
			}

			simpleType.Identifier = SimpleTypeName(typeReference);
			return null;
		}

		private static bool IsMappedType(TypeReference type)
		{
			return TypeMapper.IsMappedType(type);
		}

		private static string MappedTypeNameFor(TypeReference type)
		{
			return TypeMapper.MappedTypeNameFor(type);
		}

		private static bool IsBuiltinPrimitive(TypeReference type)
		{
			return TypeMapper.IsBuiltin(type);
		}

		private string SimpleTypeName(TypeReference type)
		{
			string package = PackageFor(type);
			string effectiveTypeName = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
			// A type without a package uses its bare name and adds no import.
			if (string.IsNullOrEmpty(package))
			{
				return effectiveTypeName;
			}

			var effectiveFullName = package + "." + effectiveTypeName;

			// With type Foo in package a.b, the name becomes a.b.Foo if the current type or a base
			// type has a method, field or property called Foo; otherwise it is Foo.
			string ret = IsAmbiguousName(effectiveTypeName) ? effectiveFullName : effectiveTypeName;

			// A type in the current package needs no import.
			if (package == CurrentPackage)
			{
				return ret;
			}

            EnsureTypeIsImported(effectiveFullName);
			return ret;
		}

		private string PackageFor(TypeReference type)
		{
			return _packageNameProvider.PackageFor(type);
		}

		private bool IsAmbiguousName(string effectiveTypeName)
		{
			// Outside a namespace the qualified name is always used.
			if (_namespaceDeclaration == null)
			{
				return true;
			}
			return MemberNames().Contains(effectiveTypeName);
		}

		private void EnsureTypeIsImported(string effectiveFullName)
		{
		    if (_imports.Contains(effectiveFullName))
			{
                return;                
            }
		    _imports.Add(effectiveFullName);
		}

		private IEnumerable<string> MemberNames()
		{
			return TypeHierarchyOf(_currentTypeDefinition).SelectMany(MemberNamesOf);
		}

		private static IEnumerable<TypeDefinition> TypeHierarchyOf(TypeDefinition typeDefinition)
		{
			// Walks up the base chain, yielding each type; the root, whose BaseType is null, is
			// yielded after the loop.
			while (typeDefinition.BaseType != null)
			{
				yield return typeDefinition;
				typeDefinition = typeDefinition.BaseType.CheckedResolve();
			}
			yield return typeDefinition;
		}

		private static IEnumerable<string> MemberNamesOf(TypeDefinition typeDefinition)
		{
			// Only methods, fields and properties are counted; events and nested types are not.
			return typeDefinition.Methods.Cast<IMemberDefinition>().Concat(typeDefinition.Fields).Concat(typeDefinition.Properties).Select(m => m.Name);
		}

		private class ImportComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				// Each string is parsed into a type reference, so ordering is by namespace, then
				// by type name: "a.Z" sorts before "b.A".
				var xTypeReference = TypeReferenceBuilder.FakeTypeReferenceFor(x);
				var yTypeReference = TypeReferenceBuilder.FakeTypeReferenceFor(y);
				int namespaceCmp = Comparer<string>.Default.Compare(xTypeReference.Namespace, yTypeReference.Namespace);
				return namespaceCmp != 0 ? namespaceCmp : Comparer<string>.Default.Compare(xTypeReference.Name, yTypeReference.Name);
			}
		}
	}
}
