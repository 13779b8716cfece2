using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Yields prefix first, then items; items is enumerated lazily by Concat.
		/// </summary>
		public static IEnumerable<T> Prepend<T> (this IEnumerable<T> items, T prefix)
		{
			return new[] { prefix }.Concat (items);
		}

		public static string CommaSeparatedListOf<T> (this IEnumerable<T> items, Func<T, string> selector)
		{
			return items.Select (selector).CommaSeparatedList ();
		}

		static string CommaSeparatedList (this IEnumerable<string> items)
		{
			return items.SeparatedList (", ");
		}

		/// <summary>
		/// An empty sequence gives an empty string; "a" and "b" with ", " give "a, b".
		/// </summary>
		public static string SeparatedList (this IEnumerable<string> items, string separator)
		{
			return string.Join (separator, items.ToArray<string>());
		}
	}
}
