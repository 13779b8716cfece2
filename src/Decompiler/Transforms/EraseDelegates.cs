/*
 * Removes delegates from the syntax tree. Delegate type declarations are deleted, and delegate
 * creations are reduced to their first argument. Compiler-generated delegate fields that do not
 * share a name with an event are detached. Attributes are not visited.
 */
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseDelegates : DepthFirstAstTransform
	{
		public	override object VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
		{
		    // The declaration is removed without visiting its children.
		    delegateDeclaration.Remove();
			return null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
            base.VisitObjectCreateExpression(objectCreateExpression, data);
			var type = objectCreateExpression.Type.OptionalTypeReference();
			if (type == null || !type.IsDelegate())
				return null;

            // Example: new Action(Foo) is replaced by Foo alone. Any further arguments are
            // dropped.
            objectCreateExpression.ReplaceWith(objectCreateExpression.Arguments.First().Detach());
		    return null;
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			if (!fieldDeclaration.ReturnType.IsDelegate())
				return base.VisitFieldDeclaration(fieldDeclaration, data);

			var fieldDefinition = fieldDeclaration.Definition();
			// Compiler-generated delegate fields, such as cached lambda instances, are dropped;
			// user fields and the fields behind events keep their declaration.
			if (fieldDefinition != null && fieldDefinition.IsCompilerGenerated() && fieldDefinition.DeclaringType.Events.All(e => e.Name != fieldDefinition.Name))
			{
				// A detached field's initializer is not visited.
				fieldDeclaration.Detach();
				return null;
			}
			
			return base.VisitFieldDeclaration(fieldDeclaration, data);
		}

		/// <summary>
		/// Returning null without a base call skips everything inside attributes, including
		/// delegate creations.
		/// </summary>
		public override object VisitAttribute(Attribute attribute, object data)
		{
			return null;
		}
	}
}
