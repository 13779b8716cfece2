// Stands in for ICSharpCode.Decompiler.ILAst.ILVariable of the old ICSharpCode.Decompiler API, which
// ICSharpCode.Decompiler 10.1 no longer has.
using Mono.Cecil;

namespace ICSharpCode.Decompiler.ILAst
{
	/// <summary>
	/// Annotation on the identifier of a local or a parameter; every identifier of the same
	/// variable in a decompiled tree carries the same instance.
	/// </summary>
	public class ILVariable
	{
		public TypeReference Type { get; set; }

		/// <summary>
		/// The parameter this variable is, or null for a local.
		/// </summary>
		public ParameterDefinition OriginalParameter { get; set; }

		public bool IsParameter
		{
			get { return OriginalParameter != null; }
		}
	}
}
