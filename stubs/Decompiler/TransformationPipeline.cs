// Stands in for ICSharpCode.Decompiler.Ast.Transforms.TransformationPipeline of the old
// ICSharpCode.Decompiler API, which ICSharpCode.Decompiler 10.1 no longer has.
namespace ICSharpCode.Decompiler.Ast.Transforms
{
	public static class TransformationPipeline
	{
		/// <summary>
		/// The decompiler's syntax-tree steps that its own run leaves out, in the order it would
		/// have run them, and AddCheckedBlocks, which the project leaves out; every other step,
		/// AddCheckedBlocks too, has already run inside AstBuilder and AstMethodBodyBuilder.
		/// </summary>
		public static IAstTransform[] CreatePipeline(DecompilerContext context)
		{
			return new IAstTransform[]
			{
				new ReplaceMethodCallsWithOperators(context),
				new AddCheckedBlocks(context),
				new IntroduceExtensionMethods(context)
			};
		}
	}
}
