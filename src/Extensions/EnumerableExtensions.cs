/*
 * Joins strings with a separator via string.Join. CommaSeparatedListOf projects each item first
 * and then joins with ", ", so items a, b, c give "a, b, c" and an empty sequence gives an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
	public static class EnumerableExtensions
	{
		public static string CommaSeparatedListOf<T> (this IEnumerable<T> items, Func<T, string> selector)
		{
			return items.Select (selector).CommaSeparatedList ();
		}

		static string CommaSeparatedList (this IEnumerable<string> items)
		{
			return items.SeparatedList (", ");
		}

		public static string SeparatedList (this IEnumerable<string> items, string separator)
		{
			return string.Join (separator, items.ToArray<string>());
		}
	}
}
