using ICSharpCode.Decompiler.CSharp.Syntax;

using cil2as.Decompiler.Services;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	/// <summary>
	/// 	Marshaller members that we need to generate code to use.
	/// </summary>
	internal static class MarshallerMembers
	{
		/// <summary>
		/// All marshaller helpers resolve to the ActionScript type
		/// UnityEngine.Marshalling.Marshaller.
		/// </summary>
		private static AstType Marshaller()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("UnityEngine.Marshalling", "Marshaller", false);
		}

		/// <summary>
		/// Emits a call to Marshaller.SizeOfStrings with the given argument expression; the tree is
		/// only built here, not evaluated.
		/// </summary>
		public static Expression SizeOfStrings(Expression argument)
		{
			return Marshaller().Invoke("SizeOfStrings", argument);
		}
	}
}
