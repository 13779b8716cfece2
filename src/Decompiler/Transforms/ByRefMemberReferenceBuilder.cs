/*
 * Builds a member access named value on a given expression, so x becomes x.value.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	static class ByRefMemberReferenceBuilder
	{
		const string ValueFieldName = "value";

		public static Expression Value (Expression expression)
		{
			return expression.Member(ValueFieldName);
		}
	}
}
