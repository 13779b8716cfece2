using System;
using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// So that a parameter whose default value is an enum member:
	/// <code>void M(Color color = Color.Red)</code>
	/// Becomes:
	/// <code>void M(Color color = null)
	///	{
	///     if (color == null)
	///         color = Color.Red;</code>
	/// </summary>
	internal class IntroduceDefaultEnumValueCheck : DepthFirstAstTransform
	{
		/// <summary>
		/// Constructors and methods share the same rewrite.
		/// </summary>
		public override object VisitConstructorDeclaration( ConstructorDeclaration constructorDeclaration, object data )
		{
			base.VisitConstructorDeclaration(constructorDeclaration, data);

			IntroduceDefaultEnumValueCheckInMethodDeclaration(constructorDeclaration.Parameters, constructorDeclaration.Body);

			return null;
		}

		private static void IntroduceDefaultEnumValueCheckInMethodDeclaration(
			IEnumerable<ParameterDeclaration> parameters, BlockStatement body)
		{
			foreach (var parameterDeclaration in parameters)
			{
				// Only defaults written as Type.Member whose type resolves to an enum definition
				// are rewritten.
				if (HasDefaultValue(parameterDeclaration) &&
					IsEnum(TypeDefinitionOf(TypeReferenceForParameterDefaultValue(parameterDeclaration))))
				{
					var parameterName = parameterDeclaration.Name.ToIdentifier();
					// Each check goes first in the body, so with several enum parameters the last
					// one's check ends up at the top. A method without a body (abstract or of an
					// interface) has no place for a check; its implementations have their own.
					if (!body.IsNull)
					{
						body.InsertFirst(
							new IfElseStatement(parameterName.Equal(Null()),
							                    new BlockStatement
							                    {
							                    	parameterName.Clone().Assign(parameterDeclaration.DefaultExpression.Detach()).ToStatement()
							                    }));
					}

					// The original default has already been moved into the check (or, without a
					// body, dropped), so null now stands for "not supplied".
					parameterDeclaration.DefaultExpression = Null();
				}
			}
		}

		private static TypeReferenceExpression TypeReferenceForParameterDefaultValue( ParameterDeclaration parameterDeclaration )
		{
			var memberReferenceExpression = parameterDeclaration.DefaultExpression as MemberReferenceExpression;
			return memberReferenceExpression != null ? memberReferenceExpression.Target as TypeReferenceExpression : null;
		}

		private static bool HasDefaultValue( ParameterDeclaration parameterDeclaration )
		{
			return parameterDeclaration.DefaultExpression != null;
		}

		private static TypeDefinition TypeDefinitionOf(TypeReferenceExpression typeReference) 
		{
			return typeReference != null ? typeReference.Type.Annotation<TypeDefinition>() : null;
		}

		private static NullReferenceExpression Null()
		{
			return new NullReferenceExpression();
		}

		private static bool IsEnum( TypeDefinition typeDef )
		{
			return typeDef != null && typeDef.IsEnum;
		}

		public override object VisitMethodDeclaration( MethodDeclaration methodDeclaration, object data )
		{
            base.VisitMethodDeclaration(methodDeclaration, data);

        	IntroduceDefaultEnumValueCheckInMethodDeclaration(methodDeclaration.Parameters, methodDeclaration.Body);

			return null;
		}
	}
}
