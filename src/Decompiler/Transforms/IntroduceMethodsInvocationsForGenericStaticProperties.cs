using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Static property accessors on generic types are kept as plain methods
	/// (their property semantics are dropped), and every use of such a property
	/// becomes an invocation of its accessor with a type expression for the
	/// declaring type as the last argument:
	/// <code>T.isValueType = value</code>
	/// Becomes:
	/// <code>T.set_isValueType(value, typeExpression)</code>
	/// </summary>
	internal class IntroduceMethodsInvocationsForGenericStaticProperties : ErrorLoggingDepthFirstAstTransform
	{
		/// <summary>
		/// Only declarations whose definition is a static accessor of a generic type are changed;
		/// their MethodSemantic annotations are removed so they stay plain methods.
		/// </summary>
		public override object VisitMethodDeclaration( MethodDeclaration methodDeclaration, object data )
		{
			base.VisitMethodDeclaration(methodDeclaration, data);

			var definition = methodDeclaration.Definition();
			if (definition == null)
				return null;

            if (!definition.IsStaticAccessorToGenericType())
                return null;

		    if (methodDeclaration.HasAnnotation<MethodSemantic>())
		    {
                methodDeclaration.RemoveAnnotations<MethodSemantic>();
		    }

			return null;
		}

		public override object VisitMemberReferenceExpression( MemberReferenceExpression memberReferenceExpression, object data )
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);

			// Only references carrying an OriginalMethod annotation are candidates, since that
			// annotation is how the accessor is identified.
			if (!memberReferenceExpression.HasAnnotation<OriginalMethod>())
				return null;

			var originalMethod = memberReferenceExpression.Annotation<OriginalMethod>();
			if (!originalMethod.Definition.IsStaticAccessorToGenericType())
				return null;

			// Accessor uses through a target that is not a type reference are left unchanged.
			var target = memberReferenceExpression.Target as TypeReferenceExpression;
			if (target == null)
				return null;

			var parentAssignment = memberReferenceExpression.Parent as AssignmentExpression;
			// Checking Left matters: in x = T.isValueType the reference is a read and falls
			// through to the getter form, T.get_isValueType(typeExpression).
			if (parentAssignment != null && parentAssignment.Left == memberReferenceExpression)
			{
				ReplaceAssignmentWithInvocation(parentAssignment, target.Type);
				return null;
			}

			ReplaceMemberReferenceWithInvocation(memberReferenceExpression, target.Type);
			return null;
		}

		private static void ReplaceMemberReferenceWithInvocation(Expression expression, AstType type)
		{
			expression.ReplaceWith(expression.Clone().Invoke(TypeExpressionFor(type)));
		}

		private static void ReplaceAssignmentWithInvocation( AssignmentExpression expression, AstType type )
		{
			// The left side and right side are cloned, because the whole assignment, with those
			// nodes inside it, is removed by ReplaceWith.
			expression.ReplaceWith(expression.Left.Clone().Invoke(expression.Right.Clone(), TypeExpressionFor(type)));
		}

		private static Expression TypeExpressionFor( AstType type )
		{
			// Generic parameters are erased to references in the built type expression, and the
			// type is cloned because its node belongs to the expression being replaced.
			var typeBuilder = new TypeExpressionBuilder
			{
				GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Reference
			};

			return typeBuilder.TypeExpressionFor(type.Clone());
		}
	}
}
