// Stands in for ICSharpCode.Decompiler.Ast.Transforms.AddCheckedBlocks of the old
// ICSharpCode.Decompiler API, which ICSharpCode.Decompiler 10.1 no longer has in that form.
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// Wraps checked and unchecked arithmetic in checked/unchecked blocks or expressions: 10.1's own
	/// step, run with the context of the decompilation that built the tree.
	/// </summary>
	public class AddCheckedBlocks : IAstTransform
	{
		private readonly DecompilerContext _context;

		public AddCheckedBlocks(DecompilerContext context)
		{
			_context = context;
		}

		public void Run(AstNode compilationUnit)
		{
			new CSharp.Transforms.AddCheckedBlocks().Run(compilationUnit, _context.TransformContext);
		}
	}
}
