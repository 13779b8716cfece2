/*
 * Runs the sample through the JavaScript job and checks the prototype-based output: namespaces
 * declared with $namespace, inheritance through Object.create and a base reference, constructors
 * that call the base constructor, and enum values built as instances of a System.Enum subclass.
 * Every written file is then passed to node --check, which parses it without running it, so node
 * must be on the path.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace cil2as.Tests
{
	public class JavaScriptJobTests
	{
		[Fact]
		public void ConvertsToJavaScript()
		{
			// This run is separate from the ActionScript one and writes .js files into the same
			// package folders.
			var converter = Converter.RunOnSample("--javascript");

			var square = converter.File("Sample/Square.js");
			Assert.StartsWith("$namespace('Sample');", square);
			Assert.Contains("Sample.Titles.prototype = Object.create(Sample.Box$1.prototype);", converter.File("Sample/Titles.js"));
			Assert.Contains("Sample.Square.prototype.constructor = Sample.Square;", square);
			Assert.Contains("Sample.Square.prototype.base = Sample.Shape.prototype;", square);
			var shape = converter.File("Sample/Shape.js");
			Assert.Contains("Sample.Shape = function () {\n\tSample.Base.call(this);\n\tthis.", shape);
			// A fixed-size int array becomes a JavaScript array filled with zeros, the default
			// value of int.
			Assert.Contains(" = new Array(4).fill(0);\n\treturn this;\n};", shape);
			Assert.Contains("Sample.Shape.prototype.base.Base_Describe.call(this)", shape);
			Assert.Contains("Object.defineProperty(Sample.Shape, '$Type', {", shape);
			Assert.Contains("}, Sample.Shape.$GenerateFieldInfo, Sample.Shape.$GenerateMethodInfo));", shape);
			Assert.Contains("\tset: function (value) {", shape);
			var point = converter.File("Sample/Point.js");
			Assert.Contains("Sample.Point.prototype.Length = function () {", point);
			Assert.Contains("Sample.Point.op_Addition_Point_Point = function (a, b) {", point);
			Assert.Contains("if (other instanceof Sample.Point == false) {", point);
			var color = converter.File("Sample/Color.js");
			Assert.Contains("Sample.Color = function ($name, $value) {\n\tSystem.Enum.call(this, $name, $value);\n\treturn this;\n};", color);
			Assert.Contains("Sample.Color.Red = new Sample.Color(\"Red\", 1);", color);
			// Equal on the whole file: an interface yields only a constructor function that
			// returns this.
			Assert.Equal("$namespace('Sample');\n\nSample.IShape = function () { return this; };\n", converter.File("Sample/IShape.js"));
			foreach (var file in converter.Files())
			{
				using (var node = Process.Start("node", "--check " + Path.Combine(converter.OutputDir, file)))
				{
					node.WaitForExit();
					Assert.True(node.ExitCode == 0, file + " does not parse");
				}
			}
		}
	}
}
