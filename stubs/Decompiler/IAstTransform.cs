// Stands in for ICSharpCode.Decompiler.Ast.Transforms.IAstTransform of the old ICSharpCode.Decompiler
// API, which ICSharpCode.Decompiler 10.1 no longer has (10.1's own takes a TransformContext too).
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// A step that rewrites a syntax tree in place.
	/// </summary>
	public interface IAstTransform
	{
		void Run(AstNode compilationUnit);
	}
}
