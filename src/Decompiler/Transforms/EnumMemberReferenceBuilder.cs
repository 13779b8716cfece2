/*
 * Builds the AST shapes used for enums. `T.ValueOf(x)` is tagged with the enum's type reference,
 * `x.value` reads the stored value, and the bare `T.ValueOf` member serves as a function
 * reference. The TypeReference overload first converts the enum type to an AST type.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	static class EnumMemberReferenceBuilder
	{
		public const string ValueOfMethodName = "ValueOf";
		public const string ValueFieldName = "value";

		public static Expression ValueOf(AstType type, Expression argument)
		{
			return type.Invoke(ValueOfMethodName, argument).WithTypeInformation(type.MandatoryTypeReference());
		}

		public static Expression ValueOf(TypeReference enumType, Expression argument)
		{
			return ValueOf(ActionScriptAstNodeBuilder.AstTypeFor(enumType), argument);
		}

	    public static Expression Value(Expression expression)
		{
			return expression.Member(ValueFieldName);
		}

		public static Expression ValueOfFunction(AstType enumType)
		{
            return enumType.Member(ValueOfMethodName);
		}
	}
}
