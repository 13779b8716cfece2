/*
 * String helpers for identifier casing and for preparing multi-line text with line numbers.
 */
using System.Linq;
using System.Text;

namespace cil2as.Extensions
{
	public static class StringExtensions
	{
		/// <summary>
		/// Needs a non-empty string, because self[0] throws IndexOutOfRangeException on "". Only
		/// the first character changes, so "fooBar" becomes "FooBar".
		/// </summary>
		public static string ToPascalCase(this string self)
		{
			return char.ToUpper(self[0]) + self.Substring(1);
		}

		public static string ToCamelCase(this string self)
		{
			return char.ToLower(self[0]) + self.Substring(1);
		}

		/// <summary>
		/// Only CRLF pairs are replaced; a lone "\r" is left as is.
		/// </summary>
		public static string NormalizeLineEndings(this string self)
		{
			return self.Replace("\r\n", "\n");
		}

		public static string WithLineNumbers(this string self)
		{
			// Enumerable.Range is lazy and Zip stops at the shorter sequence, so the range only
			// supplies as many numbers as there are lines. "a\nb" gives "1\ta" and "2\tb", each
			// followed by Environment.NewLine. A trailing "\n" adds a last, empty numbered line.
			return self.Split('\n').Zip(Enumerable.Range(1, int.MaxValue), (line, number) => new
            {
                line,
                number
            }
            ).Select(numberedLine => string.Format("{0}\t{1}", numberedLine.number, numberedLine.line))
            .Aggregate(new StringBuilder(), (sb, s) => sb.AppendLine(s))
            .ToString();
		}
	}
}
