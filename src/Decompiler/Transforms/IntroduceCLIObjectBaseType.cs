/*
 * Makes each class that derives directly from System.Object list System.CLIObject as its first
 * base type, ahead of any interfaces already listed. Enums, structs and interfaces are skipped, as
 * is System.CLIObject itself, so it never names itself as its own base.
 */
using System;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Ast.Transforms;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceCLIObjectBaseType : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration( TypeDeclaration typeDeclaration, object data )
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			if (typeDeclaration.ClassType != ClassType.Class) return null;

		    if (typeDeclaration.Definition().FullName == "System.CLIObject") return null;
			TypeReference baseType = typeDeclaration.Definition().BaseType;
		    // A class with any other base already reaches CLIObject through that base's chain.
		    if (baseType.FullName != "System.Object")
		        return null;

			var cliObjectBaseType = ActionScriptAstNodeBuilder.AstTypeFor(new MappedTypeReference("System", "CLIObject", baseType));
			var baseTypes = typeDeclaration.BaseTypes;
			if (baseTypes.Count > 0)
			{
				// First position matters because a C# base class must precede interfaces in the
				// base type list.
				baseTypes.InsertBefore(baseTypes.First(), cliObjectBaseType);
			}
			else
			{
				baseTypes.Add(cliObjectBaseType);
			}
			return null;
		}
	}
}
