/*
 * Chooses the initial value expression for a variable of a given type. Signed and unsigned 64-bit
 * integers, float, double, value types and generic instances whose element type is a value type
 * get the value from DefaultValueBuilder. Every other type, including Int32 and bool, gets a null
 * expression.
 */
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Decompiler.Services
{
    internal class ActionScriptDefaultValueProvider : IDefaultValueProvider
    {
        public ActionScriptDefaultValueProvider()
        {
        }

        public Expression DefaultValueFor(TypeReference type)
        {
            return NeedsDefaultValue(type)
                ? DefaultValueBuilder.DefaultValueFor(type)
                : Expression.Null;
        }

        private static bool NeedsDefaultValue(TypeReference variableType)
        {
            switch (variableType.MetadataType)
            {
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.ValueType:
                    return true;
                case MetadataType.GenericInstance:
                    // For a generic instance the decision rests on the element type that
                    // ElementType.For returns: a generic struct instance gets a built default,
                    // while an instance of a generic class such as List<int> gets null.
                    return ElementType.For(variableType).IsValueType;
                default:
                    return false;
            }
        }
    }
}
