/*
 * After nested declarations are visited, each type declaration whose Cecil definition
 * ValueTypePoolBuilder.IsPoolableStruct accepts is handed to the injected builder, which adds a
 * pool to it.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceValueTypePools : ErrorLoggingDepthFirstAstTransform
	{
		private readonly ValueTypePoolBuilder _valueTypePoolBuilder;
		
		public IntroduceValueTypePools(ValueTypePoolBuilder valueTypePoolBuilder)
		{
			_valueTypePoolBuilder = valueTypePoolBuilder;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);

			var type = typeDeclaration.Definition();
			if (!ValueTypePoolBuilder.IsPoolableStruct(type))
				return null;

			_valueTypePoolBuilder.IntroduceValueTypePool(typeDeclaration);
			return null;
		}
	}
}
