/*
 * Runs the converter once over a fixed list of Sample.Steps types and checks each generated
 * ActionScript file for the text one pipeline step should leave. Where a step's input cannot be
 * obtained that way, a test builds a tree with the helpers imported from OutputVisitorTests, runs
 * a single transform on it directly, and prints it. All file-based tests share one lazy
 * conversion. The first test that reads a file pays for the run, and every later test reuses its
 * Converter. Tree-based tests are independent of that run and of each other.
 */
using System;
using System.IO;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Xunit;
using static cil2as.Tests.OutputVisitorTests;

namespace cil2as.Tests
{
	/// <summary>
	/// The rules of the pipeline's steps, shown on the classes of Sample.Steps as the program
	/// converts them, or on a small tree where the decompiler never writes the step's input.
	/// </summary>
	public class PipelineStepTests
	{
		/// <summary>
		/// Converted can only read files produced by this one run, so every name passed to it must
		/// come from this list. A generic name keeps its backtick here, while the file name uses a
		/// dollar sign: Cache`1 is read back as Cache$1.
		/// </summary>
		static readonly string[] Types = { "Publisher", "Lambdas", "INamed2", "BaseNamed", "Named", "Arrays", "IntegerMath", "Dynamic", "Statics", "Checked", "Fallbacks", "Counting", "Mappings", "Cache`1", "Storeys" };

		/// <summary>
		/// Lazy runs the conversion only on the first Value read. The argument becomes
		/// --types:Sample.Steps.Publisher,Sample.Steps.Lambdas,… with one prefixed name per entry
		/// of Types.
		/// </summary>
		static readonly Lazy<Converter> Conversion = new Lazy<Converter>(() => Converter.RunOnSample("--types:" + string.Join(",", Types.Select(t => "Sample.Steps." + t))));

		static string Converted(string type)
		{
			// The path mirrors the namespace: "Named" maps to Sample/Steps/Named.as.
			return Conversion.Value.File("Sample/Steps/" + type + ".as");
		}

		[Fact]
		public void CompoundAssignmentsBecomeAssignmentsWithTheTargetEvaluatedOnce()
		{
			var file = Converted("Publisher");

			Assert.Contains("this.Publisher_add_Changed_EventHandler(handler);", file);
			// Next() could have side effects, so its result is stored once in the temporary _0
			// before the remove accessor is called on it. The add on this needs no temporary.
			Assert.Contains("var _0: Publisher;\n\t\t\t(_0 = this.Publisher_Next()).Publisher_remove_Changed_EventHandler(handler);", file);
		}

		[Fact]
		public void AnonymousMethodsGetTheReturnTypeOfTheirDelegate()
		{
			// The lambda y => y * 2 has no written return type; int comes from Func<int, int>.
			Assert.Contains("= function (y: int): int {", Converted("Lambdas"));
		}

		[Fact]
		public void InterfaceMembersImplementedByTheBaseClassGetForwarders()
		{
			var file = Converted("Named");

			// Named declares no members. Its interface members become forwarders named after
			// INamed2 that reach the inherited members under their BaseNamed-prefixed names. The
			// property becomes a getter and the method becomes a call.
			Assert.Contains("public function get INamed2_Name(): String {\n\t\t\treturn this.BaseNamed_Name;", file);
			Assert.Contains("public function INamed2_Id(): int {\n\t\t\treturn this.BaseNamed_Id();", file);
		}

		[Fact]
		public void AVariableDeclaredAgainInAFunctionIsRenamedEarlyAndAssignedLate()
		{
			// UniquifyLocalVariables renames the second declaration to x_0 and its uses with it.
			// EraseDuplicatedVariables keeps the name and turns the second declaration into the
			// assignment x = 2.
			Assert.Contains("{\n\tvar x: int = 1;\n\tf(x);\n}\n{\n\tvar x_0: int = 2;\n\tf(x_0);\n}", PrintedAfter(new UniquifyLocalVariables()));
			Assert.Contains("{\n\tvar x: int = 1;\n\tf(x);\n}\n{\n\tx = 2;\n\tf(x);\n}", PrintedAfter(new EraseDuplicatedVariables()));
		}

		/// <summary>
		/// { var x: int = 1; f(x); } { var x: int = 2; f(x); } in one method.
		/// </summary>
		static string PrintedAfter(IAstTransform step)
		{
			var type = ClassWith(BlockDeclaringX(1), BlockDeclaringX(2));
			// type.Parent.Parent is the SyntaxTree made by InPackage, so the step sees the whole
			// tree rather than only the class.
			step.Run(type.Parent.Parent);
			return Printed(type);
		}

