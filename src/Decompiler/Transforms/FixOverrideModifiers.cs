/*
 * Sets or clears the `override` modifier on each method of class types. The decision comes from
 * the method's Cecil definition and from the base type's interfaces. A method gets `override` when
 * TypeHierarchyExplorer says it overrides a base method. It also gets `override` when its
 * interface method comes from an interface the base type already implements. Otherwise any
 * existing `override` is removed. Method bodies and nested nodes are not visited.
 */
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using System.Linq;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Adds override modifiers as needed
	/// </summary>
	class FixOverrideModifiers : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Cecil reports interfaces as not being classes, so their members are never given or
			// stripped of `override` here.
			if (typeDeclaration.Definition().IsClass)
				base.VisitTypeDeclaration(typeDeclaration, data);

			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			var method = methodDeclaration.Definition();
			if (method == null)
				return null;

			// The modifier is added or removed rather than only added, so a wrong `override`
			// carried over from the input is also cleared.
			if (ShouldMethodHaveOverride(methodDeclaration))
				methodDeclaration.AddModifier(Modifiers.Override);
			else
				methodDeclaration.RemoveModifier(Modifiers.Override);
		
			return null;
		}

		static bool ShouldMethodHaveOverride(MethodDeclaration methodDeclaration)
		{
			var method = methodDeclaration.Definition();
			// For example, if B extends A, A implements IFoo, and B explicitly implements IFoo.M,
			// the base type already provides IFoo, so B's M gets `override`.
			if (IsExplicitInterfaceImplementation(method))
				return MethodFromInheritedInterfaceIsExplicitlyImplementedBy(method);

			return IsOverride(method) || OriginalMethodIsDeclaredInInheritedInterface(methodDeclaration);
		}
		
		static bool MethodFromInheritedInterfaceIsExplicitlyImplementedBy(MethodDefinition method)
		{
			var interfaceMethod = InterfaceMethodExplicitelyImplementedBy(method);
			return method.DeclaringType.BaseType.Implements(interfaceMethod.DeclaringType);
		}

		static MethodReference InterfaceMethodExplicitelyImplementedBy(MethodDefinition method)
		{
			// This is only reached when HasOverrides is true. SingleOrDefault throws if the method
			// lists more than one override.
			return method.Overrides.SingleOrDefault();
		}
		
		static bool IsExplicitInterfaceImplementation(MethodDefinition method)
		{
			return method.HasOverrides;
		}

		private static bool OriginalMethodIsDeclaredInInheritedInterface(MethodDeclaration methodDeclaration)
		{
			// The method is marked when the member it originally stems from is declared on an
			// interface and the declaring type's base type implements that interface.
			var originalMethod = OriginalMethod.For(methodDeclaration);
			var interfaceType = originalMethod.DeclaringType;
			return
				interfaceType.IsInterface &&
				methodDeclaration.Definition().DeclaringType.BaseType.Implements(interfaceType);
		}

		static bool IsOverride(MethodDefinition method)
		{
			return TypeHierarchyExplorer.IsOverride(method);
		}
	}
}
