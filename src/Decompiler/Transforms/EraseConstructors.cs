/*
 * Rewrites instance constructors into ordinary methods, so that creating an object becomes a
 * two-step call. A class with no instance constructor that carries a MethodDefinition annotation
 * gets a generated default constructor. Renamed constructors become protected methods that first
 * call the required base or chained constructor and end by returning this. Constructors marked as
 * not renamed only have their base initializer moved into the body. Matching object creations
 * become `new T().Constructor(args)`. Constructor bodies are visited before they are converted, so
 * creations inside them are already rewritten when PatchConstructorBody folds `this = ...`
 * assignments into calls on this.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseConstructors : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var definition = typeDeclaration.Definition();
			// Interfaces and enums get no default constructor, and their members are not visited
			// at all, because null is returned before the base call.
			if (definition.IsInterface || definition.IsEnum())
				return null;
			
			// The default constructor is added before the members are visited. It is already a
			// MethodDeclaration, so VisitConstructorDeclaration will not convert it a second time.
			if (NeedsDefaultConstructor(typeDeclaration))
				AddDefaultConstructorTo(typeDeclaration);

            base.VisitTypeDeclaration(typeDeclaration, data);
			return null;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration ctorDeclaration, object data)
		{
            // Children are rewritten first, so object creations in the body are already
            // Constructor calls when MethodDeclarationFrom patches it.
            base.VisitConstructorDeclaration(ctorDeclaration, data);
			var methodDefinition = ctorDeclaration.Annotation<MethodDefinition>();
			// Static constructors, and constructors without a Cecil definition, stay as they are.
			if (methodDefinition == null || methodDefinition.IsStatic)
				return null;
			
			if (methodDefinition.IsNotRenamed())
			{
				MoveInitializerToConstructorBody(ctorDeclaration);
				return null;
			}

			ctorDeclaration.ReplaceWith(MethodDeclarationFrom(ctorDeclaration, methodDefinition));
			return null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
            base.VisitObjectCreateExpression(objectCreateExpression, data);
			var constructor = objectCreateExpression.Annotation<MethodReference>();
			// A creation stays a plain new expression when it has no constructor annotation, when
			// its type is System.Object, or when its constructor is marked as not renamed.
			if (IsNotRenamedConstructor(constructor))
				return null;

			// Example: new Foo(1, 2) becomes new Foo().Constructor(1, 2). The arguments are
			// detached from the old node, and the result keeps the constructor annotation and is
			// typed as the declaring type.
			var invocation = ObjectCreateExpressionFor(objectCreateExpression.Type.Detach())
				.Invoke("Constructor", objectCreateExpression.Arguments.DetachAll())
				.WithAnnotation(constructor)
				.WithAnnotation(new IntroducedMethodReturningNonCopiedThis())
				.WithTypeInformation(constructor.DeclaringType);
			// The Constructor member reference also gets the original-method annotation, as
			// InvocationOf does for chained calls.
			AnnotateWithOriginalMethod(invocation.Target);
			objectCreateExpression.ReplaceWith(invocation);
			return null;
		}

		static ObjectCreateExpression ObjectCreateExpressionFor(AstType type)
		{
			var objectCreate = new ObjectCreateExpression(type);
			// For a generic instance such as List<int>, typeof(List<int>) is passed to the new
			// expression. It uses a clone because the type node is already a child of the
			// creation.
			if (type.IsGenericInstance())
				objectCreate.Arguments.Add(new TypeOfExpression(type.Clone()));
			return objectCreate;
		}

		static bool IsNotRenamedConstructor(MethodReference method)
		{
			return method == null
				|| method.DeclaringType.IsSystemObject()
				|| method.CheckedResolve().IsNotRenamed();
		}

		static void MoveInitializerToConstructorBody(ConstructorDeclaration ctorDeclaration)
		{
			// A missing initializer leaves the body unchanged. A this(...) initializer throws,
			// because only a base(...) call can be moved.
			if (ctorDeclaration.Initializer.IsNull)
				return;
			
			if (ctorDeclaration.Initializer.ConstructorInitializerType != ConstructorInitializerType.Base)
				throw Errors.InvalidNode(ctorDeclaration.Initializer, "[NotRenamed] constructors cannot call other constructors.");

			// The base call becomes the first statement, so it still runs before the rest of the
			// body, as the initializer did.
			ctorDeclaration.Body.InsertFirst(new BaseReferenceExpression().Invoke(ctorDeclaration.Initializer.Arguments.DetachAll()));
		}

		static bool NeedsDefaultConstructor(TypeDeclaration typeDeclaration)
		{
			var definition = typeDeclaration.Definition();
			// Static classes, value types and types carrying the not-renamed attribute never
			// receive a generated constructor.
			if (definition.IsStaticClass() || definition.IsValueType || definition.HasNotRenamedAttribute())
				return false;
			// Otherwise a constructor is needed when no instance constructor declaration carries a
			// MethodDefinition annotation.
			return !typeDeclaration.ConstructorDeclarations()
				.Where(ctor => !ctor.IsStatic())
				.Any(ctor => ctor.HasAnnotation<MethodDefinition>());
		}

		static void AddDefaultConstructorTo(TypeDeclaration typeDeclaration)
		{
		    // The definition's default constructor supplies the name and annotation. The empty
		    // ConstructorDeclaration has no initializer, so MethodDeclarationFrom inserts the
		    // default base-constructor call.
		    var defaultConstructor = typeDeclaration.Definition().MandatoryDefaultConstructor();
		    typeDeclaration.Members.Add(
                MethodDeclarationFrom(new ConstructorDeclaration { Body = new BlockStatement() }, defaultConstructor));
		}

		static MethodDeclaration MethodDeclarationFrom(ConstructorDeclaration ctorDeclaration, MethodDefinition method)
		{
			// The method keeps the constructor's name, returns its declaring type and is
			// protected. Its body and parameters are moved out of the old declaration.
			var methodDeclaration = new MethodDeclaration
			{
				Name = method.Name,
				ReturnType = ActionScriptAstNodeBuilder.AstTypeFor(method.DeclaringType),
				Body = ctorDeclaration.Body.Detach(),
				Modifiers = Modifiers.Protected
			}.WithAnnotation(method);
			ctorDeclaration.Parameters.MoveTo(methodDeclaration.Parameters);

			AnnotateWithOriginalMethod(methodDeclaration);

			// The order matters: the base or chained call is inserted, then returns are patched,
			// and only then is return this appended. Appending earlier would make
			// PatchConstructorBody throw on that valued return.
			var initializer = ctorDeclaration.Initializer;
			if (initializer.IsNull)
				InsertDefaultBaseConstructorInvocationIn(methodDeclaration.Body, method);
			else
				InsertInitializerIn(initializer, methodDeclaration.Body);

			methodDeclaration.AcceptVisitor(new PatchConstructorBody(), null);
			methodDeclaration.Body.AddReturnStatement(new ThisReferenceExpression());

			return methodDeclaration;
		}

		static void InsertInitializerIn(ConstructorInitializer initializer, BlockStatement body)
		{
			var constructorReference = initializer.Annotation<MethodReference>();
			// The call is inserted only when IsRequiredConstructorCall accepts the resolved
			// target. Both this(...) and base(...) initializers end up as
			// this.<DeclaringTypeName>(args).
			if (IsRequiredConstructorCall(constructorReference.CheckedResolve()))
				body.InsertFirst(InvocationOf(constructorReference, initializer.Arguments.DetachAll()));
		}

		static void InsertDefaultBaseConstructorInvocationIn(BlockStatement block, MethodDefinition thisCtor)
		{
			// Value types get no implicit base-constructor call.
			if (thisCtor.DeclaringType.IsValueType)
				return;
			var baseCtor = thisCtor.DeclaringType.BaseType.MandatoryDefaultConstructor();
			if (IsRequiredConstructorCall(baseCtor))
				block.InsertFirst(InvocationOf(baseCtor, new Expression[0]));
		}

		/// <summary>
		/// Rewrites a converted constructor body so that every exit yields this.
		/// </summary>
		class PatchConstructorBody : DepthFirstAstTransform
		{
		    public override object VisitReturnStatement(ReturnStatement returnStatement, object data)
		    {
		        // A bare return becomes return this. A return with a value is reported as
		        // unexpected.
		        if (!returnStatement.Expression.IsNull)
		            throw Errors.Unexpected(returnStatement);

                returnStatement.Expression = new ThisReferenceExpression();
		        return null;
		    }

            public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
			{
				base.VisitAssignmentExpression(assignmentExpression, data);

				// Folds this = new S().M(args) into this.M(args): the object creation is replaced
				// by the detached this node, and the invocation takes the assignment's place.
				var leftThis = assignmentExpression.Left as ThisReferenceExpression;
				if (leftThis == null)
					return null;
				
				var rightInvocation = assignmentExpression.Right as InvocationExpression;
				if (rightInvocation == null)
					return null;

				var targetMemberReferenceExpression = rightInvocation.Target as MemberReferenceExpression;
				if (targetMemberReferenceExpression == null)
					return null;
				
				var objectCreate = targetMemberReferenceExpression.Target as ObjectCreateExpression;
				if (objectCreate == null)
					return null;
				
				objectCreate.ReplaceWith(leftThis.Detach());
				assignmentExpression.ReplaceWith(rightInvocation);
				return null;
			}

		    /// <summary>
		    /// Nested anonymous methods are not entered, so their own return statements keep their
		    /// values.
		    /// </summary>
		    public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		    {
		        return null;
		    }
		}

		/// <summary>
		/// A constructor call is emitted unless the constructor belongs to System.Object or is an
		/// internal call.
		/// </summary>
		static bool IsRequiredConstructorCall(MethodDefinition ctor)
		{
			if (ctor.DeclaringType.IsSystemObject())
				return false;
			if (ctor.IsInternalCall)
				return false;
			return true;
		}

		static Expression InvocationOf(MethodReference ctor, IEnumerable<Expression> arguments)
		{
			// Builds this.<DeclaringTypeName>(args) and annotates it with the constructor
			// reference.
			var invocation = new ThisReferenceExpression()
				.Invoke(ctor.DeclaringType.Name, arguments)
				.WithAnnotation(ctor);
			AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(invocation.Target);
			return invocation;
		}

		static void AnnotateWithOriginalMethod(AstNode node)
		{
			AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(node);
		}
	}
}
