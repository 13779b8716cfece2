/*
 * Checks how value types, enums, generics, events, by-reference parameters, integer arithmetic,
 * native marshalling, serialization and the marker methods come out in ActionScript, reading the
 * same shared run. Structs have no value semantics in ActionScript, so the output copies them
 * explicitly with cil2as_Copy, cil2as_Assign and a pool of instances. Enums become classes with
 * one static instance per value, and generic type arguments become Type objects that are passed at
 * run time.
 */
using Xunit;

namespace cil2as.Tests
{
	public partial class ActionScriptJobTests
	{
		[Fact]
		public void ConvertsValueTypesEnumsGenericsAndDelegates()
		{
			var run = Sample;
			// Machine.as holds most of the constructs, so most of the checks below read it.
			var machine = run.File("Sample/Machine.as");

			// struct: copied on assignment and when passed to a method that changes it, pooled
			var point = run.File("Sample/Point.as");
			// A new struct returned from an operator is taken from the pool rather than created
			// with new.
			Assert.Contains("return cil2as_InstanceFromPool().Constructor_Int32_Int32(int(a.X + b.X), int(a.Y + b.Y));", point);
			Assert.Contains("return new Point().cil2as_Assign(this);", point);
			// The parameter is copied on entry because the method changes it, and the caller's
			// value must stay as it was.
			Assert.Contains("var point: Point = p.cil2as_Copy();", machine);
			Assert.Contains("point.X = int(point.X + dx);", machine);
			// Storing a struct in a field copies its contents into the existing instance instead
			// of sharing the reference.
			Assert.Contains("this.Machine$_origin$.cil2as_Assign(point);", machine);
			Assert.Contains("var data: Native = Native.cil2as_InstanceFromPool();", machine);
			Assert.Contains("return this.Corners$_points$[0].cil2as_CopyFromPool();", run.File("Sample/Corners.as"));

			// operator overload and implicit conversion
			Assert.Contains("return Point.op_Addition_Point_Point(point, this.Machine$_origin$);", machine);
			// A struct passed by value to a method is handed over as a pooled copy.
			Assert.Contains("return Point.op_Implicit_Point_Int32(p.cil2as_CopyFromPool());", machine);

			// enum: values, ++, switch, flags, ToString
			Assert.Contains("public static const White: Color = new Color(\"White\", 7);", run.File("Sample/Color.as"));
			// Enum arithmetic works on the numeric value and goes back to an object through
			// ValueOf, since each enum value is an object.
			Assert.Contains("color = Color.ValueOf(color.value + 1);", machine);
			Assert.Contains("case Color.White:", machine);
			Assert.Contains("return Color.ValueOf(color.value & Color.Green.value).toString();", machine);
			Assert.Contains("return Color.ValueOf(-n);", run.File("Sample/Shades.as"));
			Assert.Contains("function IPainter_Fill_Color(color: Color = null): void;", run.File("Sample/IPainter.as"));
			// An enum object cannot serve as a default value in a signature, so the default is
			// null there and is replaced by the real value at the top of the body.
			Assert.Contains("public function IPainter_Fill_Color(color: Color = null): void {\n\t\t\tif (color == null) {\n\t\t\t\tcolor = Color.Red;\n\t\t\t}", run.File("Sample/Painter.as"));

			// generic class with a static field, generic method with a constraint
			var box = run.File("Sample/Box$1.as");
			// A static field of a generic class holds one value per constructed type, kept in a
			// TypeLocalVariable keyed by Type.
			Assert.Contains("public static var Box$1$Instances$: TypeLocalVariable = new TypeLocalVariable(null);", box);
			// Generic method parameters are typed Object, and the method's type argument and the
			// constructed declaring type arrive as extra Type arguments.
			Assert.Contains("public static function Box$1_Pick$1_U_U(first: Object, second: Object, U: Type, $$genericInstanceType: Type): Object {", box);
			// The call site builds Box<string> with MakeGenericType and converts the Object result
			// back with int(...).
			Assert.Contains("Box$1.Box$1$Instances$.SetValueFor(Type.ForClass(Box$1).MakeGenericType(Type.ForClass(String)), int(Box$1.Box$1_Pick$1_U_U(1, 2, Type.ForClass(int), Type.ForClass(Box$1).MakeGenericType(Type.ForClass(String)))));", machine);
			Assert.Contains("return int(Ranking_Rank$1_IComparable_U(IComparable(item), 1, Type.ForClass(int)));", run.File("Sample/Ranking.as"));

			// event add and remove, raise, Action field
			Assert.Contains("public var Machine$OnChanged$: Function;", machine);
			Assert.Contains("var value2: Function = function (v: int): void {", machine);
			Assert.Contains("public function Machine_add_OnChanged_Changed(value: Function): void {", machine);
			Assert.Contains("Machine$OnChanged$ = value2;", machine);
			Assert.Contains("this.Machine_remove_OnChanged_Changed(value2);", machine);
			Assert.Contains("this.Machine$OnChanged$(value);", machine);
			Assert.Contains("this.Machine$Done$();", machine);

			// ref and out of int and struct type
			Assert.Contains("public function Machine_Swap_Int32Ref_Int32Ref_PointRef(a: ByRef, b: ByRef, p: Point): void {", machine);
			Assert.Contains("b.value = int(a.value);", machine);
			// At the call site the struct field is passed after the ByRef holders, as the field
			// itself and without a copy.
			Assert.Contains("}), this.Machine$_origin$);", machine);

			// int and uint arithmetic, checked block, nullable, decimal
			Assert.Contains("var num: int = int(a / b);", machine);
			Assert.Contains("var num3: int = int(a * b) << 3 >> 1;", machine);
			// The unsigned right shift >>> keeps uint semantics.
			Assert.Contains("var num4: uint = u >>> 2 | uint(a ^ b) & ~u;", machine);
			Assert.Contains("num = int(num + int(num2 * 2));", machine);
			// Nullable<int> is a generic class, constructed with its Type and then initialized
			// through its T constructor.
			Assert.Contains("new Nullable$1(Type.ForClass(Nullable$1).MakeGenericType(Type.ForClass(int))).Constructor_T(a)", machine);
			// Decimal parameters map to Number.
			Assert.Contains("public function Machine_Price_Decimal_Int32(unit: Number, count: int): Number {", machine);

			// extern method marshalling a sequential struct
			Assert.Contains("UPPReplace.writeFloat(this.Weight, pointer + 4);", run.File("Sample/Native.as"));
			// Before the native call, the struct argument is marshalled into memory and the
			// arguments are passed as a pointer.
			Assert.Contains("data.MarshalTo(data_ptr);", machine);
			Assert.Contains("UnityNative.Machine_CUSTOM_Write(argsPtr);", machine);

			// deserialization of a serializable class, its list and its nested type; a list of bytes
			var settings = run.File("Sample/Settings.as");
			Assert.Contains("public function Deserialize(reader: SerializedStateReader): void {", settings);
			// Lists are read with an element reader passed as a method closure.
			Assert.Contains("this.Settings$Scores$ = reader.ReadList(new List$1(Type.ForClass(List$1).MakeGenericType(Type.ForClass(int))).List$1_Constructor(), reader.ReadInt);", settings);
			Assert.Contains("this.Settings$Main$ = Settings_Entry(reader.ReadIDeserializable(new Settings_Entry().Entry_Constructor()));", settings);
			Assert.Contains("this.Entry$Amount$ = reader.ReadFloat();", run.File("Sample/Settings_Entry.as"));
			var packet = run.File("Sample/Packet.as");
			// A List<byte> becomes a List of uint, yet its elements are still read and written
			// with ReadByte and WriteByte.
			Assert.Contains("this.Packet$Bytes$ = reader.ReadList(new List$1(Type.ForClass(List$1).MakeGenericType(Type.ForClass(uint))).List$1_Constructor(), reader.ReadByte);", packet);
			Assert.Contains("writer.WriteList(this.Packet$Bytes$, writer.WriteByte);", packet);

			// goto, the marker methods, type information at run time
			Assert.Contains("UPPReplace.UJump(\"IL_", machine);
			Assert.Contains("UPPReplace.ULabel(\"return\");", machine);
			// The timer and trace marker methods turn into an import of Flash's getTimer and a
			// direct call to trace.
			Assert.Contains("import flash.utils.getTimer;", machine);
			Assert.Contains("trace(1);", machine);
			Assert.Contains("var num: int = int(getTimer());", machine);
			Assert.Contains("return Type.ForObject(this);", machine);
		}
	}
}
