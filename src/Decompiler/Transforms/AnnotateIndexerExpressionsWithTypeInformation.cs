/*
 * For each indexer whose target type inference reports as an array, records the array's element
 * type on the indexer expression. Targets with an unknown or non-array type are left without this
 * information.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;
using Unity.CecilTools;

namespace cil2as.Decompiler.Transforms
{
    internal class AnnotateIndexerExpressionsWithTypeInformation : ErrorLoggingDepthFirstAstTransform
    {
        private readonly TypeInference _typeInference;

        public AnnotateIndexerExpressionsWithTypeInformation(TypeInference typeInference)
        {
            _typeInference = typeInference;
        }

        public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
        {
            // Children are visited first, so nested indexers such as a[i][j] get their annotation
            // before the outer one.
            base.VisitIndexerExpression(indexerExpression, data);
            TypeReference type = _typeInference.TypeOf(indexerExpression.Target);
            if (type == null) return null;
            if (!type.IsArray) return null;
            indexerExpression.WithTypeInformation(ElementType.For(type));
            return null;
        }
    }
}
