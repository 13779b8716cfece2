/*
 * Replaces indexing into a string with a charCodeAt call, so s[2] becomes s.charCodeAt(2). Only
 * indexers annotated with the Chars property of System.String match. Children are rewritten first,
 * so indexers nested in the target or the index are handled too.
 */
using Unity.CecilTools;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class ReplaceStringIndexer : DepthFirstAstTransform
    {
        public ReplaceStringIndexer()
        {}
        public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
        {
            base.VisitIndexerExpression(indexerExpression, data);
            var property = indexerExpression.Annotation<Mono.Cecil.PropertyDefinition>();
            if (property == null)
                return null;
                
            if (property.Name != "Chars" || property.DeclaringType.FullName != "System.String")
                return null;
            
            indexerExpression.ReplaceWith(indexerExpression.Target.Detach().Invoke("charCodeAt", indexerExpression.Arguments.DetachAll()));
            return null;
        }
    }
}
