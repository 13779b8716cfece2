using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no static constructors, but it runs a class's static initializers once,
	/// when the class is first used. The static constructor becomes a private static method,
	/// called by the initializer of a static field added after every other member, so its body
	/// runs once, before the first use of the type and after the static field initializers, as
	/// in C#.
	/// </summary>
	class PreserveStaticConstructorSemantics : ErrorLoggingDepthFirstAstTransform
	{
		private const string StaticConstructorName = "$StaticConstructor";
		private const string StaticConstructorInvokedName = "$StaticConstructorInvoked";

		public override object VisitConstructorDeclaration(ConstructorDeclaration ctorDeclaration, object data)
		{
			if (!ctorDeclaration.IsStatic())
				return base.VisitConstructorDeclaration(ctorDeclaration, data);

			var typeDeclaration = ctorDeclaration.DeclaringType();
			var method = MethodDeclarationFrom(ctorDeclaration);
			ctorDeclaration.Remove();
			typeDeclaration.Members.Add(method);
			typeDeclaration.Members.Add(StaticConstructorInvocationFor(typeDeclaration));
			return null;
		}

		/// <summary>
		/// The method keeps the constructor's annotations (its MethodDefinition among them) and
		/// returns true, so a field initializer can call it.
		/// </summary>
		static MethodDeclaration MethodDeclarationFrom(ConstructorDeclaration ctorDeclaration)
		{
			var methodDeclaration = new MethodDeclaration
			{
				Name = StaticConstructorName,
				Modifiers = Modifiers.Private | Modifiers.Static,
				ReturnType = Boolean(),
				Body = ctorDeclaration.Body.Detach()
			}.WithAnnotations(ctorDeclaration);

			methodDeclaration.Body.AcceptVisitor(new PatchStaticConstructorBody(), null);
			methodDeclaration.Body.AddReturnStatement(true.ToExpression());
			return methodDeclaration;
		}

		/// <summary>
		/// private static var $StaticConstructorInvoked: Boolean = T.$StaticConstructor();
		/// </summary>
		static FieldDeclaration StaticConstructorInvocationFor(TypeDeclaration typeDeclaration)
		{
			return new FieldDeclaration
			{
				Modifiers = Modifiers.Private | Modifiers.Static,
				ReturnType = Boolean(),
				Variables = { new VariableInitializer(StaticConstructorInvokedName, typeDeclaration.Reference().Invoke(StaticConstructorName)) }
			};
		}

		static AstType Boolean()
		{
			return new PrimitiveType("Boolean");
		}

		class PatchStaticConstructorBody : DepthFirstAstTransform
		{
			/// <summary>
			/// Bare returns become return true, as every exit of the method yields true.
			/// </summary>
			public override object VisitReturnStatement(ReturnStatement returnStatement, object data)
			{
				returnStatement.Expression = true.ToExpression();
				return null;
			}

			/// <summary>
			/// Returns in anonymous methods belong to them, so they are not descended into.
			/// </summary>
			public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
			{
				return null;
			}

			public override object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
			{
				return null;
			}
		}
	}
}
