/*
 * Passes the names in declarations and references through ActionScriptIdentifiers.Fix. This covers
 * type, method and parameter declarations, identifier expressions, member references, variable
 * initializers and simple type names. Each override renames its node first and then calls the base
 * visitor, so the children are renamed too. Declarations and their uses go through the same Fix
 * call, so a renamed declaration and its references get matching names. Field names come through
 * VariableInitializer, because field declarations hold their names there.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class FixIdentifiers : DepthFirstAstTransform
    {
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			typeDeclaration.Name = Fix(typeDeclaration.Name);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Name = Fix(methodDeclaration.Name);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			parameterDeclaration.Name = Fix(parameterDeclaration.Name);
			return base.VisitParameterDeclaration(parameterDeclaration, data);
		}
		
		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			identifierExpression.Identifier = Fix(identifierExpression.Identifier);
			return base.VisitIdentifierExpression(identifierExpression, data);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			memberReferenceExpression.MemberName = Fix(memberReferenceExpression.MemberName);
			return base.VisitMemberReferenceExpression(memberReferenceExpression, data);
		}
		
		/// <summary>
		/// Covers local variables as well as fields, since both keep their names in variable
		/// initializers.
		/// </summary>
		public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			variableInitializer.Name = Fix(variableInitializer.Name);
			return base.VisitVariableInitializer(variableInitializer, data);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			simpleType.Identifier = Fix(simpleType.Identifier);
			return base.VisitSimpleType(simpleType, data);
		}
		
		static string Fix (string identifier)
		{
			return ActionScriptIdentifiers.Fix(identifier);
		}
	}
}
