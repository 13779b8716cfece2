using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript variables are scoped to the whole function, so where C# declares one name for
	/// two variables in separate scopes of a function, e.g. i in two loops, the later variable is
	/// renamed, together with the references in its C# scope.
	/// </summary>
	class UniquifyLocalVariables : DepthFirstAstTransform
	{
		public override object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			if (blockStatement.IsFunctionBody())
				UniquifyVariablesDeclaredIn(blockStatement);
			return base.VisitBlockStatement(blockStatement, data);
		}

		static void UniquifyVariablesDeclaredIn(BlockStatement body)
		{
			var names = new HashSet<string>();
			foreach (var variableName in VariableNamesDeclaredIn(body).ToList())
			{
				if (!names.Add(variableName.Name))
					Rename(variableName, variableName.Name + variableName.Enclosing<EntityDeclaration>().UniqueName());
			}
		}

		static void Rename(Identifier variableName, string newName)
		{
			foreach (var reference in ScopeOf(variableName).Descendants<IdentifierExpression>().Where(r => r.Identifier == variableName.Name))
				reference.Identifier = newName;
			variableName.Name = newName;
		}

		/// <summary>
		/// The names of local declarations and foreach variables, leaving out those of the
		/// anonymous methods inside, which are functions of their own.
		/// </summary>
		static IEnumerable<Identifier> VariableNamesDeclaredIn(BlockStatement body)
		{
			return body.Descendants<Identifier>().Where(identifier => IsVariableName(identifier) && identifier.EnclosingFunction() == body.Parent);
		}

		static bool IsVariableName(Identifier identifier)
		{
			return identifier.Parent is VariableInitializer && identifier.Parent.Parent is VariableDeclarationStatement ||
			       identifier.Parent is SingleVariableDesignation && identifier.Parent.Parent is ForeachStatement;
		}

		/// <summary>
		/// A local is visible in the block (or for, using) that holds its declaration, a foreach
		/// variable in its foreach statement.
		/// </summary>
		static AstNode ScopeOf(Identifier variableName)
		{
			return variableName.Parent.Parent is ForeachStatement ? variableName.Parent.Parent : variableName.Parent.Parent.Parent;
		}
	}
}
