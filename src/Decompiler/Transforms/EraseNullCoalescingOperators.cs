/*
 * Rewrites every `??` into a conditional that compares the left operand with its type's default
 * value: `a ?? b` becomes `a != default ? a : b`. The default comes from the type that
 * TypeInference reports for the left side. When the left side is not a plain variable or field, it
 * is first assigned to a temporary so it is evaluated only once. The temporary is declared just
 * before the enclosing statement, or as a private static field when there is no statement.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseNullCoalescingOperators : DepthFirstAstTransform
	{        
        readonly TypeInference _typeInference;

		public EraseNullCoalescingOperators(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		/// <summary>
		/// Children are rewritten first, so in `a ?? (b ?? c)` the inner operator is already a
		/// conditional before the outer one is handled.
		/// </summary>
		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			if (binaryOperatorExpression.Operator != BinaryOperatorType.NullCoalescing)
				return null;

			var lhs = binaryOperatorExpression.Left;
			var rhs = binaryOperatorExpression.Right;
			var defaultValue = DefaultValueBuilder.DefaultValueFor(TypeOf(lhs));

			// An expression such as a call would otherwise run twice. The result is `(tmp = f())
			// != default ? tmp : rhs`.
			if (RequiresVariable(lhs))
			{
			    var varDecl = UniqueVariableFor(lhs);
                binaryOperatorExpression.ReplaceWith(
                    varDecl.Reference().Assign(lhs.Detach()).NotEqual(defaultValue).Conditional(varDecl.Reference(), rhs.Detach()));
            }
            else
            {
                // A variable or field is simply read twice, so the left side is detached for the
                // test and cloned for the result branch.
                binaryOperatorExpression.ReplaceWith(
                    lhs.Detach().NotEqual(defaultValue).Conditional(lhs.Clone(), rhs.Detach()));
            }

			return null;
		}

		/// <summary>
		/// When the declaration becomes a field, the returned statement is not inserted anywhere.
		/// Callers use it only to build references by name and type.
		/// </summary>
		private VariableDeclarationStatement UniqueVariableFor(Expression lhs)
		{

            var varDecl = new VariableDeclarationStatement(AstTypeFor(TypeOf(lhs)), UniqueVariableNameFor(lhs), null);

            var enclosingStatement = lhs.Enclosing<Statement>();
            // A field initializer has no statement: the temporary becomes a static field of the
            // type instead.
            if (enclosingStatement == null)
            {
                lhs.EnclosingType().Members.Add(new FieldDeclaration { Modifiers = Modifiers.Private | Modifiers.Static, ReturnType = varDecl.Type.Clone(), Variables = { new VariableInitializer(varDecl.VariableName()) } });
                return varDecl;
            }
            // The declaration goes before the enclosing statement so the temporary exists before
            // the assignment inside that statement runs.
            enclosingStatement.Parent.InsertChildBefore<Statement>(enclosingStatement, varDecl, BlockStatement.StatementRole);


		    return varDecl;
        }

	    private TypeReference TypeOf(Expression lhs)
		{
            return _typeInference.TypeOf(lhs);
		}

		private static string UniqueVariableNameFor(Expression lhs)
		{
			var enclosingMethod = lhs.EnclosingMethod();
			return enclosingMethod != null ? enclosingMethod.UniqueName() : lhs.EnclosingType().UniqueName();
		}
        
        static AstType AstTypeFor(TypeReference type)
	    {
	        return ActionScriptAstNodeBuilder.AstTypeFor(type);
	    }

		static bool RequiresVariable (Expression lhs)
		{
			// Expressions annotated as an IL variable or a field reference can be re-read without
			// side effects, so they need no temporary.
			return lhs.Annotation<ILVariable>() == null && lhs.Annotation<FieldReference>() == null;
		}
	}
}
