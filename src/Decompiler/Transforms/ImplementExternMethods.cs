/*
 * An AST transform that gives extern constructors and methods a generated body. Each visitor
 * returns at once for declarations that are not extern. Otherwise it removes the extern modifier
 * and sets a new body from ExternConstructorBodyBuilder or ExternMethodBodyBuilder, passing the
 * shared PrimitiveTypeBuilder. The exception is extern constructors with parameters, which instead
 * get the unsupported-method body and a logged warning.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using Mono.Cecil;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler.Transforms
{
	internal class ImplementExternMethods : DepthFirstAstTransform
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		private readonly Logger _logger;

		public ImplementExternMethods(
			PrimitiveTypeBuilder primitiveTypeBuilder,
			Logger logger )
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_logger = logger;
		}

		public override object VisitConstructorDeclaration( ConstructorDeclaration constructorDeclaration, object data )
		{
			if (!constructorDeclaration.IsExtern())
				return null;

			// A constructor with arguments loses its extern modifier and gets a body that only
			// reports it as unsupported, with a warning logged.
			if (constructorDeclaration.Parameters.Count > 0)
			{
				RemoveExternModifierFrom(constructorDeclaration);
				constructorDeclaration.Body = ExternMethodBodyBuilder.UnsupportedMethodBody();
				// The warning names the constructor through its MethodDefinition annotation, which
				// is null if the declaration carries none.
				_logger.Warning(constructorDeclaration, "Extern constructor [with arguments] won't be invoked: {0}", constructorDeclaration.Annotation<MethodDefinition>());
				return null;
			}

			// Only parameterless extern constructors reach this point, so the builder never has to
			// map constructor arguments.
			RemoveExternModifierFrom(constructorDeclaration);
			constructorDeclaration.Body = ExternConstructorBodyFor(constructorDeclaration);


			return null;
		}

		private BlockStatement ExternConstructorBodyFor(ConstructorDeclaration constructorDeclaration)
		{
			return ExternConstructorBodyBuilder.BodyFor(constructorDeclaration, _primitiveTypeBuilder);
		}

		public override object VisitMethodDeclaration( MethodDeclaration methodDeclaration, object data )
		{
			if (!methodDeclaration.IsExtern())
				return null;

			RemoveExternModifierFrom(methodDeclaration);
			// Unlike constructors, extern methods get a generated body whatever their parameter
			// count.
			methodDeclaration.Body = ExternMethodBodyFor(methodDeclaration);
			return null;
		}

		private BlockStatement ExternMethodBodyFor(MethodDeclaration method)
		{
			return ExternMethodBodyBuilder.BodyFor(method, _primitiveTypeBuilder);
		}

		/// <summary>
		/// Takes EntityDeclaration so the same helper serves both constructor and method
		/// declarations.
		/// </summary>
		private static void RemoveExternModifierFrom(EntityDeclaration methodDeclaration)
		{
			methodDeclaration.RemoveModifier(Modifiers.Extern);
		}
	}
}
