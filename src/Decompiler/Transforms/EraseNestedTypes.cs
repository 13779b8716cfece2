/*
 * Moves each nested type declaration out to the top level of the syntax tree. The syntax tree and
 * namespace visits record the tree and the current namespace, so the walk must start from the tree
 * root. Types are visited children first, so inner nested types move before their outer ones. Each
 * moved type is renamed through NameErasure and gets its own copy of the namespace, with the same
 * name and cloned usings.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class EraseNestedTypes : DepthFirstAstTransform
	{
		SyntaxTree _compilationUnit;
		NamespaceDeclaration _originalNamespaceDeclaration;

		public override object VisitSyntaxTree(SyntaxTree unit, object data)
		{
			_compilationUnit = unit;
			return base.VisitSyntaxTree(unit, data);
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_originalNamespaceDeclaration = namespaceDeclaration;
			return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);

			if (typeDeclaration.IsNestedType())
				EraseNestedType(typeDeclaration);

			return null;
		}

		void EraseNestedType(TypeDeclaration typeDeclaration)
		{
			DeclareGenericParameters(typeDeclaration);
			EraseNameOf(typeDeclaration);
			MoveToCompilationUnit(typeDeclaration);
		}

		static void DeclareGenericParameters(TypeDeclaration typeDeclaration)
		{
			// Rebuilt from the Cecil definition. In CLI metadata a nested type's generic
			// parameters include those of its enclosing types, so the moved type still declares
			// them.
			typeDeclaration.TypeParameters.Clear();
			typeDeclaration.TypeParameters.AddRange(typeDeclaration.Definition().GenericParameters.Select(TypeParameterDeclarationFromGenericParameter));
		}

		static TypeParameterDeclaration TypeParameterDeclarationFromGenericParameter(Mono.Cecil.GenericParameter genericParameter)
		{
			return
				new TypeParameterDeclaration
				{
					Name = genericParameter.Name
				}.WithAnnotation(genericParameter);
		}

		static void EraseNameOf(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Name = NameErasure.ErasedNameFor(typeDeclaration.Definition());
		}

		void MoveToCompilationUnit(TypeDeclaration typeDeclaration)
		{
			_compilationUnit.AddChild(MoveToNewNamespaceDeclaration(typeDeclaration), SyntaxTree.MemberRole);
		}

		NamespaceDeclaration MoveToNewNamespaceDeclaration(TypeDeclaration typeDeclaration)
		{
			var namespaceDeclaration = NewNamespaceDeclaration();
			// Detached first, because a node can have only one parent.
			namespaceDeclaration.AddMember(typeDeclaration.Detach());
			return namespaceDeclaration;
		}

		NamespaceDeclaration NewNamespaceDeclaration()
		{
			var clone = new NamespaceDeclaration(_originalNamespaceDeclaration.Name);
			foreach (var usingDeclaration in _originalNamespaceDeclaration.Children.OfType<UsingDeclaration>())
				clone.AddMember(usingDeclaration.Clone());
			return clone;
		}
	}
}
