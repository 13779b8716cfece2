/*
 * Replaces custom event declarations with plain methods and rewrites event-update statements into
 * direct calls. Each add or remove accessor becomes a void method named after its metadata method.
 * The method takes one parameter named value of the event's type, copies the event's modifiers and
 * moves the accessor's body over. A statement assigning to an event, whose right side is a binary
 * expression on the same accessor, becomes a call of that accessor on the member's target.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Events are an unsupported AST node. Custom event declarations are converted into their
	/// add and remove accessor methods, and event assignments into calls to those methods.
	/// </summary>
	internal class EraseEvents : DepthFirstAstTransform
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public EraseEvents(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitCustomEventDeclaration(CustomEventDeclaration eventDeclaration, object data)
		{
			// Both accessor methods are added to the enclosing type before the event itself is
			// removed. Returning null stops the visit from descending into the event.
			var typeDeclaration = eventDeclaration.EnclosingType();
			typeDeclaration.Members.Add(MethodFor(eventDeclaration.AddAccessor, eventDeclaration));
			typeDeclaration.Members.Add(MethodFor(eventDeclaration.RemoveAccessor, eventDeclaration));

			typeDeclaration.Members.Remove(eventDeclaration);

			return null;
		}

		// events have been erased, so we need to transform +=/-= accessor calls into method calls
		public override object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			var eventAssignment = expressionStatement.Expression as AssignmentExpression;
			if (eventAssignment == null)
				return null;

			// The left side must carry an event annotation, and its method annotation is the
			// accessor that gets called.
			var accessor = EventAccessorReferenceFrom(eventAssignment.Left);
			if (accessor == null)
				return null;

			var binaryOperatorExpression = eventAssignment.Right as BinaryOperatorExpression;
			if (binaryOperatorExpression == null)
				return null;

			var eventFromBinaryOperatorExpressionLeft = EventAccessorReferenceFrom(binaryOperatorExpression.Left);
			// The right side's left operand must resolve to the very same accessor method. The
			// operator itself is not checked, because the accessor identity already decides
			// between add and remove.
			if (accessor != eventFromBinaryOperatorExpressionLeft)
				return null;

			var memberReferenceExpression = eventAssignment.Left as MemberReferenceExpression;
			if (memberReferenceExpression == null)
				return null;

			// For example, this.Changed = this.Changed + handler becomes a call on this of the
			// recorded accessor's name with handler as the argument. The call is annotated with
			// that accessor.
			expressionStatement.Expression.ReplaceWith(
				memberReferenceExpression.Target.Detach()
					.Invoke(accessor.Name, binaryOperatorExpression.Right.Detach())
					.WithAnnotation(accessor));

			return null;
		}

		private static MethodDefinition EventAccessorReferenceFrom(Expression expression)
		{
			// Returns null when the event annotation is absent; otherwise it returns whatever
			// method annotation is present, which may itself be null.
			return expression.Annotation<EventDefinition>() == null ? null : expression.Annotation<MethodDefinition>();
		}

		private MethodDeclaration MethodFor(Accessor accessor, CustomEventDeclaration eventDeclaration)
		{
			var method = accessor.Annotation<MethodDefinition>();
			// An accessor without a method annotation cannot be named, so an ArgumentException is
			// thrown.
			if (method == null)
				throw new ArgumentException();
			return new MethodDeclaration
				{
					Name = method.Name,
					ReturnType = _primitiveTypeBuilder.Void(),
					Parameters =
						{
							new ParameterDeclaration {
								// The parameter type is cloned from the event declaration, while
								// the body is detached and moved, leaving the accessor empty.
								Type = eventDeclaration.ReturnType.Clone(),
								Name = "value" }
						},
						Modifiers = eventDeclaration.Modifiers,
						Body = accessor.Body.Detach()
				}.WithAnnotation(method);
		}
	}
}
