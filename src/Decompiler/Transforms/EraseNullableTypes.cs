/*
 * Replaces a null literal with default(T) when its type annotation says its inferred type is
 * nullable, where T is the ActionScript type built for that type. A literal with no annotation, or
 * with a non-nullable type, is kept.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseNullableTypes : DepthFirstAstTransform
	{
		public override object VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			var ti = nullReferenceExpression.Annotation<TypeInformation>();
			if (ti == null) return null;
			if (!ti.InferredType.IsNullable()) return null;

			nullReferenceExpression.ReplaceWith(new DefaultValueExpression(AstTypeFor(ti.InferredType)));
			return null;

		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
