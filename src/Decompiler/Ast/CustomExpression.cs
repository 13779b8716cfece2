/*
 * Base class for expression nodes that the library's own syntax tree does not define; pattern
 * matching against such a node always throws NotSupportedException.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;

namespace cil2as.Decompiler.Ast
{
    public abstract class CustomExpression : Expression
    {
        protected CustomExpression()
        {
        }

        protected override bool DoMatch(AstNode other, Match match)
        {
            throw new System.NotSupportedException();
        }
    }
}
