/*
 * Builds an identifier for a Cecil parameter, annotated with an ILVariable that records the
 * original parameter and its type.
 */
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class ParameterDefinitionExtensions
	{
		public static IdentifierExpression Reference(this ParameterDefinition p)
		{
			return p.Name.ToIdentifier().WithAnnotation(new ILVariable {
				OriginalParameter = p,
				Type = p.ParameterType
			});
		}
	}
}
