// Stands in for ICSharpCode.Decompiler.Ast.Transforms.IntroduceExtensionMethods of the old
// ICSharpCode.Decompiler API, which ICSharpCode.Decompiler 10.1 no longer has in that form.
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// Writes static calls of extension methods as calls on their first argument: 10.1's own step,
	/// run with the context and the namespaces in scope of the decompilation that built the tree.
	/// </summary>
	public class IntroduceExtensionMethods : IAstTransform
	{
		private readonly DecompilerContext _context;

		public IntroduceExtensionMethods(DecompilerContext context)
		{
			_context = context;
		}

		public void Run(AstNode compilationUnit)
		{
			if (compilationUnit.Annotation<CSharp.TypeSystem.UsingScope>() == null)
				compilationUnit.AddAnnotation(_context.UsingScope);
			new CSharp.Transforms.IntroduceExtensionMethods().Run(compilationUnit, _context.TransformContext);
		}
	}
}
