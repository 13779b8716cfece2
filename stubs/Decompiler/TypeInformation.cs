// Stands in for ICSharpCode.Decompiler.Ast.TypeInformation of the old ICSharpCode.Decompiler API,
// which ICSharpCode.Decompiler 10.1 no longer has.
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Annotation on an expression: the type the expression itself has.
	/// </summary>
	public class TypeInformation
	{
		private readonly TypeReference _inferredType;

		public TypeInformation(TypeReference inferredType)
		{
			_inferredType = inferredType;
		}

		public TypeReference InferredType
		{
			get { return _inferredType; }
		}
	}
}
