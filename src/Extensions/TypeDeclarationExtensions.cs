/*
 * Queries over a syntax-tree type declaration. They pick out its field and constructor members and
 * read the Cecil TypeReference and TypeDefinition stored as annotations on the node. Reference
 * passes the TypeReference annotation to ActionScriptAstNodeBuilder.AstTypeFor to build an AST
 * type.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class TypeDeclarationExtensions
	{
		public static bool IsInterface(this TypeDeclaration type)
		{
			return type.ClassType == ClassType.Interface;
		}

		public static IEnumerable<FieldDeclaration> Fields(this TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.Members.OfType<FieldDeclaration>();
		}

		public static FieldDeclaration FieldByName(this TypeDeclaration typeDeclaration, string fieldName)
		{
			// Single throws when no field, or more than one field, has the name.
			return typeDeclaration.Fields().Single(f => f.FieldName() == fieldName);
		}

		public static IEnumerable<FieldDeclaration> MutableInstanceFields(this TypeDeclaration typeDeclaration)
		{
			// Static and const fields are excluded, and so are fields whose Definition() returns
			// null.
			return typeDeclaration.Fields().Where(f => !f.IsStatic() && !f.IsConst() && f.Definition() != null);
		}

		public static NamespaceDeclaration NamespaceDeclaration(this TypeDeclaration type)
		{
			return type.Enclosing<NamespaceDeclaration>();
		}

		public static AstType Reference(this TypeDeclaration typeDeclaration)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(typeDeclaration.Annotation<TypeReference>());
		}

		public static TypeDefinition Definition(this TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.Annotation<TypeDefinition>();
		}

		public static bool IsNestedType(this TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.DeclaringType() != null;
		}

		/// <summary>
		/// Counts type parameters declared on this node, so "class Box&lt;T&gt;" matches.
		/// </summary>
		public static bool IsGenericTypeDefinition(this TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.TypeParameters.Count > 0;
		}

		/// <summary>
		/// True for something like "class Foo : List&lt;int&gt;", whose base type is a generic
		/// instance. The annotation is dereferenced without a null check, so the node needs a
		/// TypeDefinition annotation.
		/// </summary>
		public static bool IsSubclassOfGenericType(this TypeDeclaration typeDeclaration)
		{
			var declaration = typeDeclaration.Definition();
			var baseType = declaration.BaseType;
			return baseType != null && baseType.IsGenericInstance;
		}

		public static IEnumerable<ConstructorDeclaration> ConstructorDeclarations(this TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.Members.OfType<ConstructorDeclaration>();
		}

	}
}
