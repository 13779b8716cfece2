using System;
using System.CodeDom.Compiler;
using System.Linq;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.ILAst;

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
		/// that is not an interface. An interface, which has none, gets the constructor function
		/// alone.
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
			WriteConstructorFunction(typeDeclaration, baseType);
			if (baseType == null)
				return null;
			Write(PrototypeOf(typeDeclaration));
			Write(" = Object.create(");
			WriteType(baseType);
			WriteLine(".prototype);");
			Write(PrototypeOf(typeDeclaration));
			Write(".constructor");
			Write(" = ");
			Write(FullNameOf(typeDeclaration));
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
		/// Null when the type lists no base class, including types whose base references cannot be
		/// resolved.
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
				.FirstOrDefault();
		}

		/// <summary>
		/// The constructor function of a class calls the base one, unless the constructor that the
		/// steps keep (enums, generic types) does, gives the new object its own values of the
		/// fields whose initializer makes an object, which on the prototype every instance would
		/// share, and then runs that constructor's body.
		/// </summary>
		private void WriteConstructorFunction(TypeDeclaration typeDeclaration, AstType baseType)
		{
			if (baseType == null)
			{
				WriteLine(" = function () { return this; };");
				return;
			}
			var constructor = typeDeclaration.Members.OfType<ConstructorDeclaration>().SingleOrDefault();
			Write(" = function ");
			WriteParenthesizedCommaSeparatedListOf(constructor == null ? Enumerable.Empty<AstNode>() : constructor.Parameters);
			Write(" ");
			BeginBlock();
			if (constructor == null || !constructor.Body.Descendants.OfType<InvocationExpression>().Any(i => i.Target is BaseReferenceExpression))
			{
				WriteType(baseType);
				WriteLine(".call(this);");
			}
			foreach (var field in typeDeclaration.Fields().Where(f => !f.IsStatic() && !f.IsConst() && f.HasInitializer() && !(f.Initializer() is PrimitiveExpression || f.Initializer() is NullReferenceExpression)))
			{
				Write("this.{0} = ", field.FieldName());
				Visit(field.Initializer());
				WriteLine(";");
			}
			if (constructor != null)
				Visit(constructor.Body.Statements);
			WriteLine("return this;");
			EndBlock(false);
			WriteLine(";");
		}

		/// <summary>
		/// Written as the constructor function by VisitTypeDeclaration.
		/// </summary>
		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			return null;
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
			// Methods carrying a MethodSemantic annotation are written as a property's getter or
			// setter through Object.defineProperty.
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
			// Configurable, so that the setter can be added to the property the getter defined.
			WriteLine("configurable: true,");
			Write(methodDeclaration.Annotation<MethodSemantic>() == MethodSemantic.Setter ? "set: function " : "get: function ");
			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			Write(" ");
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
			WriteOwnerOf(identifierExpression);
			Write(identifierExpression.Identifier);

			return null;
		}

		/// <summary>
		/// The steps that add members name the type's own members bare, as ActionScript's class
		/// scope allows; JavaScript needs the constructor function or this before them.
		/// </summary>
		private void WriteOwnerOf(IdentifierExpression identifierExpression)
		{
			var type = identifierExpression.GetParent<TypeDeclaration>();
			if (type == null || identifierExpression.HasAnnotation<ILVariable>())
				return;
			var member = type.Members.FirstOrDefault(m => NameOf(m) == identifierExpression.Identifier);
			if (member != null)
				Write(member.IsStatic() || member.IsConst() ? FullNameOf(type) + "." : "this.");
		}

		private static string NameOf(EntityDeclaration member)
		{
			var field = member as FieldDeclaration;
			return field != null ? field.FieldName() : member.Name;
		}

		/// <summary>
		/// JavaScript has no super: the base constructor function, or the method on the base
		/// prototype, is called on this.
		/// </summary>
		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var target = invocationExpression.Target;
			var coercion = target as IdentifierExpression;
			// ActionScript's Vector.<T>(e), which the steps write for a cast to an array, leaves the
			// array as it is, as other casts do.
			if (coercion != null && coercion.Identifier == "Vector" && coercion.TypeArguments.Count == 1)
			{
				Write("(");
				Visit(invocationExpression.Arguments.Single());
				Write(")");
				return null;
			}
			var method = target as MemberReferenceExpression;
			if (!(target is BaseReferenceExpression) && (method == null || !(method.Target is BaseReferenceExpression)))
				return base.VisitInvocationExpression(invocationExpression, data);
			var type = invocationExpression.GetParent<TypeDeclaration>();
			if (method == null)
				WriteType(BaseTypeOf(type));
			else
				Write("{0}.base.{1}", PrototypeOf(type), method.MemberName);
			Write(".call");
			WriteParenthesizedCommaSeparatedListOf(new AstNode[] { new ThisReferenceExpression() }.Concat(invocationExpression.Arguments));
			return null;
		}

		/// <summary>
		/// A cast to one of these converts the value, as in ActionScript; int and uint are the
		/// runtime's, the others JavaScript's own.
		/// </summary>
		private static readonly string[] Conversions = { "int", "uint", "Number", "String", "Boolean" };

		/// <summary>
		/// Any other cast leaves its operand as it is, and an anonymous method typed by a cast is
		/// the method alone.
		/// </summary>
		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			if (castExpression.Expression is AnonymousMethodExpression)
				return castExpression.Expression.AcceptVisitor(this, data);
			if (Conversions.Contains(KeywordOf(castExpression.Type)))
				return base.VisitCastExpression(castExpression, data);
			Write("(");
			Visit(castExpression.Expression);
			Write(")");
			return null;
		}

		public override object VisitIsExpression(IsExpression isExpression, object data)
		{
			WriteTypeTest(() => Visit(isExpression.Expression), isExpression.Type);
			return null;
		}

		/// <summary>
		/// The value is passed to a function that tests it, so that it is computed once.
		/// </summary>
		public override object VisitAsExpression(AsExpression asExpression, object data)
		{
			Write("(function ($value) { return ");
			WriteTypeTest(() => Write("$value"), asExpression.Type);
			Write(" ? $value : null; })(");
			Visit(asExpression.Expression);
			Write(")");
			return null;
		}

		/// <summary>
		/// An ActionScript closure finds the members of its object by scope; a JavaScript one in
		/// an instance member is bound to the object.
		/// </summary>
		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			base.VisitAnonymousMethodExpression(anonymousMethodExpression, data);
			var member = anonymousMethodExpression.GetParent<EntityDeclaration>();
			if (member != null && !member.IsStatic())
				Write(".bind(this)");
			return null;
		}

		/// <summary>
		/// A string, number or boolean value is no instance of a class in JavaScript; typeof tells
		/// it.
		/// </summary>
		private void WriteTypeTest(Action writeValue, AstType type)
		{
			var keyword = KeywordOf(type);
			var typeofName = keyword == "String" ? "string" : keyword == "Boolean" ? "boolean" : keyword == "int" || keyword == "uint" || keyword == "Number" ? "number" : null;
			if (typeofName == null)
			{
				writeValue();
				Write(" instanceof ");
				WriteType(type);
				return;
			}
			Write("(typeof ");
			writeValue();
			Write(" == \"{0}\")", typeofName);
		}

		/// <summary>
		/// JavaScript has one catch, of any value: the clauses become a chain of ifs on the type
		/// of what was caught, and what no clause takes is thrown again.
		/// </summary>
		public override object VisitCatchClause(CatchClause catchClause, object data)
		{
			var clauses = ((TryCatchStatement) catchClause.Parent).CatchClauses;
			if (catchClause == clauses.First())
			{
				Write("catch ($exception) ");
				BeginBlock();
			}
			else
				Write("else ");
			if (!catchClause.Type.IsNull)
			{
				Write("if ($exception instanceof ");
				WriteType(catchClause.Type);
				Write(") ");
			}
			BeginBlock();
			if (!string.IsNullOrEmpty(catchClause.VariableName))
				WriteLine("var {0} = $exception;", catchClause.VariableName);
			Visit(catchClause.Body.Statements);
			EndBlock(false);
			if (catchClause != clauses.Last())
				return null;
			if (!catchClause.Type.IsNull)
			{
				Write(" else ");
				BeginBlock();
				WriteLine("throw $exception;");
				EndBlock(false);
			}
			WriteLine();
			EndBlock(false);
			return null;
		}

		/// <summary>
		/// An array of a given length is filled as an ActionScript vector is: numbers with 0,
		/// booleans with false, anything else with null.
		/// </summary>
		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			base.VisitArrayCreateExpression(arrayCreateExpression, data);
			if (arrayCreateExpression.Initializer.IsNull)
				Write(".fill({0})", FillValueFor(arrayCreateExpression.Type));
			return null;
		}

		private static string FillValueFor(AstType elementType)
		{
			var keyword = KeywordOf(elementType);
			return keyword == "Boolean" ? "false" : keyword == "int" || keyword == "uint" || keyword == "Number" ? "0" : "null";
		}

		/// <summary>
		/// Null unless the type is one of ActionScript's own (int, Number, String...).
		/// </summary>
		private static string KeywordOf(AstType type)
		{
			var primitive = type as PrimitiveType;
			return primitive == null ? null : primitive.Keyword;
		}

		/// <summary>
		/// JavaScript has no type arguments; ActionScript's Vector, which the steps name for a
		/// list of values, is an Array.
		/// </summary>
		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			Write(simpleType.Identifier == "Vector" ? "Array" : simpleType.Identifier);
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
