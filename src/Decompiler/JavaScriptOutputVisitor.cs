using System;
using System.CodeDom.Compiler;
using System.Linq;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler
{
	class JavaScriptOutputVisitor : EcmaScriptOutputVisitor
	{
		public JavaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{		
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			Visit(namespaceDeclaration.Members);
			return null;
		}

		/// <summary>
		/// Writes the constructor function and then chains the prototype to the first base type
		/// that is not an interface.
		/// </summary>
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{

			var ns = typeDeclaration.NamespaceDeclaration();
			var baseType = BaseTypeOf(typeDeclaration);

			// A type in the global namespace gets no $namespace call and keeps its bare name.
			if (!string.IsNullOrEmpty(ns.Name))
			{
				WriteLine("$namespace('{0}');", ns.Name);
				WriteLine();
			}
			Write(FullNameOf(typeDeclaration));
			WriteLine(" = function () { return this; };");
			Write(PrototypeOf(typeDeclaration));
			Write(" = new ");
			WriteType(baseType);
			WriteLine("();");
			Write(PrototypeOf(typeDeclaration));
			Write(".constructor");
			Write(" = ");
			WriteType(baseType);
			WriteLine(";");
			Write(PrototypeOf(typeDeclaration));
			Write(".base");
			Write(" = ");
			WriteType(baseType);
			Write(".prototype");

			WriteLine(";");
			WriteLine(string.Empty);
			Visit(typeDeclaration.Members);
			return null;
		}

		/// <summary>
		/// First throws when the type lists no base class, including types whose base references
		/// cannot be resolved.
		/// </summary>
		private static AstType BaseTypeOf(TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.BaseTypes
				.Select(t => new
					{
						AstType = t,
						TypeRef = t.OptionalTypeReference()
					})
				.Where(t => t.TypeRef != null && !t.TypeRef.CheckedResolve().IsInterface)
				.Select(t => t.AstType)
				.First();
		}

		private static string PrototypeOf(TypeDeclaration typeDeclaration)
		{
			return FullNameOf(typeDeclaration) + ".prototype";
		}

		private static string FullNameOf(TypeDeclaration typeDeclaration)
		{
			var ns = typeDeclaration.NamespaceDeclaration();
			return string.IsNullOrEmpty(ns.Name) ? typeDeclaration.Name : (ns.Name + "." + typeDeclaration.Name);
		}

		protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			// Methods carrying a MethodSemantic annotation are written as getter-only properties
			// through Object.defineProperty.
			if (methodDeclaration.HasAnnotation<MethodSemantic>())
			{
				WritePropertyDeclaration(methodDeclaration);
				return;
			}

			Write("{0}.{1} = function ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			Write(" ");
			WriteBlockOf(methodDeclaration.Body, false);
			WriteLine(";");
			WriteLine();
		}

		private static string DeclaringTypeOf(EntityDeclaration node)
		{
			// Static and const members go on the constructor function itself; instance members go
			// on its prototype.
			return node.IsStatic() || node.IsConst() ? FullNameOf(node.DeclaringType()) : PrototypeOf(node.DeclaringType());
		}

		private void WritePropertyDeclaration(MethodDeclaration methodDeclaration)
		{
			Write("Object.defineProperty({0}, '{1}', ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
			BeginBlock();
			Write("get: function () ");
			WriteBlockOf(methodDeclaration.Body);
			// Keeps the closing brace on the same line so that ");" can follow it directly.
			EndBlock(false);
			WriteLine(");");
			WriteLine();
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			Write("{0}.{1} = ", DeclaringTypeOf(fieldDeclaration), fieldDeclaration.FieldName());

			// Only the first variable of the declaration is written; when it has no initializer,
			// the field is set to null.
			var initialization = fieldDeclaration.Variables.First().Initializer;
			if (!initialization.IsNull)
				initialization.AcceptVisitor(this);
			else
				Write("null");

			WriteLine(";");
			WriteLine();
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			Write(parameterDeclaration.Name);

			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			WriteType(composedType.BaseType);
			return null;
		}

		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			return null;
		}

		/// <summary>
		/// Unlike the base class, writes no trailing space when no newline is wanted.
		/// </summary>
		protected override void WriteBlockSuffix(bool newLine)
		{
			if(newLine) WriteLine();
		}

		/// <summary>
		/// JavaScript variables are untyped, so the declared type is dropped.
		/// </summary>
		protected override void WriteDeclaredType(AstType varType)
		{
			// do nothing
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			Write(identifierExpression.Identifier);

			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			Visit(memberReferenceExpression.Target);
			Write(".");
			Write(memberReferenceExpression.MemberName);
			return null;
		}
	}
}
