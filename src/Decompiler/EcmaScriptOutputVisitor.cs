/*
 * Turns a rewritten C# syntax tree into ECMAScript text. Every child goes through Visit, which
 * asks NeedsParentheses whether the node binds less tightly than its place in the parent needs,
 * and wraps it in parentheses if so; the Precedence enum and the PrecedenceOf overloads rank each
 * expression for that test. Nested statements go through WriteEmbeddedBlock, which leaves the
 * closing brace on its line so else, while, catch or a semicolon can follow. RawTextExpression
 * arguments are printed by swapping the shared Writer for a string buffer. Subclasses change
 * names, annotations and method headers through the virtual hooks, and a node with no printed form
 * throws through Unsupported.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Attribute = ICSharpCode.Decompiler.CSharp.Syntax.Attribute;

namespace cil2as.Decompiler
{
	/// <summary>
	/// Prints a rewritten syntax tree as ECMAScript: statements and expressions in the syntax that
	/// ActionScript and JavaScript share, casts and type annotations in ActionScript's form, and
	/// the namespace as an ActionScript package. Parentheses are written where the position of an
	/// expression in the tree needs them. A node with no ECMAScript form throws.
	/// </summary>
	class EcmaScriptOutputVisitor : CodeGenerator, IAstVisitor<object, object>, RawTextExpression.Visitor
	{
		/// <summary>
		/// Catch clauses need a variable in ECMAScript; one that has none gets this name, which
		/// no C# identifier can take.
		/// </summary>
		private const string UnnamedCatchVariable = "$exception";

		public EcmaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		public EcmaScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

		/// <summary>
		/// Operator precedence, lowest first. An anonymous function counts as an assignment, so it
		/// is parenthesized wherever it is called or its members read.
		/// </summary>
		private enum Precedence
		{
			/// <summary>
			/// NeedsParentheses compares these values with &lt; and &lt;=, so the declared order is
			/// the ranking itself; a new level must be inserted at its place in the order, not
			/// appended.
			/// </summary>
			Assignment,
			Conditional,
			LogicalOr,
			LogicalAnd,
			BitwiseOr,
			BitwiseXor,
			BitwiseAnd,
			Equality,
			Relational,
			/// <summary>
			/// Shift ranks above Relational, so "a &lt;&lt; b &lt; c" needs no parentheses but "(a
			/// &lt; b) &lt;&lt; c" does.
			/// </summary>
			Shift,
			Additive,
			Multiplicative,
			/// <summary>
			/// A negative number literal also ranks here, because it prints with a leading minus.
			/// </summary>
			Unary,
			Postfix,
			Primary
		}

		#region Writers used by the subclasses

		/// <summary>
		/// Children are visited through here rather than by calling AcceptVisitor directly, so that
		/// the parentheses check runs for every node. The data argument and the visitor's return
		/// value are both unused.
		/// </summary>
		protected void Visit(AstNode node)
		{
			var parenthesized = NeedsParentheses(node);
			if (parenthesized) Write("(");
			node.AcceptVisitor(this, null);
			if (parenthesized) Write(")");
		}

		/// <summary>
		/// Nodes are written back to back with no separator; each statement or member writes its
		/// own line ending.
		/// </summary>
		protected void Visit<T>(AstNodeCollection<T> nodes) where T : AstNode
		{
			foreach (var node in nodes)
				Visit(node);
		}

		/// <summary>
		/// A missing type is written as ActionScript's any type.
		/// </summary>
		protected void WriteType(AstType type)
		{
			// The syntax library represents an absent type by a null node, not by a null
			// reference, so IsNull is the test.
			if (type.IsNull)
				Write("*");
			else
				Visit(type);
		}

		protected void WriteBlockOf(IEnumerable<AstNode> members)
		{
			BeginBlock();
			foreach (var member in members)
				Visit(member);
			EndBlock();
		}

		/// <summary>
		/// The newLine flag goes straight to EndBlock; callers that must write more after the
		/// closing brace pass false.
		/// </summary>
		protected void WriteBlockOf(BlockStatement block, bool newLine = true)
		{
			BeginBlock();
			Visit(block.Statements);
			EndBlock(newLine);
		}

		protected void WriteCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			// Each element goes through Visit, so an element is parenthesized by the same rules as
			// any other child.
			WriteCommaSeparatedListOf(nodes, Visit);
		}

		protected void WriteParenthesizedCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			WriteParenthesizedCommaSeparatedListOf(nodes, Visit);
		}

		/// <summary>
		/// Used for fields: the type is annotated even when it is missing, in which case WriteType
		/// writes "*".
		/// </summary>
		protected void WriteVariable(VariableInitializer variable, AstType type)
		{
			WriteDeclaration("var ", NameFor(variable), type);
			WriteInitializer(variable);
		}

		protected void WriteInitializer(VariableInitializer variable)
		{
			// Without an initializer no " = " is written, and the variable keeps ActionScript's
			// default value.
			if (variable.Initializer.IsNull)
				return;
			Write(" = ");
			Visit(variable.Initializer);
		}

		protected void WriteDeclaration(string keyword, string name, AstType type)
		{
			Write(keyword);
			Write(name);
			WriteDeclaredType(type);
		}

		/// <summary>
		/// For a method Foo(int x) returning int this writes "function Foo(x: int): int {" followed
		/// by the body. The body goes through VisitBlockStatement, so it ends with a newline.
		/// Subclasses override it to add modifiers or change the header.
		/// </summary>
		protected virtual void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			Write("function ");
			Write(methodDeclaration.Name);
			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			WriteDeclaredType(methodDeclaration.ReturnType);
			Write(" ");
			Visit(methodDeclaration.Body);
		}

		/// <summary>
		/// Hook for renaming variables; WriteVariable, WriteVariables and VisitVariableInitializer
		/// all take names from here, so one override covers fields, locals and for-loop variables.
		/// </summary>
		protected virtual string NameFor(VariableInitializer variable)
		{
			return variable.Name;
		}

		/// <summary>
		/// Every declared type annotation passes through here: fields, locals, parameters, return
		/// types and catch types. Casts, as, is and new write their type through WriteType directly
		/// and are not affected by an override.
		/// </summary>
		protected virtual void WriteDeclaredType(AstType type)
		{
			Write(": ");
			WriteType(type);
		}

		#endregion

		#region Script-only nodes

		public void VisitListLiteralExpression(ListLiteralExpression listLiteralExpression)
		{
			// Prints the same as an array initializer.
			Write("[");
			WriteCommaSeparatedListOf(listLiteralExpression.Items);
			Write("]");
		}

		public void VisitObjectLiteralExpression(ObjectLiteralExpression objectLiteralExpression)
		{
			// Each slot prints itself; a NamedArgumentExpression slot gives "\"name\": value".
			Write("{");
			WriteCommaSeparatedListOf(objectLiteralExpression.Slots);
			Write("}");
		}

		/// <summary>
		/// The arguments are printed first and then put into the text by string.Format, so braces
		/// meant literally must be doubled in the format string.
		/// </summary>
		public void VisitRawTextExpression(RawTextExpression rawTextExpression)
		{
			// Example: the format string "{0}.call({1})" with arguments a and b gives "a.call(b)".
			// Each argument is printed separately by TextOf before formatting.
			Write(string.Format(rawTextExpression.FormatString, rawTextExpression.Arguments.Select(TextOf).ToArray()));
		}

		/// <summary>
		/// Writer is shared state, so it is swapped for a buffer and restored in finally; if
		/// printing an argument throws, later output still reaches the real writer. The buffer's
		/// writer starts at indent level zero, so a multi-line argument is not indented to match
		/// the surrounding text.
		/// </summary>
		private string TextOf(AstNode node)
		{
			var writer = Writer;
			var text = new StringWriter();
			Writer = new IndentedTextWriter(text, "\t");
			try
			{
				Visit(node);
			}
			finally
			{
				Writer = writer;
			}
			return text.ToString();
		}

		#endregion

		#region Expressions

		public virtual object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			// A null return type means no ": T" annotation is written; only a cast supplies one.
			WriteAnonymousMethod(anonymousMethodExpression, null);
			return null;
		}

		/// <summary>
		/// The return type is written only when one is given.
		/// </summary>
		private void WriteAnonymousMethod(AnonymousMethodExpression anonymousMethodExpression, AstType returnType)
		{
			Write("function ");
			WriteParenthesizedCommaSeparatedListOf(anonymousMethodExpression.Parameters);
			if (returnType != null)
				WriteDeclaredType(returnType);
			Write(" ");
			// The body ends with "}" on the same line, so a caller can continue with ")" or ";". A
			// parameter list (a: int, b) gives "function (a: int, b: *) {".
			WriteEmbeddedBlock(anonymousMethodExpression.Body);
		}

		public virtual object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			// With an initializer only the elements are written, so new int[] { 1, 2 } becomes an
			// array literal of 1 and 2, and any size argument is dropped.
			if (!arrayCreateExpression.Initializer.IsNull)
			{
				Visit(arrayCreateExpression.Initializer);
				return null;
			}
			// Only one size argument can be printed: new int[n] becomes "new Array(n)". No size,
			// or two or more sizes as in a multi-dimensional array, throws.
			if (arrayCreateExpression.Arguments.Count != 1)
				throw Unsupported(arrayCreateExpression);
			Write("new Array(");
			Visit(arrayCreateExpression.Arguments.Single());
			Write(")");
			return null;
		}

		public virtual object VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression, object data)
		{
			Write("[");
			WriteCommaSeparatedListOf(arrayInitializerExpression.Elements);
			Write("]");
			return null;
		}

		public virtual object VisitAsExpression(AsExpression asExpression, object data)
		{
			// A missing type gives "x as *".
			Visit(asExpression.Expression);
			Write(" as ");
			WriteType(asExpression.Type);
			return null;
		}

		public virtual object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			// Neither side is parenthesized, because NeedsParentheses has no rule for an
			// assignment parent; a = b = c is written as it stands and keeps its right-to-left
			// grouping.
			Visit(assignmentExpression.Left);
			Write(" ");
			Write(OperatorFor(assignmentExpression));
			Write(" ");
			Visit(assignmentExpression.Right);
			return null;
		}

		/// <summary>
		/// Every listed operator keeps the same spelling in ECMAScript; any other value throws with
		/// the operator's name in the message.
		/// </summary>
		private static string OperatorFor(AssignmentExpression assignmentExpression)
		{
			switch (assignmentExpression.Operator)
			{
				case AssignmentOperatorType.Assign: return "=";
				case AssignmentOperatorType.Add: return "+=";
				case AssignmentOperatorType.Subtract: return "-=";
				case AssignmentOperatorType.Multiply: return "*=";
				case AssignmentOperatorType.Divide: return "/=";
				case AssignmentOperatorType.Modulus: return "%=";
				case AssignmentOperatorType.ShiftLeft: return "<<=";
				case AssignmentOperatorType.ShiftRight: return ">>=";
				case AssignmentOperatorType.UnsignedShiftRight: return ">>>=";
				case AssignmentOperatorType.BitwiseAnd: return "&=";
				case AssignmentOperatorType.BitwiseOr: return "|=";
				case AssignmentOperatorType.ExclusiveOr: return "^=";
			}
			throw Unsupported(assignmentExpression, assignmentExpression.Operator);
		}

		public virtual object VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
		{
			// Both a base member access (base.Foo()) and the target of a base call print as
			// ECMAScript's super.
			Write("super");
			return null;
		}

		public virtual object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			// Parentheses come from Visit: for a * (b + c) the right side, Additive, ranks below
			// Multiplicative and is wrapped.
			Visit(binaryOperatorExpression.Left);
			Write(" ");
			Write(OperatorFor(binaryOperatorExpression));
			Write(" ");
			Visit(binaryOperatorExpression.Right);
			return null;
		}

		/// <summary>
		/// The "in" operator shares BinaryOperatorType with a value that InExpression defines; the
		/// switch would fail to compile if that value equalled a library operator, since case
		/// labels must differ.
		/// </summary>
		private static string OperatorFor(BinaryOperatorExpression binaryOperatorExpression)
		{
			switch (binaryOperatorExpression.Operator)
			{
				case BinaryOperatorType.BitwiseAnd: return "&";
				case BinaryOperatorType.BitwiseOr: return "|";
				case BinaryOperatorType.ConditionalAnd: return "&&";
				case BinaryOperatorType.ConditionalOr: return "||";
				case BinaryOperatorType.ExclusiveOr: return "^";
				case BinaryOperatorType.GreaterThan: return ">";
				case BinaryOperatorType.GreaterThanOrEqual: return ">=";
				case BinaryOperatorType.Equality: return "==";
				case BinaryOperatorType.InEquality: return "!=";
				case BinaryOperatorType.LessThan: return "<";
				case BinaryOperatorType.LessThanOrEqual: return "<=";
				case BinaryOperatorType.Add: return "+";
				case BinaryOperatorType.Subtract: return "-";
				case BinaryOperatorType.Multiply: return "*";
				case BinaryOperatorType.Divide: return "/";
				case BinaryOperatorType.Modulus: return "%";
				case BinaryOperatorType.ShiftLeft: return "<<";
				case BinaryOperatorType.ShiftRight: return ">>";
				case BinaryOperatorType.UnsignedShiftRight: return ">>>";
				case InExpression.InExpressionOperatorType: return "in";
			}
			throw Unsupported(binaryOperatorExpression, binaryOperatorExpression.Operator);
		}

		/// <summary>
		/// A cast is written as ActionScript's conversion call, T(x). A cast of an anonymous
		/// method gives the function its return type instead.
		/// </summary>
		public virtual object VisitCastExpression(CastExpression castExpression, object data)
		{
			// For a cast to T of an anonymous method the output is "function (...): T {...}"
			// rather than "T(function ...)", so the cast type becomes the function's declared
			// return type.
			var anonymousMethod = castExpression.Expression as AnonymousMethodExpression;
			if (anonymousMethod != null)
			{
				WriteAnonymousMethod(anonymousMethod, castExpression.Type);
				return null;
			}
			// An ordinary cast to int of x prints "int(x)"; PrecedenceOf ranks it as Primary since
			// it reads as a call.
			WriteType(castExpression.Type);
			Write("(");
			Visit(castExpression.Expression);
			Write(")");
			return null;
		}

		public virtual object VisitConditionalExpression(ConditionalExpression conditionalExpression, object data)
		{
			// The condition is wrapped when it is itself a conditional or lower, the two branches
			// only when they rank as assignments.
			Visit(conditionalExpression.Condition);
			Write(" ? ");
			Visit(conditionalExpression.TrueExpression);
			Write(" : ");
			Visit(conditionalExpression.FalseExpression);
			return null;
		}

		public virtual object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			Write(identifierExpression.Identifier);
			return null;
		}

		public virtual object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			// The target has the target role, so anything below Primary is wrapped: (a + b)[i].
			// All arguments share one pair of brackets.
			Visit(indexerExpression.Target);
			Write("[");
			WriteCommaSeparatedListOf(indexerExpression.Arguments);
			Write("]");
			return null;
		}

		public virtual object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			// The target is wrapped when it ranks below Primary, so an anonymous function being
			// called prints as "(function () {...})()".
			Visit(invocationExpression.Target);
			WriteParenthesizedCommaSeparatedListOf(invocationExpression.Arguments);
			return null;
		}

		public virtual object VisitIsExpression(IsExpression isExpression, object data)
		{
			// A missing type gives "x is *".
			Visit(isExpression.Expression);
			Write(" is ");
			WriteType(isExpression.Type);
			return null;
		}

		public virtual object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// The target is wrapped when below Primary or a number: 1.x becomes "(1).x" and a++.x
			// becomes "(a++).x".
			Visit(memberReferenceExpression.Target);
			Write(".");
			Write(memberReferenceExpression.MemberName);
			return null;
		}

		/// <summary>
		/// Written as an object literal slot, its name quoted, since a member name such as .ctor or
		/// IFoo.Bar is no identifier.
		/// </summary>
		public virtual object VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression, object data)
		{
			// The name is escaped by QuotedStringFor, so a quote or backslash in it is safe inside
			// the string.
			Write(QuotedStringFor(namedArgumentExpression.Name));
			Write(": ");
			Visit(namedArgumentExpression.Expression);
			return null;
		}

		public virtual object VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			Write("null");
			return null;
		}

		public virtual object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			// An object or collection initializer throws; only the constructor call itself can be
			// printed.
			if (!objectCreateExpression.Initializer.IsNull)
				throw Unsupported(objectCreateExpression.Initializer);
			Write("new ");
			// A generic type prints in ActionScript's form, e.g. "new List.<int>(a)".
			WriteType(objectCreateExpression.Type);
			WriteParenthesizedCommaSeparatedListOf(objectCreateExpression.Arguments);
			return null;
		}

		public virtual object VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression, object data)
		{
			// The inner expression's parent is this node, for which NeedsParentheses finds no
			// rule, so no second pair is added.
			Write("(");
			Visit(parenthesizedExpression.Expression);
			Write(")");
			return null;
		}

		public virtual object VisitPrimitiveExpression(PrimitiveExpression primitiveExpression, object data)
		{
			Write(LiteralFor(primitiveExpression));
			return null;
		}

		/// <summary>
		/// A char is written as its code, the value ECMAScript's charCodeAt gives.
		/// </summary>
		private static string LiteralFor(PrimitiveExpression primitiveExpression)
		{
			var value = primitiveExpression.Value;
			// A null value is a null literal and prints as "null".
			if (value == null)
				return "null";
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Boolean:
					// A bool must be lowered by hand, since bool.ToString gives "True" and
					// "False".
					return (bool) value ? "true" : "false";
				case TypeCode.String:
					return QuotedStringFor((string) value);
				case TypeCode.Char:
					// The value is unboxed as char first, since a boxed char cannot be unboxed as
					// int directly; 'A' gives "65".
					return ((int) (char) value).ToString(CultureInfo.InvariantCulture);
				case TypeCode.Single:
					// "R" gives a string that parses back to the same value: 0.1f prints "0.1".
					// With the invariant culture, infinities and NaN print as "Infinity",
					// "-Infinity" and "NaN", which ECMAScript reads as the same values.
					return ((float) value).ToString("R", CultureInfo.InvariantCulture);
				case TypeCode.Double:
					return ((double) value).ToString("R", CultureInfo.InvariantCulture);
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Decimal:
					// A null format gives the general form; the invariant culture keeps a '.'
					// decimal point and no group separators whatever the machine's culture.
					// Negative values start with '-', which PrecedenceOf checks for.
					return ((IFormattable) value).ToString(null, CultureInfo.InvariantCulture);
			}
			// Any other type code, such as DateTime or an object, throws.
			throw Unsupported(primitiveExpression);
		}

		private static string QuotedStringFor(string text)
		{
			// Example: the text a"b gives "a\"b", quotes included.
			var builder = new StringBuilder("\"");
			foreach (var c in text)
				builder.Append(EscapedCharFor(c));
			return builder.Append('"').ToString();
		}

		/// <summary>
		/// Everything outside printable ASCII is written as a \u escape.
		/// </summary>
		private static string EscapedCharFor(char c)
		{
			switch (c)
			{
				case '"': return "\\\"";
				case '\\': return "\\\\";
				case '\n': return "\\n";
				case '\r': return "\\r";
				case '\t': return "\\t";
				case '\b': return "\\b";
				case '\f': return "\\f";
			}
			if (c < ' ' || c > '~')
				return "\\u" + ((int) c).ToString("x4", CultureInfo.InvariantCulture);
			return c.ToString();
		}

		public virtual object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			Write("this");
			return null;
		}

		public virtual object VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression, object data)
		{
			// A type used as an expression, as in a static call, prints as the type name with its
			// type arguments.
			WriteType(typeReferenceExpression.Type);
			return null;
		}

		public virtual object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			// Only the two postfix forms put the operator after the operand; every other operator
			// goes through PrefixOperatorFor.
			switch (unaryOperatorExpression.Operator)
			{
				case UnaryOperatorType.PostIncrement:
					Visit(unaryOperatorExpression.Expression);
					Write("++");
					return null;
				case UnaryOperatorType.PostDecrement:
					Visit(unaryOperatorExpression.Expression);
					Write("--");
					return null;
			}
			Write(PrefixOperatorFor(unaryOperatorExpression));
			Visit(unaryOperatorExpression.Expression);
			return null;
		}

		/// <summary>
		/// Delete uses a value that DeleteExpression adds to the operator enum; its text ends in a
		/// space so "delete x" does not run together. Any other operator, such as Dereference or
		/// Await, throws.
		/// </summary>
		private static string PrefixOperatorFor(UnaryOperatorExpression unaryOperatorExpression)
		{
			switch (unaryOperatorExpression.Operator)
			{
				case UnaryOperatorType.Not: return "!";
				case UnaryOperatorType.BitNot: return "~";
				case UnaryOperatorType.Minus: return "-";
				case UnaryOperatorType.Plus: return "+";
				case UnaryOperatorType.Increment: return "++";
				case UnaryOperatorType.Decrement: return "--";
				case DeleteExpression.DeleteExpressionOperatorType: return "delete ";
			}
			throw Unsupported(unaryOperatorExpression, unaryOperatorExpression.Operator);
		}

		public virtual object VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression anonymousTypeCreateExpression, object data)
		{
			throw Unsupported(anonymousTypeCreateExpression);
		}

		/// <summary>
		/// Overflow checks have no printed form, so checked and unchecked throw rather than print
		/// the inner expression without them.
		/// </summary>
		public virtual object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			throw Unsupported(checkedExpression);
		}

		public virtual object VisitDeclarationExpression(DeclarationExpression declarationExpression, object data)
		{
			throw Unsupported(declarationExpression);
		}

		public virtual object VisitRecursivePatternExpression(RecursivePatternExpression recursivePatternExpression, object data)
		{
			throw Unsupported(recursivePatternExpression);
		}

		public virtual object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			throw Unsupported(defaultValueExpression);
		}

		/// <summary>
		/// A struct is an object here, and any other by-ref argument is a ByRef object by now, so
		/// ref and out pass what they hold.
		/// </summary>
		public virtual object VisitDirectionExpression(DirectionExpression directionExpression, object data)
		{
			// Example: Foo(ref x) prints "Foo(x)"; the ref and out keywords are dropped.
			Visit(directionExpression.Expression);
			return null;
		}

		public virtual object VisitInterpolatedStringExpression(InterpolatedStringExpression interpolatedStringExpression, object data)
		{
			throw Unsupported(interpolatedStringExpression);
		}

		public virtual object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
		{
			throw Unsupported(lambdaExpression);
		}

		public virtual object VisitNamedExpression(NamedExpression namedExpression, object data)
		{
			throw Unsupported(namedExpression);
		}

		public virtual object VisitOutVarDeclarationExpression(OutVarDeclarationExpression outVarDeclarationExpression, object data)
		{
			throw Unsupported(outVarDeclarationExpression);
		}

		public virtual object VisitPointerReferenceExpression(PointerReferenceExpression pointerReferenceExpression, object data)
		{
			throw Unsupported(pointerReferenceExpression);
		}

		public virtual object VisitSizeOfExpression(SizeOfExpression sizeOfExpression, object data)
		{
			throw Unsupported(sizeOfExpression);
		}

		public virtual object VisitStackAllocExpression(StackAllocExpression stackAllocExpression, object data)
		{
			throw Unsupported(stackAllocExpression);
		}

		public virtual object VisitThrowExpression(ThrowExpression throwExpression, object data)
		{
			throw Unsupported(throwExpression);
		}

		public virtual object VisitTupleExpression(TupleExpression tupleExpression, object data)
		{
			throw Unsupported(tupleExpression);
		}

		/// <summary>
		/// The steps leave typeof(T) where the class object itself is meant, so it is written as
		/// the type.
		/// </summary>
		public virtual object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			// Example: typeof(Foo) prints "Foo".
			WriteType(typeOfExpression.Type);
			return null;
		}

		public virtual object VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
		{
			throw Unsupported(uncheckedExpression);
		}

		public virtual object VisitUndocumentedExpression(UndocumentedExpression undocumentedExpression, object data)
		{
			throw Unsupported(undocumentedExpression);
		}

		public virtual object VisitWithInitializerExpression(WithInitializerExpression withInitializerExpression, object data)
		{
			throw Unsupported(withInitializerExpression);
		}

		public virtual object VisitSwitchExpression(SwitchExpression switchExpression, object data)
		{
			throw Unsupported(switchExpression);
		}

		public virtual object VisitSwitchExpressionSection(SwitchExpressionSection switchExpressionSection, object data)
		{
			throw Unsupported(switchExpressionSection);
		}

		public virtual object VisitQueryExpression(QueryExpression queryExpression, object data)
		{
			throw Unsupported(queryExpression);
		}

		public virtual object VisitQueryContinuationClause(QueryContinuationClause queryContinuationClause, object data)
		{
			throw Unsupported(queryContinuationClause);
		}

		public virtual object VisitQueryFromClause(QueryFromClause queryFromClause, object data)
		{
			throw Unsupported(queryFromClause);
		}

		public virtual object VisitQueryLetClause(QueryLetClause queryLetClause, object data)
		{
			throw Unsupported(queryLetClause);
		}

		public virtual object VisitQueryWhereClause(QueryWhereClause queryWhereClause, object data)
		{
			throw Unsupported(queryWhereClause);
		}

		public virtual object VisitQueryJoinClause(QueryJoinClause queryJoinClause, object data)
		{
			throw Unsupported(queryJoinClause);
		}

		public virtual object VisitQueryOrderClause(QueryOrderClause queryOrderClause, object data)
		{
			throw Unsupported(queryOrderClause);
		}

		public virtual object VisitQueryOrdering(QueryOrdering queryOrdering, object data)
		{
			throw Unsupported(queryOrdering);
		}

		public virtual object VisitQuerySelectClause(QuerySelectClause querySelectClause, object data)
		{
			throw Unsupported(querySelectClause);
		}

		public virtual object VisitQueryGroupClause(QueryGroupClause queryGroupClause, object data)
		{
			throw Unsupported(queryGroupClause);
		}

		#endregion

		#region Parentheses

		/// <summary>
		/// True when the expression binds less tightly than its place in the parent expression
		/// needs. Numbers read as member targets are parenthesized too, since "1.x" reads as a
		/// number.
		/// </summary>
		private static bool NeedsParentheses(AstNode node)
		{
			// Only an expression inside another expression can need parentheses; an expression
			// directly under a statement, such as a return value or an if condition, is never
			// wrapped.
			var expression = node as Expression;
			if (expression == null || !(expression.Parent is Expression))
				return false;

			var precedence = PrecedenceOf(expression);
			// Member access, call and indexer targets use this role. Example: "-1" read as a
			// target is a number and ranks as Unary, so it prints "(-1).x".
			if (expression.Role == Roles.TargetExpression)
				return precedence < Precedence.Primary || IsNumber(expression);

			var parent = expression.Parent;
			var unary = parent as UnaryOperatorExpression;
			// Example: -(a + b) wraps the Additive operand. A sign before an operand that also
			// starts with a sign is wrapped even at equal rank, so "-(-x)" and "+(++x)" keep their
			// meaning.
			if (unary != null)
				return precedence < PrecedenceOf(unary) || (IsSign(unary) && StartsWithSign(expression));

			var binary = parent as BinaryOperatorExpression;
			// Binary operators group left to right, so only the right side is wrapped at equal
			// rank: (a - b) - c prints "a - b - c", while a - (b - c) keeps its parentheses.
			if (binary != null)
				return expression.Role == BinaryOperatorExpression.LeftRole
					? precedence < PrecedenceOf(binary)
					: precedence <= PrecedenceOf(binary);

			// Conditionals group right to left: a conditional as the condition is wrapped, one in
			// a branch is not, so a ? b : c ? d : e stays flat.
			if (parent is ConditionalExpression)
				return expression.Role == ConditionalExpression.ConditionRole
					? precedence <= Precedence.Conditional
					: precedence < Precedence.Conditional;

			// Example: (a == b) is T keeps its parentheses since Equality ranks below Relational,
			// while a + b as T needs none.
			if (parent is IsExpression || parent is AsExpression)
				return precedence < Precedence.Relational;

			return false;
		}

		private static Precedence PrecedenceOf(Expression expression)
		{
			// An anonymous function ranks with assignments so it is wrapped wherever it is called,
			// read from or used as an operand.
			if (expression is AssignmentExpression || expression is AnonymousMethodExpression)
				return Precedence.Assignment;

			// A cast of an anonymous method prints as the function itself (see
			// VisitCastExpression), so it takes the function's rank.
			var cast = expression as CastExpression;
			if (cast != null && cast.Expression is AnonymousMethodExpression)
				return Precedence.Assignment;

			if (expression is ConditionalExpression)
				return Precedence.Conditional;

			var binary = expression as BinaryOperatorExpression;
			if (binary != null)
				return PrecedenceOf(binary);

			if (expression is IsExpression || expression is AsExpression)
				return Precedence.Relational;

			var unary = expression as UnaryOperatorExpression;
			if (unary != null)
				return PrecedenceOf(unary);

			// The literal is formatted here just to see its sign, so -5, -0.5 and
			// double.NegativeInfinity ("-Infinity") all rank as Unary.
			if (IsNumber(expression) && LiteralFor((PrimitiveExpression) expression).StartsWith('-'))
				return Precedence.Unary;

			// Everything else ranks as Primary, including an ordinary cast, which prints as the
			// call T(x).
			return Precedence.Primary;
		}

		private static Precedence PrecedenceOf(UnaryOperatorExpression unary)
		{
			// Delete and the other prefix operators share the Unary rank.
			return unary.Operator == UnaryOperatorType.PostIncrement || unary.Operator == UnaryOperatorType.PostDecrement
				? Precedence.Postfix
				: Precedence.Unary;
		}

		private static Precedence PrecedenceOf(BinaryOperatorExpression binary)
		{
			// ConditionalOr and any operator not listed fall to LogicalOr. An unlisted operator
			// only needs some rank, because Visit computes precedence before dispatching and
			// OperatorFor then throws for it.
			switch (binary.Operator)
			{
				case BinaryOperatorType.Multiply:
				case BinaryOperatorType.Divide:
				case BinaryOperatorType.Modulus:
					return Precedence.Multiplicative;
				case BinaryOperatorType.Add:
				case BinaryOperatorType.Subtract:
					return Precedence.Additive;
				case BinaryOperatorType.ShiftLeft:
				case BinaryOperatorType.ShiftRight:
				case BinaryOperatorType.UnsignedShiftRight:
					return Precedence.Shift;
				case BinaryOperatorType.GreaterThan:
				case BinaryOperatorType.GreaterThanOrEqual:
				case BinaryOperatorType.LessThan:
				case BinaryOperatorType.LessThanOrEqual:
				// "in" ranks with the other relational operators, as in ECMAScript.
				case InExpression.InExpressionOperatorType:
					return Precedence.Relational;
				case BinaryOperatorType.Equality:
				case BinaryOperatorType.InEquality:
					return Precedence.Equality;
				case BinaryOperatorType.BitwiseAnd:
					return Precedence.BitwiseAnd;
				case BinaryOperatorType.ExclusiveOr:
					return Precedence.BitwiseXor;
				case BinaryOperatorType.BitwiseOr:
					return Precedence.BitwiseOr;
				case BinaryOperatorType.ConditionalAnd:
					return Precedence.LogicalAnd;
			}
			return Precedence.LogicalOr;
		}

		/// <summary>
		/// A char counts as a number since LiteralFor prints its code; null, string and bool
		/// literals do not.
		/// </summary>
		private static bool IsNumber(Expression expression)
		{
			var primitive = expression as PrimitiveExpression;
			return primitive != null && primitive.Value != null && !(primitive.Value is string) && !(primitive.Value is bool);
		}

		private static bool IsSign(UnaryOperatorExpression unary)
		{
			return unary.Operator == UnaryOperatorType.Minus || unary.Operator == UnaryOperatorType.Plus;
		}

		/// <summary>
		/// Keeps "- -x" and "- --x" from being written as "--x" and "---x".
		/// </summary>
		private static bool StartsWithSign(Expression expression)
		{
			var unary = expression as UnaryOperatorExpression;
			if (unary != null)
				return IsSign(unary) || unary.Operator == UnaryOperatorType.Increment || unary.Operator == UnaryOperatorType.Decrement;
			// For any other operand a Unary rank means a leading sign: a negative literal.
			// Example: the literal -1 under unary minus prints "-(-1)".
			return PrecedenceOf(expression) == Precedence.Unary;
		}

		#endregion

		#region Statements

		public virtual object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			// A block visited on its own ends with a newline after its closing brace, as a method
			// body or a nested block needs.
			WriteBlockOf(blockStatement);
			return null;
		}

		/// <summary>
		/// Writes the statement between braces, a block by its statements, and leaves the
		/// closing brace on its line, so "else", "while" or ")" can follow it.
		/// </summary>
		private void WriteEmbeddedBlock(Statement statement)
		{
			// Dedent and "}" replace EndBlock so no newline follows. A single statement gets
			// braces too: if (a) b(); prints "if (a) {", the call on the next line, then "}".
			BeginBlock();
			var block = statement as BlockStatement;
			if (block != null)
				Visit(block.Statements);
			else
				Visit(statement);
			Dedent();
			Write("}");
		}

		public virtual object VisitBreakStatement(BreakStatement breakStatement, object data)
		{
			WriteLine("break;");
			return null;
		}

		public virtual object VisitContinueStatement(ContinueStatement continueStatement, object data)
		{
			WriteLine("continue;");
			return null;
		}

		public virtual object VisitDoWhileStatement(DoWhileStatement doWhileStatement, object data)
		{
			// The closing brace and " while (c);" share a line.
			Write("do ");
			WriteEmbeddedBlock(doWhileStatement.EmbeddedStatement);
			Write(" while (");
			Visit(doWhileStatement.Condition);
			WriteLine(");");
			return null;
		}

		public virtual object VisitEmptyStatement(EmptyStatement emptyStatement, object data)
		{
			// An empty statement prints a lone ";" on its own line.
			WriteLine(";");
			return null;
		}

		public virtual object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			// The expression's parent is a statement, so it is never wrapped.
			Visit(expressionStatement.Expression);
			WriteLine(";");
			return null;
		}

		public virtual object VisitForStatement(ForStatement forStatement, object data)
		{
			// Example: for (int i = 0; i < n; i++) prints "for (var i: int = 0; i < n; i++) {".
			// With no parts it prints "for (;;) {", since the spaces are written only before a
			// condition or iterators that exist.
			Write("for (");
			WriteCommaSeparatedListOf(forStatement.Initializers, WriteInline);
			Write(";");
			if (!forStatement.Condition.IsNull)
			{
				Write(" ");
				Visit(forStatement.Condition);
			}
			Write(";");
			if (forStatement.Iterators.Count > 0)
			{
				Write(" ");
				WriteCommaSeparatedListOf(forStatement.Iterators, WriteInline);
			}
			Write(") ");
			WriteEmbeddedBlock(forStatement.EmbeddedStatement);
			// The closing brace from WriteEmbeddedBlock is still open on its line, so the loop
			// ends the line here.
			WriteLine();
			return null;
		}

		/// <summary>
		/// Writes a for loop's initializer or iterator without its semicolon.
		/// </summary>
		private void WriteInline(Statement statement)
		{
			// Several variables in one declaration share a single "var", as in "var i: int = 0, j:
			// int = 0".
			var variables = statement as VariableDeclarationStatement;
			if (variables != null)
			{
				WriteVariables(variables);
				return;
			}
			var expressionStatement = statement as ExpressionStatement;
			// An initializer or iterator that is neither a declaration nor an expression statement
			// throws.
			if (expressionStatement == null)
				throw Unsupported(statement);
			Visit(expressionStatement.Expression);
		}

		public virtual object VisitIfElseStatement(IfElseStatement ifElseStatement, object data)
		{
			Write("if (");
			Visit(ifElseStatement.Condition);
			Write(") ");
			WriteEmbeddedBlock(ifElseStatement.TrueStatement);
			// With no else branch the closing brace ends the line here.
			if (ifElseStatement.FalseStatement.IsNull)
			{
				WriteLine();
				return null;
			}
			Write(" else ");
			// An else-if chain prints "} else if (...) {" without another level of braces; the
			// nested if ends the line itself, so no WriteLine follows.
			if (ifElseStatement.FalseStatement is IfElseStatement)
			{
				Visit(ifElseStatement.FalseStatement);
				return null;
			}
			WriteEmbeddedBlock(ifElseStatement.FalseStatement);
			WriteLine();
			return null;
		}

		public virtual object VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			// The label prints alone on its line, as "name:".
			WriteLine(labelStatement.Label + ":");
			return null;
		}

		public virtual object VisitReturnStatement(ReturnStatement returnStatement, object data)
		{
			Write("return");
			if (!returnStatement.Expression.IsNull)
			{
				Write(" ");
				Visit(returnStatement.Expression);
			}
			WriteLine(";");
			return null;
		}

		public virtual object VisitSwitchStatement(SwitchStatement switchStatement, object data)
		{
			Write("switch (");
			Visit(switchStatement.Expression);
			Write(") ");
			// Sections go between braces, one level deeper than "switch".
			BeginBlock();
			Visit(switchStatement.SwitchSections);
			EndBlock();
			return null;
		}

		public virtual object VisitSwitchSection(SwitchSection switchSection, object data)
		{
			// Case labels sit at the block's level and the statements one level deeper: case 1:
			// foo(); prints "case 1:" then the call indented on the next line.
			Visit(switchSection.CaseLabels);
			Indent();
			Visit(switchSection.Statements);
			Dedent();
			return null;
		}

		public virtual object VisitCaseLabel(CaseLabel caseLabel, object data)
		{
			// A label with no expression is the default label.
			if (caseLabel.Expression.IsNull)
			{
				WriteLine("default:");
				return null;
			}
			Write("case ");
			Visit(caseLabel.Expression);
			WriteLine(":");
			return null;
		}

		public virtual object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			// A bare rethrow, "throw;", has no operand, which ECMAScript's throw statement
			// requires, so it throws.
			if (throwStatement.Expression.IsNull)
				throw Unsupported(throwStatement);
			Write("throw ");
			Visit(throwStatement.Expression);
			WriteLine(";");
			return null;
		}

		public virtual object VisitTryCatchStatement(TryCatchStatement tryCatchStatement, object data)
		{
			// The try block, every catch and the finally share lines, each starting after the
			// previous closing brace, as in "} catch (e: Error) {".
			Write("try ");
			WriteEmbeddedBlock(tryCatchStatement.TryBlock);
			foreach (var catchClause in tryCatchStatement.CatchClauses)
			{
				Write(" ");
				Visit(catchClause);
			}
			if (!tryCatchStatement.FinallyBlock.IsNull)
			{
				Write(" finally ");
				WriteEmbeddedBlock(tryCatchStatement.FinallyBlock);
			}
			WriteLine();
			return null;
		}

		public virtual object VisitCatchClause(CatchClause catchClause, object data)
		{
			// An exception filter (a when clause) throws.
			if (!catchClause.Condition.IsNull)
				throw Unsupported(catchClause.Condition);
			Write("catch (");
			// A missing name becomes $exception, which ECMAScript accepts since identifiers may
			// contain '$'.
			Write(string.IsNullOrEmpty(catchClause.VariableName) ? UnnamedCatchVariable : catchClause.VariableName);
			// Unlike other declarations, a catch with no type gets no annotation at all rather
			// than ": *".
			if (!catchClause.Type.IsNull)
				WriteDeclaredType(catchClause.Type);
			Write(") ");
			WriteEmbeddedBlock(catchClause.Body);
			return null;
		}

		public virtual object VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement, object data)
		{
			WriteVariables(variableDeclarationStatement);
			WriteLine(";");
			return null;
		}

		private void WriteVariables(VariableDeclarationStatement variableDeclarationStatement)
		{
			Write("var ");
			// The declared type repeats for each variable: int a = 1, b; prints "var a: int = 1,
			// b: int".
			WriteCommaSeparatedListOf(variableDeclarationStatement.Variables, variable =>
			{
				Write(NameFor(variable));
				WriteDeclaredType(variableDeclarationStatement.Type);
				WriteInitializer(variable);
			});
		}

		public virtual object VisitWhileStatement(WhileStatement whileStatement, object data)
		{
			Write("while (");
			Visit(whileStatement.Condition);
			Write(") ");
			// The closing brace is left open and then ended by the WriteLine below.
			WriteEmbeddedBlock(whileStatement.EmbeddedStatement);
			WriteLine();
			return null;
		}

		public virtual object VisitCheckedStatement(CheckedStatement checkedStatement, object data)
		{
			throw Unsupported(checkedStatement);
		}

		public virtual object VisitFixedStatement(FixedStatement fixedStatement, object data)
		{
			throw Unsupported(fixedStatement);
		}

		/// <summary>
		/// A foreach has no printed form and throws.
		/// </summary>
		public virtual object VisitForeachStatement(ForeachStatement foreachStatement, object data)
		{
			throw Unsupported(foreachStatement);
		}

		public virtual object VisitGotoCaseStatement(GotoCaseStatement gotoCaseStatement, object data)
		{
			throw Unsupported(gotoCaseStatement);
		}

		public virtual object VisitGotoDefaultStatement(GotoDefaultStatement gotoDefaultStatement, object data)
		{
			throw Unsupported(gotoDefaultStatement);
		}

		public virtual object VisitGotoStatement(GotoStatement gotoStatement, object data)
		{
			// Goto in each form throws; labels themselves are printed by VisitLabelStatement.
			throw Unsupported(gotoStatement);
		}

		public virtual object VisitLockStatement(LockStatement lockStatement, object data)
		{
			throw Unsupported(lockStatement);
		}

		public virtual object VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
		{
			throw Unsupported(uncheckedStatement);
		}

		public virtual object VisitUnsafeStatement(UnsafeStatement unsafeStatement, object data)
		{
			throw Unsupported(unsafeStatement);
		}

		public virtual object VisitUsingStatement(UsingStatement usingStatement, object data)
		{
			throw Unsupported(usingStatement);
		}

		public virtual object VisitLocalFunctionDeclarationStatement(LocalFunctionDeclarationStatement localFunctionDeclarationStatement, object data)
		{
			throw Unsupported(localFunctionDeclarationStatement);
		}

		public virtual object VisitYieldBreakStatement(YieldBreakStatement yieldBreakStatement, object data)
		{
			throw Unsupported(yieldBreakStatement);
		}

		public virtual object VisitYieldReturnStatement(YieldReturnStatement yieldReturnStatement, object data)
		{
			throw Unsupported(yieldReturnStatement);
		}

		#endregion

		#region Declarations

		public virtual object VisitSyntaxTree(SyntaxTree syntaxTree, object data)
		{
			// Using declarations and namespaces print in tree order.
			Visit(syntaxTree.Members);
			return null;
		}

		/// <summary>
		/// An ActionScript package; the global namespace gives an unnamed one.
		/// </summary>
		public virtual object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			// Example: namespace A.B prints "package A.B {"; the global namespace prints "package
			// {".
			Write("package ");
			if (!string.IsNullOrEmpty(namespaceDeclaration.Name))
				Write(namespaceDeclaration.Name + " ");
			WriteBlockOf(namespaceDeclaration.Members);
			return null;
		}

		public virtual object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			// The namespace text is written as it stands: using Foo.Bar; prints "import Foo.Bar;".
			WriteLine("import " + usingDeclaration.Namespace + ";");
			return null;
		}

		public virtual object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Only the name is written; modifiers, base types and type parameters are left out.
			Write("class ");
			Write(typeDeclaration.Name);
			Write(" ");
			WriteBlockOf(typeDeclaration.Members);
			return null;
		}

		public virtual object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			// Each variable gets its own statement: int a = 1, b; prints "var a: int = 1;" and
			// "var b: int;" on two lines.
			foreach (var variable in fieldDeclaration.Variables)
			{
				WriteVariable(variable, fieldDeclaration.ReturnType);
				WriteLine(";");
			}
			return null;
		}

		public virtual object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			WriteMethodDeclaration(methodDeclaration);
			return null;
		}

		/// <summary>
		/// Written as an ActionScript constructor, named after the enclosing type, since the
		/// steps that add constructors leave their name empty. A static constructor or a
		/// constructor initializer has no such form.
		/// </summary>
		public virtual object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			// A static constructor throws, and so does a base(...) or this(...) call.
			if ((constructorDeclaration.Modifiers & Modifiers.Static) != 0)
				throw Unsupported(constructorDeclaration);
			if (!constructorDeclaration.Initializer.IsNull)
				throw Unsupported(constructorDeclaration.Initializer);
			// A blank line separates the constructor from the member before it.
			WriteLine();
			Write("public function ");
			// The name comes from the parent, which must be a TypeDeclaration; any other parent
			// makes the cast throw. Example: in class Point this prints "public function Point(x:
			// int, y: int) {".
			Write(((TypeDeclaration) constructorDeclaration.Parent).Name);
			WriteParenthesizedCommaSeparatedListOf(constructorDeclaration.Parameters);
			Write(" ");
			Visit(constructorDeclaration.Body);
			return null;
		}

		public virtual object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			// Example: int x = 0 prints "x: int = 0"; a missing type gives "x: *". Parameter
			// modifiers such as ref or params are not written.
			Write(parameterDeclaration.Name);
			WriteDeclaredType(parameterDeclaration.Type);
			if (!parameterDeclaration.DefaultExpression.IsNull)
			{
				Write(" = ");
				Visit(parameterDeclaration.DefaultExpression);
			}
			return null;
		}

		public virtual object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			// With no type at hand only the name and the initializer are written.
			Write(NameFor(variableInitializer));
			WriteInitializer(variableInitializer);
			return null;
		}

		public virtual object VisitAttribute(Attribute attribute, object data)
		{
			throw Unsupported(attribute);
		}

		public virtual object VisitAttributeSection(AttributeSection attributeSection, object data)
		{
			throw Unsupported(attributeSection);
		}

		public virtual object VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
		{
			throw Unsupported(delegateDeclaration);
		}

		public virtual object VisitUsingAliasDeclaration(UsingAliasDeclaration usingAliasDeclaration, object data)
		{
			throw Unsupported(usingAliasDeclaration);
		}

		public virtual object VisitExternAliasDeclaration(ExternAliasDeclaration externAliasDeclaration, object data)
		{
			throw Unsupported(externAliasDeclaration);
		}

		public virtual object VisitAccessor(Accessor accessor, object data)
		{
			throw Unsupported(accessor);
		}

		public virtual object VisitConstructorInitializer(ConstructorInitializer constructorInitializer, object data)
		{
			throw Unsupported(constructorInitializer);
		}

		public virtual object VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
		{
			throw Unsupported(destructorDeclaration);
		}

		public virtual object VisitEnumMemberDeclaration(EnumMemberDeclaration enumMemberDeclaration, object data)
		{
			throw Unsupported(enumMemberDeclaration);
		}

		public virtual object VisitEventDeclaration(EventDeclaration eventDeclaration, object data)
		{
			throw Unsupported(eventDeclaration);
		}

		public virtual object VisitCustomEventDeclaration(CustomEventDeclaration customEventDeclaration, object data)
		{
			throw Unsupported(customEventDeclaration);
		}

		/// <summary>
		/// Properties, indexers, events and operators throw; fields, methods and instance
		/// constructors are the only members printed.
		/// </summary>
		public virtual object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			throw Unsupported(indexerDeclaration);
		}

		public virtual object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			throw Unsupported(operatorDeclaration);
		}

		public virtual object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			throw Unsupported(propertyDeclaration);
		}

		public virtual object VisitFixedFieldDeclaration(FixedFieldDeclaration fixedFieldDeclaration, object data)
		{
			throw Unsupported(fixedFieldDeclaration);
		}

		public virtual object VisitFixedVariableInitializer(FixedVariableInitializer fixedVariableInitializer, object data)
		{
			throw Unsupported(fixedVariableInitializer);
		}

		public virtual object VisitExtensionDeclaration(ExtensionDeclaration extensionDeclaration, object data)
		{
			throw Unsupported(extensionDeclaration);
		}

		public virtual object VisitTypeParameterDeclaration(TypeParameterDeclaration typeParameterDeclaration, object data)
		{
			throw Unsupported(typeParameterDeclaration);
		}

		public virtual object VisitConstraint(Constraint constraint, object data)
		{
			throw Unsupported(constraint);
		}

		#endregion

		#region Types

		/// <summary>
		/// Type arguments are written in ActionScript's form, Name.&lt;T&gt;.
		/// </summary>
		public virtual object VisitSimpleType(SimpleType simpleType, object data)
		{
			// Example: List<int> prints "List.<int>".
			Write(simpleType.Identifier);
			WriteTypeArguments(simpleType.TypeArguments);
			return null;
		}

		public virtual object VisitMemberType(MemberType memberType, object data)
		{
			// Example: the member type A.B<T> prints "A.B.<T>".
			WriteType(memberType.Target);
			Write(".");
			Write(memberType.MemberName);
			WriteTypeArguments(memberType.TypeArguments);
			return null;
		}

		private void WriteTypeArguments(AstNodeCollection<AstType> typeArguments)
		{
			// No arguments, no ".<>": a plain name stays as it is.
			if (typeArguments.Count == 0)
				return;
			Write(".<");
			WriteCommaSeparatedListOf(typeArguments);
			Write(">");
		}

		public virtual object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			// The keyword text is written as it stands.
			Write(primitiveType.Keyword);
			return null;
		}

		public virtual object VisitComposedType(ComposedType composedType, object data)
		{
			// Only the base type prints, so an array, nullable or pointer marker is dropped: int[]
			// prints "int".
			WriteType(composedType.BaseType);
			return null;
		}

		public virtual object VisitTupleType(TupleAstType tupleType, object data)
		{
			throw Unsupported(tupleType);
		}

		public virtual object VisitTupleTypeElement(TupleTypeElement tupleTypeElement, object data)
		{
			throw Unsupported(tupleTypeElement);
		}

		public virtual object VisitFunctionPointerType(FunctionPointerAstType functionPointerType, object data)
		{
			throw Unsupported(functionPointerType);
		}

		public virtual object VisitInvocationType(InvocationAstType invocationType, object data)
		{
			throw Unsupported(invocationType);
		}

		/// <summary>
		/// VisitComposedType never visits array specifiers, so this is reached only when one is
		/// visited on its own.
		/// </summary>
		public virtual object VisitArraySpecifier(ArraySpecifier arraySpecifier, object data)
		{
			throw Unsupported(arraySpecifier);
		}

		#endregion

		#region Other nodes

		public virtual object VisitComment(Comment comment, object data)
		{
			// A single-line comment ends its line; any other kind prints inline as a block
			// comment, with no line break after it.
			if (comment.CommentType == CommentType.SingleLine)
				WriteLine("//" + comment.Content);
			else
				Write("/*" + comment.Content + "*/");
			return null;
		}

		public virtual object VisitIdentifier(Identifier identifier, object data)
		{
			Write(identifier.Name);
			return null;
		}

		/// <summary>
		/// Tokens print nothing; keywords and punctuation come from the Write calls in each
		/// visitor.
		/// </summary>
		public virtual object VisitCSharpTokenNode(CSharpTokenNode cSharpTokenNode, object data)
		{
			return null;
		}

		/// <summary>
		/// An absent child visited directly writes nothing.
		/// </summary>
		public virtual object VisitNullNode(AstNode nullNode, object data)
		{
			return null;
		}

		public virtual object VisitPreProcessorDirective(PreProcessorDirective preProcessorDirective, object data)
		{
			throw Unsupported(preProcessorDirective);
		}

		public virtual object VisitDocumentationReference(DocumentationReference documentationReference, object data)
		{
			throw Unsupported(documentationReference);
		}

		public virtual object VisitInterpolation(Interpolation interpolation, object data)
		{
			throw Unsupported(interpolation);
		}

		public virtual object VisitInterpolatedStringText(InterpolatedStringText interpolatedStringText, object data)
		{
			throw Unsupported(interpolatedStringText);
		}

		public virtual object VisitSingleVariableDesignation(SingleVariableDesignation singleVariableDesignation, object data)
		{
			throw Unsupported(singleVariableDesignation);
		}

		public virtual object VisitParenthesizedVariableDesignation(ParenthesizedVariableDesignation parenthesizedVariableDesignation, object data)
		{
			throw Unsupported(parenthesizedVariableDesignation);
		}

		public virtual object VisitErrorNode(AstNode errorNode, object data)
		{
			throw Unsupported(errorNode);
		}

		/// <summary>
		/// Pattern placeholders belong to pattern matching on trees and have no printed form.
		/// </summary>
		public virtual object VisitPatternPlaceholder(AstNode placeholder, ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching.Pattern pattern, object data)
		{
			throw Unsupported(placeholder);
		}

		#endregion

		/// <summary>
		/// The exception is returned, not thrown, so callers write "throw Unsupported(...)" and the
		/// compiler sees that the path ends even in methods that return a value. The message names
		/// the node's type, e.g. "LockStatement has no ECMAScript form".
		/// </summary>
		private static Exception Unsupported(AstNode node)
		{
			return Errors.NotSupported(node, node.GetType().Name + " has no ECMAScript form");
		}

		private static Exception Unsupported(AstNode node, object operatorType)
		{
			// The operator's enum name is part of the message: a pointer dereference gives
			// "UnaryOperatorExpression Dereference has no ECMAScript form".
			return Errors.NotSupported(node, node.GetType().Name + " " + operatorType + " has no ECMAScript form");
		}
	}
}
