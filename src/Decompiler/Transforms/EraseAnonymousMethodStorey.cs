/*
 * Removes uses of types whose full name contains "__AnonStorey". Local declarations of such a type
 * are detached. A statement assigning to a member of one is detached whole. Inside an anonymous
 * method, any other member access `s.x` on such a type becomes the plain identifier `$x`.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;
using ICSharpCode.Decompiler.TypeSystem;

namespace cil2as.Decompiler.Transforms
{
	class EraseAnonymousMethodStorey : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseAnonymousMethodStorey(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement, object data)
		{
			// Declarations whose type has no reference are visited normally.
			var reference = variableDeclarationStatement.Type.OptionalTypeReference();
			if (reference == null || !IsAnonymousMethodStorey(reference))
				return base.VisitVariableDeclarationStatement(variableDeclarationStatement, data);
			variableDeclarationStatement.Detach();
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// The target's type comes from the TypeInference given to the constructor; when it
			// yields null the node is visited as usual.
			var type = TypeOf(memberReferenceExpression);
			if (type == null || !IsAnonymousMethodStorey(type))
				return base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			// An assignment to a storey field is removed as a whole statement.
			if (memberReferenceExpression.Parent is AssignmentExpression && memberReferenceExpression.Role == AssignmentExpression.LeftRole)
			{
				memberReferenceExpression.EnclosingStatement().Detach();
				return null;
			}
			// Outside an anonymous method a non-assignment storey access stays as it is, and in
			// every storey case its children are not visited.
			if (memberReferenceExpression.IsInsideAnonymousMethod())
				memberReferenceExpression.ReplaceWith(("$" + memberReferenceExpression.MemberName).ToIdentifier());
			return null;
		}

		private TypeReference TypeOf(MemberReferenceExpression memberReferenceExpression)
		{
            return _typeInference.TypeOf(memberReferenceExpression.Target);
		}

		private static bool IsAnonymousMethodStorey(TypeReference typeReference)
		{
			return typeReference.FullName.Contains("__AnonStorey");
		}
	}
}
