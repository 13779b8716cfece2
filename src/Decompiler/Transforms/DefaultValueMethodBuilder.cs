/*
 * Declares a public static method named DefaultValue whose return type is the declaring type and
 * whose body returns the given expression; DefaultValueBuilder calls this name for enum defaults.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class DefaultValueMethodBuilder
	{
		public const string DefaultValueMethodName = "DefaultValue";
		
		public static MethodDeclaration DefaultValueMethodFor(TypeDeclaration type, Expression defaultValue)
		{
			var body = new BlockStatement();
			body.AddReturnStatement(defaultValue);
			return new MethodDeclaration()
			{
				Name = DefaultValueMethodName,
				Modifiers = Modifiers.Public|Modifiers.Static,
				ReturnType = type.Reference(),
				Body = body
			};
		}
	}
}
