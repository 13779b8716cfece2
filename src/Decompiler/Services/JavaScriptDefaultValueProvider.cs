/*
 * Gives every type the expression that DefaultValueBuilder builds, with no null shortcut; unlike
 * the ActionScript provider, reference types get the built default too.
 */
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
    internal class JavaScriptDefaultValueProvider : IDefaultValueProvider
    {
        public JavaScriptDefaultValueProvider()
        {
        }

        public Expression DefaultValueFor(TypeReference type)
        {
            return DefaultValueBuilder.DefaultValueFor(type);
        }
    }
}
