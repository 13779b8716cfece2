/*
 * Removes the private modifier from every field, method and type declaration before visiting its
 * children. Any other modifiers stay as they are.
 */
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class MakePrivateMembersPublic : DepthFirstAstTransform
	{
		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			MakePublic(fieldDeclaration);
			return base.VisitFieldDeclaration(fieldDeclaration, data);
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			MakePublic(methodDeclaration);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			MakePublic(typeDeclaration);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		static void MakePublic(EntityDeclaration node)
		{
			// Nodes that are not private are left untouched, so running the pass twice changes
			// nothing.
			if (node.IsPrivate())
				node.RemoveModifier(Modifiers.Private);
		}
	}
}
