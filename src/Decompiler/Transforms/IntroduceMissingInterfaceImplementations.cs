using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Adds to a type a forwarding method for each interface method whose implementation goes by
	/// another name in the output, as MissingMethodDelegationsAnalysis reports them: an
	/// implementation inherited from a base type outside the interface, one method implementing
	/// several interface methods, or an override of a base type's method.
	/// </summary>
	class IntroduceMissingInterfaceImplementations : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			foreach (var pair in MissingMethodDelegationsAnalysis.For(typeDeclaration.Definition()))
				typeDeclaration.Members.Add(ForwarderFor(pair.Declaration, pair.Implementation));
			return null;
		}

		/// <summary>
		/// The forwarder takes the implementation's signature. It carries the interface method as
		/// its original method, so MangleMethodNames gives it the interface method's name, and
		/// AnnotatePropertyDispatcherWithMethodSemantic makes it a getter or setter where that
		/// method is a property accessor.
		/// </summary>
		static MethodDeclaration ForwarderFor(MethodDefinition declaration, MethodDefinition implementation)
		{
			var forwarder = new MethodDeclaration
			{
				Name = NameErasure.ErasedNameFor(declaration),
				Modifiers = Modifiers.Public,
				ReturnType = ActionScriptAstNodeBuilder.AstTypeFor(implementation.ReturnType),
				Body = new BlockStatement { ForwardingStatementFor(implementation) }
			};
			forwarder.Parameters.AddRange(implementation.Parameters.Select(ParameterDeclarationFor));
			return forwarder.WithAnnotation(new OriginalMethod(declaration));
		}

		static Statement ForwardingStatementFor(MethodDefinition implementation)
		{
			var forwarding = ForwardingExpressionFor(implementation);
			return implementation.HasNonVoidReturnType() ? forwarding.Return() : forwarding.ToStatement();
		}

		/// <summary>
		/// A property accessor is reached through its property, as an ActionScript getter or
		/// setter is; any other method is called.
		/// </summary>
		static Expression ForwardingExpressionFor(MethodDefinition implementation)
		{
			var name = NameErasure.ErasedNameFor(implementation);
			var arguments = implementation.Parameters.Select(p => p.Reference());
			if (!implementation.IsSimplePropertyAccessor())
				return new ThisReferenceExpression().Invoke(name, arguments).WithAnnotation(implementation);

			var property = new ThisReferenceExpression().Member(name).WithAnnotation(implementation);
			return implementation.IsGetter ? property : property.Assign(arguments.Single());
		}

		static ParameterDeclaration ParameterDeclarationFor(ParameterDefinition p)
		{
			return new ParameterDeclaration { Type = ActionScriptAstNodeBuilder.AstTypeFor(p.ParameterType), Name = p.Name }.WithAnnotation(p);
		}
	}
}
