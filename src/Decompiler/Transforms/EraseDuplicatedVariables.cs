using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript variables are scoped to the whole function, so a name declared again later in a
	/// function names the variable already declared: the later declaration is erased, and its
	/// initializer becomes an assignment.
	/// </summary>
	class EraseDuplicatedVariables : DepthFirstAstTransform
	{
		public override object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			if (blockStatement.IsFunctionBody())
				EraseDuplicatedDeclarationsIn(blockStatement);
			return base.VisitBlockStatement(blockStatement, data);
		}

		static void EraseDuplicatedDeclarationsIn(BlockStatement body)
		{
			var names = new HashSet<string>();
			foreach (var declaration in DeclarationsIn(body).ToList())
			{
				if (!names.Add(declaration.VariableName()))
					Erase(declaration);
			}
		}

		static void Erase(VariableDeclarationStatement declaration)
		{
			var initializer = declaration.Variables.First().Initializer;
			if (initializer.IsNull)
				declaration.Remove();
			else
				declaration.ReplaceWith(declaration.Reference().Assign(initializer.Detach()).ToStatement());
		}

		/// <summary>
		/// Leaves out the declarations of the anonymous methods inside, which are functions of
		/// their own.
		/// </summary>
		static IEnumerable<VariableDeclarationStatement> DeclarationsIn(BlockStatement body)
		{
			return body.Descendants<VariableDeclarationStatement>().Where(declaration => declaration.EnclosingFunction() == body.Parent);
		}
	}
}
