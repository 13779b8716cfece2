/*
 * Inclusive at both ends: a range From 4 To 8 contains offsets 4 through 8.
 */
using ICSharpCode.Decompiler.ILAst;

namespace cil2as.Extensions
{
	internal static class ILRangeExtensions
	{
		public static bool Contains(this ILRange range, int offset)
		{
			return offset >= range.From && !(offset > range.To);
		}
	}
}
