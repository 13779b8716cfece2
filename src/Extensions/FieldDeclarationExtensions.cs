/*
 * Helpers for field declarations that assume each declaration holds exactly one variable.
 * FieldName, SetFieldName and Initializer call Single on Variables, which throws when a
 * declaration such as "int a, b;" holds two. Reference builds the access expression that Assign
 * and Invoke then extend.
 */
using System.Linq;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem.Implementation;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace cil2as.Extensions
{
	internal static class FieldDeclarationExtensions
	{
		public static FieldDefinition Definition (this FieldDeclaration field)
		{
			return field.Annotation<FieldDefinition> ();
		}

		public static Expression Reference (this FieldDeclaration field)
		{
			// Static and const fields are reached through the declaring type, instance fields
			// through this; either way, the declaration itself is attached to the result as an
			// annotation.
			var fieldReference = (field.IsStatic () || field.IsConst ()
				? field.DeclaringType().Reference ().Member (field.FieldName ())
				: new ThisReferenceExpression ().Member (field.FieldName ()));
			return fieldReference.WithAnnotations (field);
		}

		public static string FieldName (this FieldDeclaration field)
		{
			return field.Variables.Single().Name;
		}

		public static void SetFieldName (this FieldDeclaration field, string fieldName)
		{
			field.Variables.Single().Name = fieldName;
		}

		public static Expression Assign(this FieldDeclaration field, Expression expression)
		{
			return field.Reference ().Assign (expression);
		}

		public static Expression Invoke (this FieldDeclaration field, string name, params Expression[] expressions)
		{
			return field.Reference ().Invoke (name, expressions);
		}

		public static bool HasInitializer (this FieldDeclaration f)
		{
			return !f.Initializer().IsNull;
		}

		public static Expression Initializer (this FieldDeclaration f)
		{
			return f.Variables.Single().Initializer;
		}
	}
}
