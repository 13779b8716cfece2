/*
 * Declares one method that hands back an array of AST transforms.
 */
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
	interface ITransformationPipelineProvider
	{
		IAstTransform[] ActivateTransformationPipeline();
	}
}
