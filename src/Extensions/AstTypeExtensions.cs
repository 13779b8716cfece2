using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using System.Linq;
using Unity.CecilTools.Extensions;

namespace cil2as.Extensions
{
	internal static class AstTypeExtensions
	{
		/// <summary>
		/// Only SimpleType and MemberType carry type arguments here; any other AstType, such as a
		/// primitive or composed type, reports false.
		/// </summary>
		public static bool IsGenericInstance (this AstType type)
		{ 
			if (type is SimpleType) 
				return ((SimpleType)type).TypeArguments.Any();
			if (type is MemberType) 
				return ((MemberType)type).TypeArguments.Any();
			return false;
		}

		public static bool IsAssignableTo (this AstType astType, string typeName)
		{
			var type = astType.OptionalTypeReference ();
			return type != null && type.IsAssignableTo (typeName);
		}

		public static bool IsEnum (this AstType astType)
		{
			var type = astType.OptionalTypeReference ();
			return type != null && type.IsEnum ();
		}

		public static bool IsDelegate (this AstType astType)
		{
			var type = astType.OptionalTypeReference ();
			return type != null && type.IsDelegate ();
		}

		public static bool IsStruct (this AstType astType)
		{
			var type = astType.OptionalTypeReference ();
			return type != null && type.IsStruct ();
		}

		public static bool IsInterface(this AstType astType)
		{
			// A synthetic-interface annotation answers true before any type reference is
			// consulted, so such nodes count as interfaces even with no TypeReference attached.
			if (astType.HasAnnotation<Decompiler.Transforms.ActionScriptAstNodeBuilder.SyntheticInterface>())
				return true;
			var type = astType.OptionalTypeReference ();
			return type != null && type.CheckedResolve().IsInterface;
		}

		public static TypeReference MandatoryTypeReference(this AstType type)
		{
			var result = type.OptionalTypeReference ();
			if (result == null)
				throw new InvalidOperationException (string.Format ("Expecting a type reference for {0}!", type));
			return result;
		}

		public static TypeReference OptionalTypeReference (this AstType type)
		{
			return type.Annotation<TypeReference> ();
		}

		public static bool IsTypeArgument (this SimpleType simpleType)
		{
			return simpleType.Role == Roles.TypeArgument;
		}
	}
}
