// Stands in for ICSharpCode.Decompiler.Ast.AstMethodBodyBuilder of the old ICSharpCode.Decompiler
// API, which ICSharpCode.Decompiler 10.1 no longer has; the decompiling is done by 10.1's
// CSharpDecompiler.
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	public static class AstMethodBodyBuilder
	{
		/// <summary>
		/// The body of the method (of its accessor declaration, for a property or event accessor),
		/// detached from any tree.
		/// </summary>
		public static BlockStatement CreateMethodBody(MethodDefinition method, DecompilerContext context, IEnumerable<ParameterDeclaration> parameters)
		{
			var tree = Decompilation.Decompile(method, context);
			var declaration = tree.Descendants.OfType<EntityDeclaration>().First(d => d.Annotation<MethodDefinition>() == method);
			return declaration.GetChildByRole(Roles.Body).Detach();
		}
	}
}