		static BlockStatement BlockDeclaringX(int value)
		{
			return new BlockStatement
			{
				new VariableDeclarationStatement(new PrimitiveType("int"), "x", new PrimitiveExpression(value)),
				Statement(new InvocationExpression(Id("f"), Id("x")))
			};
		}

		/// <summary>
		/// a + b > c, each operator with its decimal method (the decompiler writes such calls as calls).
		/// </summary>
		[Fact]
		public void OperatorsWithAMethodBecomeCallsOnTheDeclaringTypeInnerOnesToo()
		{
			// mscorlib from the reference folder supplies real op_Addition and op_GreaterThan
			// definitions to annotate the operators with.
			var decimalType = ModuleDefinition.ReadModule(Path.Combine(Converter.ReferenceFolder, "mscorlib.dll")).GetType("System.Decimal");
			// The annotation goes on the inner sum as well, so the test shows that nested
			// operators are rewritten, not only the outermost one.
			var sum = new BinaryOperatorExpression(Id("a"), BinaryOperatorType.Add, Id("b")).WithAnnotation(decimalType.Methods.First(m => m.Name == "op_Addition"));
			var type = ClassWith(Statement(new BinaryOperatorExpression(sum, BinaryOperatorType.GreaterThan, Id("c")).WithAnnotation(decimalType.Methods.First(m => m.Name == "op_GreaterThan"))));

			new RecoverOperatorMethods().Run(type);

			// Each call is written on Decimal, the type that declares the operator method, with
			// the inner call as its first argument.
			Assert.Contains("\nDecimal.op_GreaterThan(Decimal.op_Addition(a, b), c);\n", Printed(type));
		}

		/// <summary>
		/// package Sample { class Shape { class Corner {} var named: BaseNamed; } } (the pipeline moves
		/// nested classes out before these steps).
		/// </summary>
		[Fact]
		public void ClassesNestedInAClassAreVisitedAndTheMembersAfterThemBelongToTheClassAgain()
		{
			var resolver = new DefaultAssemblyResolver();
			resolver.AddSearchDirectory(Converter.ReferenceFolder);
			// The resolver lets Cecil resolve references from the sample assembly against the
			// reference folder.
			var module = ModuleDefinition.ReadModule(Converter.SampleAssembly, new ReaderParameters { AssemblyResolver = resolver });
			// Cecil writes nested type names with a slash, so Sample.Shape/Corner is Corner inside
			// Shape.
			var corner = new TypeDeclaration { Name = "Corner" }.WithAnnotation(module.GetType("Sample.Shape/Corner"));
			var named = new FieldDeclaration { ReturnType = new SimpleType("BaseNamed").WithAnnotation(module.GetType("Sample.Steps.BaseNamed")), Variables = { new VariableInitializer("named") } };
			// Corner comes before the field, so the field is visited after a nested class and must
			// still be treated as a member of Shape.
			var package = new NamespaceDeclaration { Name = "Sample", Members = { new TypeDeclaration { Name = "Shape", Members = { corner, named } }.WithAnnotation(module.GetType("Sample.Shape")) } };
			// Adding the package to a SyntaxTree gives it a root, as the pipeline's trees have.
			new SyntaxTree().AddChild(package, SyntaxTree.MemberRole);

			// The base type is introduced before imports are organized, so the new CLIObject base
			// is among the types that get an import.
			new IntroduceCLIObjectBaseType().Run(package);
			new OrganizeImports(new PackageNameProvider(new GlobalPackage(""))).Run(package);

			// Corner had no base type and now has CLIObject.
			Assert.Equal("CLIObject", corner.BaseTypes.Single().ToString());
			// Assert.Equal compares the sequences in order. The expected order is the field's type
			// BaseNamed, then System.CLIObject from the new base.
			Assert.Equal(new[] { "Sample.Steps.BaseNamed", "System.CLIObject" }, package.Children.OfType<UsingDeclaration>().Select(u => u.Namespace));
		}

		[Fact]
		public void ArraysBecomeVectors()
		{
			var file = Converted("Arrays");

			// The string[] cast becomes a Vector.<String> conversion, and new int[3][] becomes a
			// vector of int vectors of length 3.
			Assert.Contains("= Vector.<String>(o);", file);
			Assert.Contains("= new Vector.<Vector.<int>>(3);", file);
			// Length is read as length and the sum is wrapped in int(). A vector passed where
			// IEnumerable<int> is expected is wrapped in VectorAdapter. The callee's name gains
			// its parameter type, IEnumerable$1.
			Assert.Contains("int(array.length + array2.length) + this.Arrays_Sum_IEnumerable$1(new VectorAdapter(array2[0]))", file);
		}

