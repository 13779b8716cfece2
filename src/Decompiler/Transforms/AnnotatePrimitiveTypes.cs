/*
 * Attaches a Cecil TypeReference to each C# keyword type reached by the walk. Most keywords map to
 * the provider's TypeSystem entries, while decimal and struct are resolved through the provider
 * from System.Decimal and System.ValueType. Subtrees under generic constraints are not visited,
 * and any other keyword throws NotImplementedException.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class AnnotatePrimitiveTypes : DepthFirstAstTransform
    {
        private readonly ITypeSystemProvider _typeSystemProvider;

        public AnnotatePrimitiveTypes(ITypeSystemProvider typeSystemProvider)
        {
            _typeSystemProvider = typeSystemProvider;
        }

        public override object VisitPrimitiveType(PrimitiveType primitiveType, object data)
        {
            // The annotation is added before the children are visited.
            primitiveType.AddAnnotation(PrimitiveTypeReferenceFor(primitiveType.Keyword));
            return base.VisitPrimitiveType(primitiveType, data);
        }

        public override object VisitConstraint(Constraint constraint, object data)
        {
            // Returning without calling the base skips the whole constraint, so keywords inside a
            // where clause get no type reference.
            return null;
        }

        private TypeReference PrimitiveTypeReferenceFor(string keyword)
        {
            switch (keyword)
            {
                case "void":
                    return TypeSystem().Void;
                case "bool":
                    return TypeSystem().Boolean;
                case "char":
                    return TypeSystem().Char;
                case "byte":
                    return TypeSystem().Byte;
                case "sbyte":
                    return TypeSystem().SByte;
                case "short":
                    return TypeSystem().Int16;
                case "int":
                    return TypeSystem().Int32;
                case "long":
                    return TypeSystem().Int64;
                case "ulong":
                    return TypeSystem().UInt64;
                case "ushort":
                    return TypeSystem().UInt16;
                case "uint":
                    return TypeSystem().UInt32;
                case "float":
                    return TypeSystem().Single;
                case "double":
                    return TypeSystem().Double;
                case "object":
                    return TypeSystem().Object;
                case "string":
                    return TypeSystem().String;
                case "decimal":
                    return TypeReferenceFor<decimal>(); //no decimal type in cecil
                case "struct":
                    // The struct keyword maps to System.ValueType.
                    return TypeReferenceFor<ValueType>();
                default:
                    // A keyword missing from this list stops the transform with an exception
                    // rather than leaving the node unannotated.
                    throw new NotImplementedException("type reference for " + keyword);
            }
        }

        /// <summary>
        /// Resolves the runtime type through the provider, so the reference belongs to whatever
        /// module the provider targets.
        /// </summary>
        private TypeReference TypeReferenceFor<T>()
        {
            return _typeSystemProvider.TypeReferenceFor(typeof(T));
        }

        /// <summary>
        /// Read from the provider on every call instead of being cached in a field.
        /// </summary>
        private TypeSystem TypeSystem()
        {
            return _typeSystemProvider.TypeSystem;
        }              
    }
}
