/*
 * Builds small syntax trees by hand, prints them through ActionScriptTypeDeclarationWriter into a
 * string, and asserts that expected pieces of ActionScript appear in the text. Every tree is a
 * public type that InPackage hangs under namespace p inside a new SyntaxTree, so the writer always
 * receives a declaration with a parent package. ClassWith puts statements into method M of class
 * C. Printed strips the method-body indentation so expected text can start each statement at
 * column zero. The remaining helpers only shorten the building of identifiers, calls and binary
 * operations, and PipelineStepTests imports them statically.
 */
using System.CodeDom.Compiler;
using System.IO;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// Prints small trees through the ActionScript writer and checks the text.
	/// </summary>
	public class OutputVisitorTests
	{
		[Fact]
		public void ParenthesesAreWrittenWhereThePlaceOfAnExpressionNeedsThem()
		{
			// Each statement tests one rule. (a + b) * c keeps parentheses because the
			// lower-precedence addition is the left operand of a multiplication. a - b - c needs
			// none on the left because subtraction groups leftward, while a - (b - c) keeps them
			// on the right. Without parentheses, -(-x) would read as the decrement --x.
			// Assignments and conditionals used as operands are parenthesized, and so is a numeric
			// literal before a member access.
			var body = Printed(ClassWith(
				Statement(new BinaryOperatorExpression(Add("a", "b"), BinaryOperatorType.Multiply, Id("c"))),
				Statement(new BinaryOperatorExpression(Subtract("a", "b"), BinaryOperatorType.Subtract, Id("c"))),
				Statement(new BinaryOperatorExpression(Id("a"), BinaryOperatorType.Subtract, Subtract("b", "c"))),
				Statement(new UnaryOperatorExpression(UnaryOperatorType.Minus, new UnaryOperatorExpression(UnaryOperatorType.Minus, Id("x")))),
				Statement(new UnaryOperatorExpression(UnaryOperatorType.Not, new BinaryOperatorExpression(Id("a"), BinaryOperatorType.ConditionalAnd, Id("b")))),
				Statement(new MemberReferenceExpression(new AssignmentExpression(Id("a"), Id("b")), "c")),
				Statement(new InvocationExpression(new MemberReferenceExpression(new PrimitiveExpression(1), "toString"))),
				Statement(new ConditionalExpression(new ConditionalExpression(Id("a"), Id("b"), Id("c")), Id("d"), new AssignmentExpression(Id("e"), Id("f"))))));

			// The expected text starts and ends with a newline, so each statement must fill a
			// whole line. (1).toString() keeps its parentheses because 1.toString() would lex the
			// dot as part of the number.
			Assert.Contains("\n(a + b) * c;\na - b - c;\na - (b - c);\n-(-x);\n!(a && b);\n(a = b).c;\n(1).toString();\n(a ? b : c) ? d : (e = f);\n", body);
		}

		[Fact]
		public void StringsAreQuotedWithEscapesForQuotesBackslashesControlsAndNonAscii()
		{
			// The literal holds a double quote, a backslash, a newline, a tab, é and the control
			// character U+0001.
			var body = Printed(ClassWith(Statement(new AssignmentExpression(Id("s"), new PrimitiveExpression("\"q\" \\ \n\t é \u0001")))));

			Assert.Contains("s = \"\\\"q\\\" \\\\ \\n\\t \\u00e9 \\u0001\";", body);
		}

		[Fact]
		public void SwitchSectionsIndentTheirStatementsUnderTheirLabels()
		{
			var switchStatement = new SwitchStatement { Expression = Id("x") };
			// The first section has two labels that share one list of statements.
			switchStatement.SwitchSections.Add(new SwitchSection
			{
				CaseLabels = { new CaseLabel(new PrimitiveExpression(1)), new CaseLabel(new PrimitiveExpression(2)) },
				Statements = { Statement(new AssignmentExpression(Id("y"), new PrimitiveExpression(1))), new BreakStatement() }
			});
			// A CaseLabel built without an expression is the default label.
			switchStatement.SwitchSections.Add(new SwitchSection { CaseLabels = { new CaseLabel() }, Statements = { new ReturnStatement() } });

			var body = Printed(ClassWith(switchStatement));

			// After Printed strips the indentation, labels sit one tab inside the switch and their
			// statements sit two tabs inside it.
			Assert.Contains("\nswitch (x) {\n\tcase 1:\n\tcase 2:\n\t\ty = 1;\n\t\tbreak;\n\tdefault:\n\t\treturn;\n}\n", body);
		}

		[Fact]
		public void TryCatchFinallyNamesAnUnnamedCatchVariable()
		{
			// The second catch clause has neither a type nor a variable name.
			var tryCatch = new TryCatchStatement
			{
				TryBlock = new BlockStatement { Statement(Call("f")) },
				CatchClauses =
				{
					new CatchClause { Type = new SimpleType("Error"), VariableName = "e", Body = new BlockStatement { Statement(Call("g")) } },
					new CatchClause { Body = new BlockStatement() }
				},
				FinallyBlock = new BlockStatement { Statement(Call("h")) }
			};

			var body = Printed(ClassWith(tryCatch));

			// A typed clause is written as name: Type. The untyped clause gets the generated name
			// $exception and no type annotation.
			Assert.Contains("\ntry {\n\tf();\n} catch (e: Error) {\n\tg();\n} catch ($exception) {\n} finally {\n\th();\n}\n", body);
		}

		[Fact]
		public void ClassHeaderExtendsAClassAndImplementsInterfaces()
		{
			// The types are read from the sample assembly with Cecil, so each base-type reference
			// can carry a real TypeDefinition.
			var module = ModuleDefinition.ReadModule(Converter.SampleAssembly);
			var baseClass = module.GetType("Sample.Steps.BaseNamed");
			var anInterface = module.GetType("Sample.Steps.INamed2");

			// Both BaseNamed and INamed2 arrive as plain SimpleTypes built from names, so only
			// their annotations tell the class apart from the interface. A class base goes after
			// extends and the interface goes after implements. An interface's base interface goes
			// after extends.
			Assert.Contains("public class Named extends BaseNamed implements INamed2 {", Printed(Declaration("Named", ClassType.Class, baseClass, anInterface)));
			Assert.Contains("public class Only implements INamed2 {", Printed(Declaration("Only", ClassType.Class, anInterface)));
			Assert.Contains("public interface INamed3 extends INamed2 {", Printed(Declaration("INamed3", ClassType.Interface, anInterface)));
		}

		static TypeDeclaration Declaration(string name, ClassType classType, params TypeDefinition[] baseTypes)
		{
			var declaration = new TypeDeclaration { Name = name, ClassType = classType, Modifiers = Modifiers.Public };
			foreach (var baseType in baseTypes)
			{
				var reference = new SimpleType(baseType.Name);
				// The annotation links the name-only reference to the Cecil type it stands for.
				reference.AddAnnotation((TypeReference) baseType);
				declaration.BaseTypes.Add(reference);
			}
			return InPackage(declaration);
		}

		/// <summary>
		/// public class C { public function M(): void { statements } } in package p.
		/// </summary>
		internal static TypeDeclaration ClassWith(params Statement[] statements)
		{
			var body = new BlockStatement();
			body.Statements.AddRange(statements);
			var method = new MethodDeclaration { Name = "M", Modifiers = Modifiers.Public, ReturnType = new PrimitiveType("void"), Body = body };
			// Wrapping the type in a package means type.Parent is the namespace and
			// type.Parent.Parent is the SyntaxTree. PipelineStepTests.PrintedAfter relies on this.
			return InPackage(new TypeDeclaration { Name = "C", Modifiers = Modifiers.Public, Members = { method } });
		}

		/// <summary>
		/// Returns the declaration itself, not the tree, so callers reach the namespace and the
		/// tree through Parent links.
		/// </summary>
		static TypeDeclaration InPackage(TypeDeclaration declaration)
		{
			var tree = new SyntaxTree();
			tree.AddChild(new NamespaceDeclaration { Name = "p", Members = { declaration } }, SyntaxTree.MemberRole);
			return declaration;
		}

		/// <summary>
		/// The text of the package, with the statements of a method body moved to the line start.
		/// </summary>
		internal static string Printed(TypeDeclaration declaration)
		{
			// StringWriter uses Environment.NewLine by default. Setting "\n" makes the output
			// match the expected strings on every platform.
			var text = new StringWriter { NewLine = "\n" };
			new ActionScriptTypeDeclarationWriter().WriteTo(new IndentedTextWriter(text, "\t"), declaration);
			// Method-body statements sit three tabs deep: package, class, method. Exactly three
			// tabs are removed after each newline, so deeper lines keep the extra tabs. For
			// example, "\n\t\t\t\tcase 1:" becomes "\n\tcase 1:". Lines with fewer tabs are
			// unchanged.
			return text.ToString().Replace("\n\t\t\t", "\n");
		}

		internal static Statement Statement(Expression expression)
		{
			return new ExpressionStatement(expression);
		}

		internal static IdentifierExpression Id(string name)
		{
			return new IdentifierExpression(name);
		}

		/// <summary>
		/// Add and Subtract build operands for the precedence test, with identifiers on both sides.
		/// </summary>
		static Expression Add(string left, string right)
		{
			return new BinaryOperatorExpression(Id(left), BinaryOperatorType.Add, Id(right));
		}

		static Expression Subtract(string left, string right)
		{
			return new BinaryOperatorExpression(Id(left), BinaryOperatorType.Subtract, Id(right));
		}

		static Expression Call(string name)
		{
			return new InvocationExpression(Id(name));
		}
	}
}