		[Fact]
		public void IntAndUintArithmeticIsTruncatedAndDoubleArithmeticIsNot()
		{
			var file = Converted("IntegerMath");

			// a / b + a truncates twice: once for the division and once for the sum. The uint
			// product is wrapped in uint(). The double division stays bare, and 2.0 is written as
			// 2.
			Assert.Contains("return int(int(a / b) + a);", file);
			Assert.Contains("return uint(u * 3);", file);
			Assert.Contains("return d / 2;", file);
		}

		[Fact]
		public void ASOperatorsCallsBecomeDeleteAndIn()
		{
			var file = Converted("Dynamic");

			// The ASOperators calls in Dynamic are written as delete o[key] and key in o. The
			// negation around In stays outside the parentheses.
			Assert.Contains("return delete o[key];", file);
			Assert.Contains("return !(key in o);", file);
		}

		[Fact]
		public void TheStaticConstructorRunsFromTheInitializerOfALastStaticField()
		{
			var file = Converted("Statics");

			// The static constructor becomes a function that returns Boolean.
			Assert.Contains("private static function $StaticConstructor(): Boolean {", file);
			// The early return inside the loop becomes return true.
			Assert.Contains("== 3) {\n\t\t\t\t\treturn true;", file);
			// The function body ends with return true. A private static var declared after it is
			// initialized by calling the function, so the constructor body runs when that
			// initializer runs.
			Assert.Contains("= 0;\n\t\t\treturn true;\n\t\t}\n\t\t\n\t\tprivate static var $StaticConstructorInvoked: Boolean = $StaticConstructor();", file);
		}

		[Fact]
		public void CheckedExpressionsAndBlocksArePlain()
		{
			var file = Converted("Checked");

			// checked adds nothing: the sum is truncated with int() just as unchecked code is.
			Assert.Contains("return int(a + b);", file);
			// The checked block stays as a plain block, and the unchecked product inside it gets
			// the same int() wrapping.
			Assert.Contains("{\n\t\t\t\tvar num: int = int(a * b);\n\t\t\t\tvar num2: int = int(num * int(a * b));", file);
		}

		[Fact]
		public void NullCoalescingInAFieldInitializerKeepsItsOperandInAStaticField()
		{
			var file = Converted("Fallbacks");

			// The ?? becomes an assignment to _0, a null test and a choice between _0 and the
			// fallback. A field initializer has no body that could hold a local for this.
			Assert.Contains("public var Fallbacks$Home$: String = (_0 = Environment.Environment_GetEnvironmentVariable_String(\"HOME\")) != null ? _0 : \"none\";", file);
			// _0 is declared as a private static var.
			Assert.Contains("private static var _0: String;", file);
		}

		[Fact]
		public void StaticPropertiesOfGenericTypesAreReadAndWrittenThroughTheirAccessors()
		{
			var file = Converted("Counting");

			// Reading the static property of Counter<string> becomes a call to its getter, passing
			// the closed generic type built at run time as the last argument.
			Assert.Contains("this.Counting$_last$ = Counter$1.Counter$1_Count_Get(Type.ForClass(Counter$1).MakeGenericType(Type.ForClass(String)));", file);
			// The setter takes the value first and the closed type after it.
			Assert.Contains("Counter$1.Counter$1_Count_Int32_Set(2, Type.ForClass(Counter$1).MakeGenericType(Type.ForClass(String)));", file);
		}

		[Fact]
		public void ABooOperatorCallBecomesItsOperator()
		{
			// The runtime operator call named op_ExclusiveOr becomes the ^ operator.
			Assert.Contains("return a ^ b;", Converted("Mappings"));
		}

		[Fact]
		public void AnInitializedStaticFieldOfAStaticClassIsReadThroughALazyGetter()
		{
			// The file name uses Cache$1 for the type listed as Cache`1.
			Assert.Contains("public static function get Name(): TypeLocalVariable {", Converted("Cache$1"));
		}

		[Fact]
		public void AStoreyFieldReadOnTheRightOfAnAssignmentKeepsTheAssignment()
		{
			// The read of storey.Value on the right of the assignment to _copy must remain
			// assigned to the field.
			Assert.Contains("this.Storeys$_copy$ = storey.", Converted("Storeys"));
		}
	}
}
