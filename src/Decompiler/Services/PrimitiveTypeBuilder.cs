/*
 * Hands out syntax tree type nodes for five core types: int, string, void, float and object. Each
 * call reads the TypeReference from the provider's current type system and converts it through
 * ActionScriptAstNodeBuilder.AstTypeFor.
 */
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
    public class PrimitiveTypeBuilder
    {
        private readonly ITypeSystemProvider _typeSystemProvider;

		public PrimitiveTypeBuilder(ITypeSystemProvider typeSystemProvider)
		{
			_typeSystemProvider = typeSystemProvider;
		}

        public AstType Int()
        {
            return AstTypeFor(TypeSystem.Int32);
        }

        public AstType String()
        {
            return AstTypeFor(TypeSystem.String);
        }

        public AstType Void()
        {
            return AstTypeFor(TypeSystem.Void);
        }

        public AstType Single()
        {
            return AstTypeFor(TypeSystem.Single);
        }

        public AstType Object()
        {
            return AstTypeFor(TypeSystem.Object);
        }

        private TypeSystem TypeSystem
        {
            // The type system is looked up on every call rather than stored, so a provider that
            // changes its TypeSystem is followed.
            get { return _typeSystemProvider.TypeSystem; }
        }

		private static AstType AstTypeFor(TypeReference typeRef)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(typeRef);
        }
    }
}
