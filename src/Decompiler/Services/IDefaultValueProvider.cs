using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// The expression a variable of the given type starts with in the target language.
	/// </summary>
	public interface IDefaultValueProvider
	{
		Expression DefaultValueFor(TypeReference type);
	}
}
