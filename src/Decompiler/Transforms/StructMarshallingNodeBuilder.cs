/*
 * Builds a Type.SizeOf member access for a struct given either as metadata or as an AST type. The
 * AST type is cloned, so the caller's node can stay where it is in its own tree.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
    internal static class StructMarshallingNodeBuilder
    {
        public static MemberReferenceExpression SizeOf(TypeReference structType)
        {
            return SizeOf(ActionScriptAstNodeBuilder.AstTypeFor(structType));
        }

        public static MemberReferenceExpression SizeOf(AstType type)
        {
            return type.Clone().Member("SizeOf");
        }
    }
}
