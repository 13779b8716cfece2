/*
 * Turns the initializer of static reference-type fields into lazy initialization. The field is
 * renamed with a leading underscore. A public static getter under the old name returns the field
 * when it is non-null, or otherwise assigns the initializer and returns that. A matching setter is
 * added unless the field is readonly. Both accessors are appended to the declaring type.
 */
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class DeferStaticFieldInitializers : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Sealed types, static classes (abstract and sealed) aside, are skipped along with all
			// their members.
			if (typeDeclaration.Definition().IsSealed && !typeDeclaration.Definition().IsAbstract)
				return null;
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			// Instance fields, fields without a Cecil definition and value-type fields keep their
			// initializer unchanged.
			if (!fieldDeclaration.IsStatic()) 
                return null;

			var field = fieldDeclaration.Definition();
			if (field == null || field.FieldType.IsValueType)
				return null;
			// Single throws when one declaration holds several variables, so such declarations
			// must be split before this step.
			var fieldVariable = fieldDeclaration.Variables.Single();

			var initializer = fieldVariable.Initializer;
			// A null, the default that JavaScript writes out, needs no deferring.
			if (initializer.IsNull || initializer is NullReferenceExpression)
				return null;
			var name = fieldVariable.Name;
			var actualFieldName = "_" + name;
			fieldVariable.Name = actualFieldName;
            var type = fieldDeclaration.ReturnType;
			var field_id = actualFieldName.ToIdentifier();
			var getter = new MethodDeclaration
			{
                Modifiers = Modifiers.Public|Modifiers.Static,
				Name = name,
				ReturnType = type.Clone(),
				Body = new BlockStatement
				{
					{ field_id.NotEqual(new NullReferenceExpression()).Conditional(field_id.Clone(), field_id.Clone().Assign(initializer.Detach())).Return() }
				}
			}.WithAnnotation(MethodSemantic.Getter);
			fieldDeclaration.DeclaringType().Members.Add(getter);
			if (!field.IsInitOnly)
			{
				var parameter = new ParameterDeclaration { Type = type.Clone(), Name = "value" };
				var setter = new MethodDeclaration()
				{
                    Modifiers = Modifiers.Public|Modifiers.Static,
					Name = name,
					Parameters = { parameter },
					ReturnType = new PrimitiveType("void"),
					Body = new BlockStatement
					{
						{ field_id.Clone().Assign(parameter.Reference()) }
					}
				}.WithAnnotation(MethodSemantic.Setter);
				fieldDeclaration.DeclaringType().Members.Add(setter);
			}
			return null;
		}
	}
}
