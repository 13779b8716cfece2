using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ExpressionExtensions = cil2as.Extensions.ExpressionExtensions;

namespace cil2as.Extensions
{
	internal static class BlockStatementExtensions
	{
		public static void AddRange (this BlockStatement block, IEnumerable<Statement> range)
		{
			foreach (var statement in range)
				block.Add (statement);
		}

		public static void AddReturnStatement (this BlockStatement block, Expression expression)
		{
			block.Add (ExpressionExtensions.Return (expression));
		}

		public static void AddAssignment (this BlockStatement block, Expression lhs, Expression rhs)
		{
			block.Add (ExpressionExtensions.Assign (lhs, rhs));
		}

		public static void InsertFirst (this BlockStatement block, Expression expression)
		{
			InsertFirst (block, expression.ToStatement ());
		}

		/// <summary>
		/// When the block already has a child, the statement goes before it and the existing order
		/// is kept; an empty block has no anchor for InsertChildBefore, so the statement is simply
		/// added.
		/// </summary>
		public static void InsertFirst (this BlockStatement block, Statement statement)
		{
			var firstChild = block.FirstChild;
			if (firstChild!=null)
				block.InsertChildBefore (firstChild, statement, BlockStatement.StatementRole);
			else 
				block.Add (statement);
		}

		public static bool IsEmpty (this BlockStatement block)
		{
			return block.Statements.Count == 0;
		}

		/// <summary>
		/// Mutates and returns the same block, so it can be chained inside a building expression.
		/// </summary>
		public static BlockStatement WithStatements (this BlockStatement block, IEnumerable<Statement> statements)
		{
			block.AddRange (statements);
			return block;
		}
	}
}
