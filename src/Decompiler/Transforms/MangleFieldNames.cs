/*
 * Declarations, member accesses and bare identifiers are all renamed from the Cecil FieldReference
 * annotation they carry, so a field and its uses get the same name. Fields of sealed types are
 * exempt unless their name clashes with an ActionScript built-in type name, and fields whose
 * definition has the NotRenamed attribute are always exempt.
 */
using System;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Renames every field and every reference to it to DeclaringType$Field$, so that fields of a
	/// base type and a derived type cannot clash.
	/// </summary>
	class MangleFieldNames : DepthFirstAstTransform
	{
		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			// Single() requires one variable per field declaration and throws when a declaration
			// declares several.
			MangleFieldName(fieldDeclaration, mangled => fieldDeclaration.Variables.Single().Name = mangled);
			return base.VisitFieldDeclaration(fieldDeclaration, data);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// Children are renamed before this node's own member name.
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			MangleFieldName(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			MangleFieldName(identifierExpression, mangled => identifierExpression.Identifier = mangled);
			return null;
		}

		static void MangleFieldName(AbstractAnnotatable fieldRef, Action<string> renameTo)
		{
			var field = PotentiallyConflictingFieldFor(fieldRef);
			if (null == field)
				return;
			
			renameTo(MangledNameFor(field));
		}

		static FieldReference PotentiallyConflictingFieldFor(AbstractAnnotatable fieldRef)
		{
			var field = fieldRef.Annotation<FieldReference>();
			// Nodes without a FieldReference annotation return null and are left as written.
			if (field == null
			    || IsNonConflictingFieldOfSealedType(field)
				|| AttributePredicates.HasNotRenamedAttribute(field.Resolve()))
				return null;
			return field;
		}

		static bool IsNonConflictingFieldOfSealedType(FieldReference field)
		{
			// A sealed type has no subclasses whose fields could clash, so the only remaining risk
			// is a built-in name.
			return field.DeclaringType.IsSealed()
			    && !ConflictsWithBuiltinName(field.Name);
		}

		static bool ConflictsWithBuiltinName(string fieldName)
		{
			return ActionScriptIdentifiers.IsBuiltinTypeName(fieldName);
		}

		static string MangledNameFor(FieldReference field)
		{
			// For example, field x of type Point becomes Point$x$.
			return field.DeclaringType.Name + "$" + field.Name + "$";
		}
	}
}
