// Stands in for ICSharpCode.Decompiler.DecompilerContext of the old ICSharpCode.Decompiler API, which
// ICSharpCode.Decompiler 10.1 no longer has. Its Settings are 10.1's own DecompilerSettings.
using System.Threading;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Transforms;
using ICSharpCode.Decompiler.CSharp.TypeSystem;
using Mono.Cecil;

namespace ICSharpCode.Decompiler
{
	/// <summary>
	/// What a decompilation works on: the module, the type, the settings and the cancellation token.
	/// Member accesses are always written with their target (this.x, Type.x), and no ref locals are
	/// introduced, and params arguments stay in their array, as the old decompiler wrote them.
	/// </summary>
	public class DecompilerContext
	{
		public DecompilerContext(ModuleDefinition currentModule)
		{
			CurrentModule = currentModule;
			Settings = new DecompilerSettings(LanguageVersion.CSharp4) { AlwaysQualifyMemberReferences = true, UseRefLocalsForAccurateOrderOfEvaluation = false, ExpandParamsArguments = false };
		}

		internal ModuleDefinition CurrentModule { get; private set; }

		public TypeDefinition CurrentType { get; set; }

		public CancellationToken CancellationToken { get; set; }

		public DecompilerSettings Settings { get; private set; }

		/// <summary>
		/// The context of 10.1's last run for this context, for the steps held back from that run.
		/// </summary>
		internal TransformContext TransformContext { get; set; }

		/// <summary>
		/// The namespaces in scope at the root of 10.1's last run for this context.
		/// </summary>
		internal UsingScope UsingScope { get; set; }
	}
}
