/*
 * Replaces properties and indexers with plain methods and rewrites indexer uses into calls to
 * their accessor methods. The getter and setter of each declaration become MethodDeclarations
 * inserted right after it, carrying the Cecil accessor and, for simple property accessors, a
 * MethodSemantic annotation; the declaration itself is then removed. Indexer reads become getter
 * calls on the detached target, and assignments to an indexer become setter calls with the
 * assigned value appended. Indexers that lack a PropertyDefinition annotation, or whose property
 * is NotRenamed, stay indexers.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class ConvertPropertyAccessors : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitPropertyDeclaration (PropertyDeclaration propertyDeclaration, object data)
		{
			// Children are visited first, so accessor bodies are already rewritten before they are
			// detached into the new methods.
			base.VisitPropertyDeclaration (propertyDeclaration, data);
			ConvertAccessors (propertyDeclaration, propertyDeclaration.Getter, propertyDeclaration.Setter, propertyDeclaration.Annotation<PropertyDefinition>());
			return null;
		}

		public override object VisitIndexerDeclaration (IndexerDeclaration indexerDeclaration, object data)
		{
			base.VisitIndexerDeclaration (indexerDeclaration, data);
			ConvertAccessors (indexerDeclaration, indexerDeclaration.Getter, indexerDeclaration.Setter, indexerDeclaration.Annotation<PropertyDefinition>());
			return null;
		}

		public override object VisitIndexerExpression (IndexerExpression indexerExpression, object data)
		{
			// Target and arguments are converted first, so the call built below receives already
			// rewritten subexpressions.
			base.VisitIndexerExpression (indexerExpression, data);

			var indexerProperty = indexerExpression.Annotation<PropertyDefinition>();

			if (indexerProperty == null || IsNotRenamed (indexerProperty))
				return null;

			// The getter comes from the expression's own MethodReference annotation, e.g. list[i]
			// becomes list.get_Item(i).
			indexerExpression.ReplaceWith (IndexerAccessorInvocationFrom (indexerExpression, GetterFor (indexerExpression)));

			return null;
		}

		public override object VisitAssignmentExpression (AssignmentExpression assignmentExpression, object data)
		{
			// An indexer on the left is handled before any child is visited, because visiting it
			// as a read would turn the target of the write into a getter call.
			var indexerExpression = assignmentExpression.Left as IndexerExpression;
			if (indexerExpression == null)
				return base.VisitAssignmentExpression (assignmentExpression, data);

			var indexerProperty = indexerExpression.Annotation<PropertyDefinition>();

			if (indexerProperty == null || IsNotRenamed (indexerProperty))
				return base.VisitAssignmentExpression (assignmentExpression, data);

			return VisitAssignmentToIndexerProperty (assignmentExpression, indexerExpression, indexerProperty);
		}

		object VisitAssignmentToIndexerProperty (AssignmentExpression assignmentExpression, IndexerExpression indexerExpression, PropertyDefinition indexerProperty)
		{
			var invocation = IndexerAccessorInvocationFrom (indexerExpression, indexerProperty.SetMethod);
			// The assigned value becomes the final argument, e.g. a[i] = v becomes a.set_Item(i,
			// v).
			invocation.Arguments.Add (assignmentExpression.Right.Detach());
			assignmentExpression.ReplaceWith (invocation);
			// Children of the new call are visited afterwards, so index and value expressions are
			// still converted even though the assignment node itself was replaced.
			return VisitChildren (invocation, null);
		}

		static bool IsNotRenamed (PropertyDefinition indexerProperty)
		{
			return AttributePredicates.IsNotRenamed(indexerProperty);
		}

		static MethodReference GetterFor (IndexerExpression indexerExpression)
		{
			return indexerExpression.Annotation<MethodReference>();
		}

		static InvocationExpression IndexerAccessorInvocationFrom (IndexerExpression indexerExpression, MethodReference accessor)
		{
			// Detaching target and arguments lets them move into the new invocation, and the
			// accessor annotation lets later passes identify the called method.
			return indexerExpression.Target.Detach().Invoke(
				accessor.Name,
				indexerExpression.Arguments.DetachAll()).WithAnnotation(accessor);
		}

		static void ConvertAccessors (EntityDeclaration memberDeclaration, Accessor getter, Accessor setter, PropertyDefinition propertyDefinition)
		{
			// Both accessors are inserted directly after the declaration, setter first, so the
			// getter ends up before the setter; the declaration is removed last because it is the
			// anchor for both insertions.
			ConvertAccessor (setter, memberDeclaration, MethodSemantic.Setter, propertyDefinition.SetMethod);
			ConvertAccessor (getter, memberDeclaration, MethodSemantic.Getter, propertyDefinition.GetMethod);
			memberDeclaration.Remove ();
		}

		static void ConvertAccessor (Accessor accessor, EntityDeclaration originalMemberDeclaration, MethodSemantic semantic, MethodDefinition methodDefinition)
		{
			// A missing accessor, as in a get-only property, produces no method.
			if (accessor.IsNull)
				return;

			var function = AccessorToMethod (accessor, originalMemberDeclaration, semantic, methodDefinition);
			InsertAfter (originalMemberDeclaration, function);
		}

		static void InsertAfter (AstNode property, EntityDeclaration function)
		{
			property.Parent.InsertChildAfter (property, function, Roles.TypeMemberRole);
		}

		static MethodDeclaration AccessorToMethod (Accessor accessor, EntityDeclaration propertyOrIndexer, MethodSemantic semantic, MethodDefinition methodDefinition)
		{
			var methodDeclaration = new MethodDeclaration {
				Name = (propertyOrIndexer is PropertyDeclaration) ? propertyOrIndexer.Name : methodDefinition.Name,
				Body = accessor.Body.Detach(),
				ReturnType = ActionScriptAstNodeBuilder.AstTypeFor (methodDefinition.ReturnType),
				Modifiers = propertyOrIndexer.Modifiers
			};

			// Parameters come from the Cecil definition rather than the syntax, so a setter gets
			// its implicit value parameter and an indexer accessor its index parameters.
			foreach (var parameter in methodDefinition.Parameters)
				methodDeclaration.Parameters.Add (ParameterDeclarationFor (parameter));

			var propertyDeclaration = propertyOrIndexer as PropertyDeclaration;
			// Only property accessors for which IsSimplePropertyAccessor holds are tagged with
			// their semantic; indexer accessors never are.
			if (propertyDeclaration != null && methodDefinition.IsSimplePropertyAccessor ())
				methodDeclaration.AddAnnotation (semantic);

			return methodDeclaration.WithAnnotation (methodDefinition);
		}

		static ParameterDeclaration ParameterDeclarationFor (ParameterDefinition p)
		{
			return new ParameterDeclaration { Type = ActionScriptAstNodeBuilder.AstTypeFor (p.ParameterType), Name = p.Name }.WithAnnotation (p);
		}
	}
}
