using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Moves instance field initializers into the single constructor, for generic type definitions
	/// only.
	/// </summary>
	class MoveFieldInitializersToActionScriptConstructor : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.IsInterface())
				return null; // nothing to do.
			
			// Types that are not generic are skipped and keep their initializers inline.
			if (!typeDeclaration.IsGenericTypeDefinition())
				return null; // nothing to do
			
			MoveFieldInitializersToConstructor(typeDeclaration);
			return null;
		}

		void MoveFieldInitializersToConstructor(TypeDeclaration typeDeclaration)
		{
			var ctor = ActionScriptConstructorFor(typeDeclaration);
			foreach (var field in UserFieldsWithInitializerFrom(typeDeclaration))
				ctor.Body.Add(field.Reference().Assign(field.Initializer().Detach()));
		}

		static IEnumerable<FieldDeclaration> UserFieldsWithInitializerFrom(TypeDeclaration typeDeclaration)
		{
			// Only instance fields with a Cecil FieldDefinition annotation count as user fields.
			// Synthesized fields are left alone, and static ones keep their initializers.
			return typeDeclaration.Fields().Where(f => !f.IsStatic() && f.HasAnnotation<Mono.Cecil.FieldDefinition>() && f.HasInitializer());
		}

		ConstructorDeclaration ActionScriptConstructorFor(TypeDeclaration typeDeclaration)
		{
			// Single throws if the type declares zero constructors or more than one.
			return typeDeclaration.ConstructorDeclarations().Single();
		}
	}
}
