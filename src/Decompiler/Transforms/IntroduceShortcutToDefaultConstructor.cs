/*
 * Gives each concrete, non-static class a public override method named DefaultConstructor that
 * returns System.CLIObject by calling the type's empty constructor under its mangled name. The
 * class must also have a resolvable type reference, a public instance constructor and at least one
 * declared base type.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	public class IntroduceShortcutToDefaultConstructor : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Nested types are visited first, so they get their shortcut before the enclosing type
			// does.
			base.VisitTypeDeclaration(typeDeclaration, data);
			
			if (typeDeclaration.IsInterface()
			 || typeDeclaration.IsAbstract()
			 || typeDeclaration.IsStatic())
			{
				return null;
			}
			
			var type = typeDeclaration.Reference();
			if (null == type)
			{
				return null;
			}
			
			if (!DefaultValueBuilder.HasPublicInstanceConstructor(type))
			{
				return null;
			}
			
			if (typeDeclaration.BaseTypes.Count == 0)
			{
				return null;
			}
			
			// The name comes from MangleMethodNames.MangledNameFor, so the call matches the empty
			// constructor once that pass has renamed it.
			var emptyCtorName = MangleMethodNames.MangledNameFor(DefaultValueBuilder.EmptyConstructorFor(type.MandatoryTypeReference()));
			
			typeDeclaration.Members.Add(
				new MethodDeclaration {
					Name = "DefaultConstructor",
					Body = new BlockStatement {
						new InvocationExpression(emptyCtorName.ToIdentifier()).Return()
					},
					ReturnType = ActionScriptAstNodeBuilder.AstTypeFor("System", "CLIObject", false),
					Modifiers = (Modifiers.Public | Modifiers.Override)
				}.InCil2AsNamespace());
			return null;
		}
	}
}
