/*
 * Converts the sample assembly to ActionScript once and checks fragments of the generated classes:
 * one file per type, member naming, constructors, static initialization, properties, interface
 * implementations, and how loops, switches, exceptions, closures and iterators are lowered. The
 * checks match exact text, tabs and newlines included, so any change in indentation or in the
 * naming scheme of the output fails here. The run is kept in a static field that the value-type
 * tests in the other part of this partial class read as well.
 */
using System.Collections.Generic;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The ActionScript job: every type of the sample becomes one .as file in its package folder.
	/// </summary>
	public partial class ActionScriptJobTests
	{
		/// <summary>
		/// Initialized once for the class, so every test in both parts of the partial class reads
		/// the same output folder instead of running the program again.
		/// </summary>
		static readonly Converter Sample = Converter.RunOnSample();

		[Fact]
		public void ConvertsClassesAndEverydayCode()
		{
			var run = Sample;

			Assert.Equal(0, run.ExitCode);
			Assert.DoesNotContain("ERROR", run.Errors);
			// Subset rather than Equal, because the sample yields more files than these, such as
			// Sample/Point.as or Sample/Steps/Strings.as checked elsewhere. A nested type's file
			// joins the outer and inner names with an underscore, and the iterator class generated
			// for Countdown becomes Everyday__Countdown_d__6.
			Assert.Subset(new HashSet<string>(run.Files()), new HashSet<string> { "Sample/Base.as", "Sample/Everyday.as", "Sample/Everyday__Countdown_d__6.as", "Sample/INamed.as", "Sample/IShape.as", "Sample/Shape.as", "Sample/Shape_Corner.as", "Sample/Square.as" });

			var shape = run.File("Sample/Shape.as");
			Assert.StartsWith("package Sample {", shape);
			Assert.Contains("import System.StringOperations2;", shape);
			Assert.Contains("public class Shape extends Base implements IShape, INamed {", shape);
			// Fields are named Class$name$; static and instance fields keep their initial values
			// in the declaration, and double maps to Number.
			Assert.Contains("public static var Shape$_created$: int;", shape);
			Assert.Contains("public var Shape$_width$: Number = 1.5;", shape);
			// An int array field becomes a typed Vector whose length, here 4, is given at
			// construction.
			Assert.Contains("public var Shape$_sides$: Vector.<int> = new Vector.<int>(4);", shape);
			// Constructors become ordinary methods named Class_Constructor plus the parameter
			// types, and they return the instance, so a chained constructor turns into a call on
			// this.
			Assert.Contains("public function Shape_Constructor(): Shape {\n\t\t\tthis.Shape_Constructor_String(Shape$DefaultName$);", shape);
			Assert.Contains("public function Shape_Constructor_String(name: String): Shape {\n\t\t\tthis.Base_Constructor_Int32(42);", shape);
			// The static constructor runs through a static variable initializer when the class
			// loads; its body assigns the static fields, here the default name and the counter set
			// to 100.
			Assert.Contains("private static function $StaticConstructor(): Boolean {\n\t\t\tShape$DefaultName$ = \"shape\";\n\t\t\tShape$_created$ = 100;", shape);
			Assert.Contains("private static var $StaticConstructorInvoked: Boolean = $StaticConstructor();", shape);
			Assert.Contains("public function get IShape_Name(): String {", shape);
			// The null-coalescing assignment in the setter is lowered to a conditional expression.
			Assert.Contains("public function set Shape_Name_String(value: String): void {\n\t\t\tthis.Shape$_name$ = value != null ? value : Shape$DefaultName$;", shape);
			Assert.Contains("public function Shape_set_Item_Int32_Int32(index: int, value: int): void {\n\t\t\tthis.Shape$_sides$[index] = value;", shape);
			// The int argument is converted with Number(...) so that the call goes to the Double
			// overload.
			Assert.Contains("return this.Shape_Scale_Double(Number(times));", shape);
			Assert.Contains("override public function Base_Area(): Number {", shape);
			Assert.Contains("return StringOperations2.String_Format_String_Object_Object(\"{0}: {1}\", this.Shape$_name$, super.Base_Describe());", shape);
			Assert.Contains("public function INamed_Describe(): String {\n\t\t\treturn \"named \" + this.Shape$_name$;", shape);
			Assert.Contains("public function IShape_Area(): Number {\n\t\t\treturn this.Base_Area();", shape);
			// The overload map at the end of the class ties .NET names to ActionScript names: an
			// overloaded name maps to an array, and an explicit interface implementation keeps the
			// full name of its interface.
			Assert.Contains("\"Sample.INamed.Describe\": \"INamed_Describe\", \"Scale\": [\"Shape_Scale_Double\", \"Shape_Scale_Int32\"], \".ctor\": \"Shape_Constructor\"}", shape);

			// Interface members carry an interface prefix, so an implementing class can define
			// them under the same identifier.
			Assert.Contains("\tpublic interface IShape {\n\t\t\n\t\tfunction get IShape_Name(): String;", run.File("Sample/IShape.as"));
			Assert.Contains("public static var Base$Count$: int;", run.File("Sample/Base.as"));
			Assert.Contains("throw new Error(\"Abstract methods should never be called\");", run.File("Sample/Base.as"));
			Assert.Contains("public class Shape_Corner extends CLIObject {", run.File("Sample/Shape_Corner.as"));
			Assert.Contains("this.Shape_Constructor_String(\"square\");", run.File("Sample/Square.as"));

			var everyday = run.File("Sample/Everyday.as");
			Assert.Contains("while (enumerator.IEnumerator_MoveNext()) {", everyday);
			// Each int operation is wrapped in int(...) so that the result is truncated back to an
			// int.
			Assert.Contains("for (var i: int = 0; i < values.ICollection$1_Count; i = int(i + 1)) {\n\t\t\t\tnum = int(num + int(values.IList$1_get_Item_Int32(i)));", everyday);
			Assert.Contains("while (num > 1000) {\n\t\t\t\tnum = int(num / 2);", everyday);
			Assert.Contains("case 1:\n\t\t\t\tcase 2:\n\t\t\t\t\treturn \"small\";\n\t\t\t\tdefault:\n\t\t\t\t\tif (n < 0) {", everyday);
			Assert.Contains("public function Everyday_FirstPairAbove_Int32ArrayArray_Int32(grid: Vector.<Vector.<int>>, limit: int): int {", everyday);
			// Leaving the nested loops becomes a break in the inner loop followed by a check of
			// the result in the outer loop.
			Assert.Contains("num = int(int(i * 100) + j);\n\t\t\t\t\t\tbreak;\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t\tif (num >= 0) {\n\t\t\t\t\tbreak;", everyday);
			Assert.Contains("} while (num2 < 3);", everyday);
			// A thrown exception is built through its constructor method, and WithStackTrace is
			// called on it before throw.
			Assert.Contains("throw new ArgumentNullException().ArgumentNullException_Constructor_String(\"o\").WithStackTrace();", everyday);
			Assert.Contains("return StringOperations.String_Substring_Int32(text, 1) + CharOperations.toString(text.charCodeAt(0));", everyday);
			// The Strings type sits in a package below Sample, so its file is written to a
			// subfolder.
			Assert.Contains("return table[uint(s.charCodeAt(0))];", run.File("Sample/Steps/Strings.as"));
			Assert.Contains("var text: String = o as String;", everyday);
			Assert.Contains("if (o is Shape) {\n\t\t\t\t\treturn Shape(o).IShape_Name;", everyday);
			// Temporaries named _0, _1 hold the left side of ?? and the caught exception that is
			// rethrown.
			Assert.Contains("return (_0 = obj != null ? obj.IShape_Name : null) != null ? _0 : Type.ForClass(Shape)._MemberInfo_Name;", everyday);
			Assert.Contains("} catch (_1: ArgumentException) {\n\t\t\t\tthrow _1.WithStackTrace();\n\t\t\t} catch (ex2: Exception) {", everyday);
			Assert.Contains("} finally {\n\t\t\t\tthis.Everyday$_total$ = int(this.Everyday$_total$ + 1);", everyday);
			// Lambdas that read instance fields capture this through a local named $$this, because
			// this inside an ActionScript function expression does not refer to the enclosing
			// object.
			Assert.Contains("var $$this: Everyday = this;\n\t\t\tvar add: Function = function (x: int): int {\n\t\t\t\treturn int(int(x + step) + $$this.Everyday$_total$);", everyday);
			Assert.Contains("return function (y: int): int {\n\t\t\t\treturn int(add(int(add(y))));", everyday);
			// The iterator method's body becomes the construction of its generated class, with the
			// starting state passed to the constructor.
			Assert.Contains("var obj: Everyday__Countdown_d__6 = new Everyday__Countdown_d__6()._Countdown_d__6_Constructor_Int32(-2);", everyday);
			Assert.Contains("public function IEnumerator_MoveNext(): Boolean {", run.File("Sample/Everyday__Countdown_d__6.as"));
		}
	}
}
