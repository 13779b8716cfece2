/*
 * Replaces each abstract method's body with a statement throwing an error that says abstract
 * methods should never be called. It then swaps the method's abstract modifier for virtual, after
 * nested nodes have been visited.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseAbstractMethods : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			if (!methodDeclaration.IsAbstract())
				return null;
			methodDeclaration.Body = new BlockStatement
			{
				ActionScriptAstNodeBuilder.ThrowError("Abstract methods should never be called".ToExpression())
			};
			methodDeclaration.RemoveModifier(Modifiers.Abstract);
			methodDeclaration.AddModifier(Modifiers.Virtual);
			return null;
		}
	}
}
