/*
 * Base for text generators: wraps an IndentedTextWriter with helpers for text, lines, brace blocks
 * and separated lists. Blocks depend on the writer's indent level, so each BeginBlock must be
 * matched by an EndBlock for later lines to indent correctly.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;

namespace cil2as
{
	public class CodeGenerator
	{
		/// <summary>
		/// Null after the parameterless constructor until a subclass sets Writer, and every helper
		/// writes through it.
		/// </summary>
		private IndentedTextWriter _writer;

		protected CodeGenerator()
		{
		}

		protected CodeGenerator(IndentedTextWriter writer)
		{
			Writer = writer;
		}

		protected CodeGenerator(TextWriter writer) : this(new IndentedTextWriter(writer, "\t"))
		{}

		protected IndentedTextWriter Writer
		{
			get { return _writer; }
			set { _writer = value; }
		}

		protected void WriteParenthesizedCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
		{
			Write("(");
			WriteCommaSeparatedListOf(items, action);
			Write(")");
		}

		protected void WriteCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
		{
			WriteSeparatatedListOf(items, action, ", ");
		}

		/// <summary>
		/// The separator goes only between items: three items give a, b, c, and an empty sequence
		/// writes nothing.
		/// </summary>
		private void WriteSeparatatedListOf<T>(IEnumerable<T> items, Action<T> action, string separator)
		{
			var it = items.GetEnumerator();
			if (!it.MoveNext())
				return;

			action(it.Current);
			while (it.MoveNext())
			{
				Write(separator);
				action(it.Current);
			}
		}

		/// <summary>
		/// Dedents before writing the brace so that it lines up with the line that opened the
		/// block.
		/// </summary>
		protected void EndBlock(bool newLine = true)
		{
			Dedent();
			Write("}");
			WriteBlockSuffix(newLine);
		}

		/// <summary>
		/// With newLine false, a space follows the brace so the next text stays on the same line,
		/// as in "} else". Subclasses can override this.
		/// </summary>
		protected virtual void WriteBlockSuffix(bool newLine)
		{
			if (newLine)
				WriteLine();
			else
				Write(" ");
		}

		protected void Dedent()
		{
			_writer.Indent--;
		}

		protected void BeginBlock()
		{
			WriteLine("{");
			Indent();
		}

		protected void Indent()
		{
			_writer.Indent++;
		}

		protected void WriteLine()
		{
			_writer.WriteLine();
		}

		protected void WriteLine(string line)
		{
			_writer.WriteLine(line);
		}

		protected void WriteLine(string format, params object[] args)
		{
			_writer.WriteLine(format, args);
		}

		protected void Write(string text)
		{
			_writer.Write(text);
		}

		protected void Write(string format, params object[] args)
		{
			_writer.Write(format, args);
		}
	}
}
