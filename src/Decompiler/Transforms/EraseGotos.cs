/*
 * Rewrites each method that contains a goto into explicit jump and label marker calls on
 * UPPReplace, and adds a using for UPPReplace the first time a marker is built under a namespace.
 * Children are visited first, so gotos and labels become UJump/ULabel calls. Then every return is
 * funnelled through one return variable and a final "return" label. Break and continue statements
 * that belong to a loop become jumps to fresh labels after the loop or at the end of its body.
 * Methods without gotos are visited but not restructured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using Mono.Cecil;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
	class EraseGotos : DepthFirstAstTransform
	{
		/// <summary>
		/// Fixed label name that every rewritten return jumps to, and that IntroduceReturnLabel
		/// places at the end of the method body.
		/// </summary>
		const string ReturnLabel = "return";
		/// <summary>
		/// Set by each namespace visit and cleared after the first marker import, so the using is
		/// added at most once per namespace visit.
		/// </summary>
		NamespaceDeclaration _namespaceDeclaration;

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// Ye olde preliminary optimization
			var hasGotos = methodDeclaration.Descendants<GotoStatement>().Any();
			
			base.VisitMethodDeclaration(methodDeclaration, data);

			if (!hasGotos)
				return null;

			// The return rewrite runs before the loop rewrites, so the jumps it inserts are not
			// confused with break or continue.
			IntroduceSingleReturnAtTheEndOfMethod(methodDeclaration);
			ReplaceContinues(methodDeclaration);
			ReplaceBreaks(methodDeclaration);

			return null;
		}

		public override object VisitGotoStatement(GotoStatement gotoStatement, object data)
		{
			// A goto whose label is not in its method, either as a label statement or as the
			// annotation left on a replaced label, is dropped.
			if (!GotoTargetsExistingLabel(gotoStatement))
			{
				gotoStatement.Remove();
				return null;
			}

			var jump = Jump(gotoStatement.Label);
			// The break is queued before the replacement because the jump is an ordinary call
			// statement that does not end a switch section. EnclosingLoopFor later stops at the
			// switch, so ReplaceBreaks leaves that break in place.
			InsertBreakAfterGotoIfPossible(gotoStatement);
			gotoStatement.ReplaceWith(jump);

			return null;
		}

		void InsertBreakAfterGotoIfPossible(GotoStatement gotoStatement)
		{
			var switchSection = gotoStatement.Parent as SwitchSection;
			if (switchSection == null)
				return;

			if (switchSection.LastChild != gotoStatement)
				return;

			switchSection.Statements.Add(new BreakStatement());
		}

		public override object VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			// The original label is cloned into an annotation so GotoTargetsExistingLabel can
			// still match gotos visited after the label has been replaced.
			labelStatement.ReplaceWith(Label(labelStatement.Label).WithAnnotation(labelStatement.Clone()));
			return null;
		}

		void ReplaceContinues(MethodDeclaration method)
		{
			foreach (var continueStatement in method.Descendants<ContinueStatement>())
				ReplaceContinue(continueStatement);
		}

		void ReplaceContinue(ContinueStatement @continue)
		{
			ReplaceLoopControlStatementByJump(@continue, ContinueLabelFor);
		}

		void ReplaceLoopControlStatementByJump(Statement statement, Func<Statement, string> labelProducer)
		{
			var loop = EnclosingLoopFor(statement);
			if (loop == null)
				return;

			statement.ReplaceWith(Jump(labelProducer(loop)));
		}

		string ContinueLabelFor(AstNode loop)
		{
			// Assumes the loop body is a block. The label goes at the end of the body, so jumping
			// to it moves on to the next iteration. Each continue gets its own label.
			var body = (BlockStatement) loop.GetChildByRole(Roles.EmbeddedStatement);
			var label = loop.EnclosingMethod().UniqueName();
			body.Statements.Add(Label(label));
			return label;
		}

		void ReplaceBreaks(MethodDeclaration method)
		{
			foreach (var breakStatement in method.Descendants<BreakStatement>())
				ReplaceBreak(breakStatement);
		}

		void ReplaceBreak(BreakStatement @break)
		{
			ReplaceLoopControlStatementByJump(@break, BreakLabelFor);
		}

		string BreakLabelFor(AstNode loop)
		{
			var label = loop.EnclosingMethod().UniqueName();
			// Placed right after the loop in its parent, so jumping there leaves the loop the way
			// a break would.
			loop.Parent.InsertChildAfter(loop, Label(label), BlockStatement.StatementRole);
			return label;
		}
		
		static Statement EnclosingLoopFor(AstNode node)
		{
			// Only the nearest loop or switch counts. If that is a switch, Take(1) keeps it,
			// IsLoop rejects it, and the result is null. The statement then stays a real break or
			// continue.
			return node.Ancestors
				.OfType<Statement>()	
				.Where(CanContainBreakOrContinue)
				.Take(1)
				.FirstOrDefault(IsLoop);
		}

		static bool CanContainBreakOrContinue(Statement statement)
		{
			return IsLoop(statement) || statement is SwitchStatement;
		}

		static bool IsLoop(Statement n)
		{
			return 
				n is WhileStatement ||
 				n is DoWhileStatement ||
				n is ForeachStatement ||
				n is ForStatement;
		}

		void IntroduceSingleReturnAtTheEndOfMethod(MethodDeclaration method)
		{
			// Null for methods that return nothing. In that case returns become bare jumps.
			var returnValue = IntroduceReturnVariableDeclarationFor(method);
			ReplaceReturnStatementsByStoreFollowedByJump(method, returnValue);
			IntroduceReturnLabel(method, returnValue);
		}

		void ReplaceReturnStatementsByStoreFollowedByJump(MethodDeclaration method, VariableDeclarationStatement returnValue)
		{
			foreach (var returnStatement in ReturnStatementsOf(method))
				returnStatement.ReplaceWith(StoreFollowedByJumpFor(returnStatement.Expression, returnValue));
		}

		static IEnumerable<ReturnStatement> ReturnStatementsOf(MethodDeclaration method)
		{
			// Returns inside lambdas and anonymous methods belong to those functions and are left
			// alone.
			return method.Body
				.Descendants<ReturnStatement>()
				.Where(rs => !rs.Ancestors.Any(a => a is AnonymousMethodExpression || a is LambdaExpression));
		}

		void IntroduceReturnLabel(MethodDeclaration method, VariableDeclarationStatement returnValue)
		{
			// Runs after every return has been replaced, so the final return added here is not
			// itself rewritten.
			method.Body.Add(Label(ReturnLabel));
			
			method.Body.AddReturnStatement(returnValue != null ? returnValue.Reference() : Expression.Null);
		}

		Statement StoreFollowedByJumpFor(Expression returnExpression, VariableDeclarationStatement returnVariable)
		{
			// A return with no value only needs the jump, with nothing to store.
			if (returnExpression.IsNull)
				return Jump(ReturnLabel);

			return new BlockStatement
			{
				Statements =
				{
					returnVariable.Reference().Assign(returnExpression.Detach()).ToStatement(),
					Jump(ReturnLabel)
				}
			};
		}

		static VariableDeclarationStatement IntroduceReturnVariableDeclarationFor(MethodDeclaration method)
		{
			var returnType = ReturnTypeFor(method);
			if (returnType == null)
				return null;

			// Declared first in the body with the type's default value, so every path has a value
			// assigned before the final return.
			var returnValue = new VariableDeclarationStatement(returnType.Clone(), method.UniqueName(), DefaultValueFor(returnType.MandatoryTypeReference()));
			method.Body.InsertFirst(returnValue);
			return returnValue;
		}

		static AstType ReturnTypeFor(MethodDeclaration method)
		{
			var definition = method.Definition();
			if (definition.HasNonVoidReturnType())
				return method.ReturnType;

			// A constructor whose last statement is "return this" gets a return variable of its
			// declaring type.
			if (IsErasedConstructor(method))
				return method.DeclaringType().Reference();

			return null;
		}

		static bool IsErasedConstructor(MethodDeclaration method)
		{
			if (!method.Definition().IsConstructor)
				return false;

			var lastStatement = method.Body.Statements.LastOrNullObject();
			if (lastStatement == null)
				return false;

			var returnStatement = lastStatement as ReturnStatement;
			if (returnStatement == null)
				return false;

			return returnStatement.Expression is ThisReferenceExpression;
		}
		
		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_namespaceDeclaration = namespaceDeclaration;
			return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
		}

		static Expression DefaultValueFor(TypeReference type)
		{
			return DefaultValueBuilder.DefaultValueFor(type);
		}

		static bool GotoTargetsExistingLabel(GotoStatement gotoStatement)
		{
			return LabelStatementsIn(gotoStatement.EnclosingMethod()).Any(l => l.Label == gotoStatement.Label);
		}

		static IEnumerable<LabelStatement> LabelStatementsIn(AstNode node)
		{
			// Matches both untouched label statements and nodes carrying a replaced label's
			// annotation.
			return node.Descendants.OfType<LabelStatement>().Concat(node.Descendants.Where(n => n.HasAnnotation<LabelStatement>()).Select(n => n.Annotation<LabelStatement>()));
		}

		Statement Jump(string label)
		{
			return UppStatement("UJump", label);
		}

		Statement Label(string label)
		{
			return UppStatement("ULabel", label);
		}

		Statement UppStatement(string uppInstruction, string label)
		{
			ImportUPPReplace();

			return
				("UPPReplace." + uppInstruction)
					.ToIdentifier()
					.Invoke(
						label.ToExpression()
					)
					.ToStatement();
		}

		void ImportUPPReplace()
		{
			if (_namespaceDeclaration == null) return;

			_namespaceDeclaration.Members.Add(new UsingDeclaration { Import = new SimpleType("upp.UPPReplace") });
			_namespaceDeclaration = null;
		}
	}
}
