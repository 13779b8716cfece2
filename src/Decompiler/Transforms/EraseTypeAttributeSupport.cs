/*
 * Removes the declared type from fields and parameters whose definition carries the flash corlib
 * EraseTypeAttribute, by setting the type to AstType.Null. Declarations without that attribute
 * keep their type unchanged.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseTypeAttributeSupport : DepthFirstAstTransform
	{
		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			var field = fieldDeclaration.Definition();
			if (!HasEraseTypeAttribute(field))
				return null;

			fieldDeclaration.ReturnType = AstType.Null;
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{			
			// A parameter with no ParameterDefinition annotation yields null here, and
			// HasEraseTypeAttribute then leaves the parameter untouched.
			var param = parameterDeclaration.Annotation<ParameterDefinition>();
			if (!HasEraseTypeAttribute(param))
				return null;

			parameterDeclaration.Type = AstType.Null;
			return null;
		}

		static bool HasEraseTypeAttribute(ICustomAttributeProvider definition)
		{
			return definition != null && FlashCorlib.HasEraseTypeAttribute(definition);
		}
	}
}
