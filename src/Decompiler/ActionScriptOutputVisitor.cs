/*
 * Specializes the ECMAScript output visitor to print ActionScript 3 syntax. It writes class and
 * interface headers with extends and implements clauses, modifier keywords, and types after a
 * colon. Arrays become Vector.<T>, and methods annotated with a MethodSemantic become get or set
 * accessors. Because CollapseNameSpaces is fixed to true, namespace-qualified members and
 * references are written as prefix_name instead of using a namespace keyword or the ns::name form.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler
{
	class ActionScriptOutputVisitor : EcmaScriptOutputVisitor
	{
		public ActionScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		public ActionScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

		private void WriteBaseTypes(System.Collections.Generic.IEnumerable<AstType> baseTypes)
		{
			// The first base type becomes "extends" only when it is not an interface; the rest, or
			// the whole list when the first is an interface, go to "implements". Example: Base,
			// IFoo, IBar yields "extends Base implements IFoo, IBar ".
			var firstBaseType = baseTypes.FirstOrDefault();
			if(firstBaseType == null) return;
			if(!firstBaseType.IsInterface())
			{
				WriteExtends(firstBaseType);
				WriteImplements(baseTypes.Skip(1));
			} 
			else
			{
				WriteImplements(baseTypes);
			}
		}

		private void WriteImplements(System.Collections.Generic.IEnumerable<AstType> interfaces)
		{
			WriteBaseTypes(interfaces, "implements ");
		}

		private void WriteBaseTypes(System.Collections.Generic.IEnumerable<AstType> interfaces, string implementsOrExtends)
		{
			// An empty list writes nothing, so no dangling keyword appears.
			if(!interfaces.Any()) return;
			Write(implementsOrExtends);
			WriteCommaSeparatedListOf(interfaces);
			Write(" ");
		}

		private void WriteExtends(AstType baseType)
		{
			Write("extends ");
			Visit(baseType);
			Write(" ");
		}

		private void WriteConst(VariableInitializer variable, AstType type)
		{
			WriteDeclaration("const ", variable.Name, type);
			WriteInitializer(variable);
		}

		private void WriteSealedAsFinal(EntityDeclaration node)
		{
			if (node.IsSealed()) Write("final ");
		}
		
		private void WriteAccessibility(EntityDeclaration node)
		{
			// With CollapseNameSpaces true this branch never runs. Members then get only private
			// or public, and anything IsPrivate does not report as private is written public.
			if (!CollapseNameSpaces)
			{
				var namespace_ = node.Namespace();
				if (namespace_ != null)
				{
					Write(namespace_.Name);
					Write(" ");
					return;
				}
			}
			Write(node.IsPrivate() ? "private " : "public ");
		}

		protected bool CollapseNameSpaces
		{
			// Fixed true: it selects prefix_name naming in NameFor and WriteNamespaceOf and skips
			// namespace accessibility in WriteAccessibility.
			get { return true; }
		}

		private void WriteVectorType(AstType type)
		{
			VectorBegin();
			WriteType(type);
			VectorEnd();
		}

		private void VectorEnd()
		{
			Write(">");
		}

		private void VectorBegin()
		{
			Write("Vector.<");
		}

		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			// With an initializer, Vector.<T>(initializer) is written without "new", as a
			// conversion call. Otherwise exactly one size argument is required and "new
			// Vector.<T>(size)" is written; any other count throws InvalidOperationException.
			if (!arrayCreateExpression.Initializer.IsNull)
			{
				WriteVectorType(arrayCreateExpression.Type);
				Write("(");
				Visit(arrayCreateExpression.Initializer);
				Write(")");
				return null;
			}
			if (arrayCreateExpression.Arguments.Count != 1) throw new System.InvalidOperationException();
			Write("new ");
			WriteVectorType(arrayCreateExpression.Type);
			Write("(");
			Visit(arrayCreateExpression.Arguments.Single());
			Write(")");
			return null;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			WriteLine();
			WriteModifiers(typeDeclaration);
			var isInterface = typeDeclaration.IsInterface();
			Write(isInterface ? "interface " : "class ");
			Write(typeDeclaration.Name);
			Write(" ");
			// Interfaces put all bases after "extends", while classes split them into extends and
			// implements through the single-argument overload.
			if (isInterface)
				WriteBaseTypes(typeDeclaration.BaseTypes, "extends ");
			else
				WriteBaseTypes(typeDeclaration.BaseTypes);
			WriteBlockOf(typeDeclaration.Members);
			return null;
		}

		private void WriteModifiers(EntityDeclaration node)
		{
			if (node.IsOverride()) Write("override ");
			WriteAccessibility(node);
			if (node.IsStatic()) Write("static ");
			WriteSealedAsFinal(node);
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			WriteLine();
			WriteModifiers(fieldDeclaration);
			// Single throws unless the declaration holds exactly one variable.
			var variable = fieldDeclaration.Variables.Single();
			if (fieldDeclaration.IsConst())
			{
				// C# constants are implicitly static, so "static" is written explicitly before
				// "const".
				Write("static ");
				WriteConst(variable, fieldDeclaration.ReturnType);
			}
			else
			{
				WriteVariable(variable, fieldDeclaration.ReturnType);
			}
			WriteLine(";");
			return null;
		}

		protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			var isInterface = methodDeclaration.DeclaringType().IsInterface();
			WriteLine();
			// Interface methods get no modifiers and end with ";" instead of a body.
			if (!isInterface) WriteModifiers(methodDeclaration);

			Write("function ");

			WriteMethodSemantic(methodDeclaration);

			Write(NameFor(methodDeclaration));

			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			WriteDeclaredType(methodDeclaration.ReturnType);
			if (isInterface)
				WriteLine(";");
			else
			{
				Write(" ");
				Visit(methodDeclaration.Body);
			}
		}

		string NameFor(MethodDeclaration methodDeclaration)
		{
			if (!CollapseNameSpaces) return methodDeclaration.Name;
			var ns = methodDeclaration.Namespace();
			// Example: method Foo whose namespace is named "ns" prints as ns_Foo; without a
			// namespace the plain name is kept.
			var prefix = ns != null ? ns.Name + "_" : string.Empty;
			return prefix + methodDeclaration.Name;
		}

		protected override string NameFor(VariableInitializer variable)
		{
			if (!CollapseNameSpaces) return variable.Name;
			// The namespace is looked up on the variable's parent declaration, not on the variable
			// itself.
			var ns = variable.Parent.Namespace();
			var prefix = ns != null ? ns.Name + "_" : string.Empty;
			return prefix + variable.Name;
		}

		private void WriteMethodSemantic(MethodDeclaration methodDeclaration)
		{
			var semantic = methodDeclaration.Annotation<MethodSemantic>();
			if (semantic == MethodSemantic.Getter) Write("get ");
			if (semantic == MethodSemantic.Setter) Write("set ");
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			var arraySpecifiersCount = composedType.ArraySpecifiers.Count;
			// Each rank specifier adds one Vector nesting, so two specifiers around T give
			// Vector.<Vector.<T>>; a single specifier such as [,] gives one level.
			for (var i = 0; i < arraySpecifiersCount; ++i)
				VectorBegin();
			WriteType(composedType.BaseType);
			for (var i = 0; i < arraySpecifiersCount; ++i)
				VectorEnd();
			return null;
		}

		protected override void WriteDeclaredType(AstType varType)
		{
			Write(": ");
			WriteType(varType);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			WriteNamespaceOf(identifierExpression);
			Write(identifierExpression.Identifier);
			var typeArguments = identifierExpression.TypeArguments;
			if (typeArguments.Count > 0)
			{
				// Generic arguments use ActionScript's dot-angle syntax, e.g. Foo.<A, B>.
				Write(".<");
				WriteCommaSeparatedListOf(typeArguments);
				Write(">");
			}
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			Visit(memberReferenceExpression.Target);
			Write(".");
			WriteNamespaceOf(memberReferenceExpression);
			Write(memberReferenceExpression.MemberName);
			return null;
		}

		void WriteNamespaceOf(AbstractAnnotatable node)
		{
			var ns = node.Namespace();
			if (ns == null) return;
			Write(ns.Name);
			// Joining with "_" keeps references matching the prefixed names that NameFor writes at
			// the declarations.
			Write(CollapseNameSpaces ? "_" : "::");
		}
	}
}
