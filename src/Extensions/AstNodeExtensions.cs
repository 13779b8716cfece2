using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Core;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;
using JetBrains.Annotations;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using Unity.SerializationLogic;

namespace cil2as.Extensions
{
	internal static class AstNodeExtensions
	{
		public static IEnumerable<T> DetachAll<T>(this IEnumerable<T> nodes) where T : AstNode
		{
			// Nodes are detached only as the returned sequence is enumerated; building the
			// sequence alone changes nothing.
			return nodes.Select(e => e.Detach());
		}

		public static void RemoveAll<T>(this AstNodeCollection<T> nodes) where T : AstNode
		{
			foreach (var node in nodes)
				nodes.Remove(node);
		}

		public static void InsertFirst<T>(this AstNodeCollection<T> nodes, T node) where T : AstNode
		{
			// InsertBefore needs an existing node to anchor on, so an empty collection falls back
			// to Add.
			if (nodes.Count > 0)
				nodes.InsertBefore(nodes.First(), node);
			else
				nodes.Add(node);
		}
		
		/// <summary>
		/// Stores the inferred type as a TypeInformation annotation; the type may be null.
		/// </summary>
		public static T WithTypeInformation<T>(this T node, [CanBeNull] TypeReference inferredType) where T : AstNode
		{
			return node.WithAnnotation(new TypeInformation(inferredType));
		}
		
		public static T WithAnnotation<T>(this T node, object annotation) where T : AbstractAnnotatable 
		{
			node.AddAnnotation(annotation);
			return node;
		}

		/// <summary>
		/// Adds each annotation object of the other annotatable to this node and returns the node,
		/// so the call can be chained.
		/// </summary>
		public static T WithAnnotations<T>(this T node, IAnnotatable annotated) where T : IAnnotatable
		{
			foreach (var annotation in annotated.Annotations)
				node.AddAnnotation(annotation);
			return node;
		}

		public static bool HasAnnotation<T>(this AstNode node) where T : class
		{
			return node.Annotation<T>() != null;
		}

		public static IEnumerable<T> CloneAll<T>(this IEnumerable<T> nodes) where T : AstNode
		{
			// Each enumeration produces fresh clones, so the result can be attached elsewhere
			// without disturbing the source nodes.
			return nodes.Select(e => (T)e.Clone());
		}

		public static MethodDeclaration EnclosingMethod(this AstNode node)
		{
			return node.Enclosing<MethodDeclaration>();
		}

		/// <summary>
		/// Returns containing statement of the specified AST node if any.
		/// For example, it can return an <see cref="IfElseStatement"/> for expression node
		/// which is used as a condition.
		/// </summary>
		[CanBeNull]
		public static Statement EnclosingStatement(this AstNode node)
		{
			for (var current = node.Parent; current != null; current = current.Parent)
			{
				var statement = current as Statement;
				if (statement != null)
					return statement;
			}
			return null;
		}

		public static TypeDeclaration EnclosingType(this AstNode node)
		{
			return node.Enclosing<TypeDeclaration>();
		}

		public static T Enclosing<T>(this AstNode node) where T : AstNode
		{
			// Returns the nearest ancestor of type T, excluding the node itself, or null when
			// there is none; EnclosingOrDefault behaves the same way.
			return node.Ancestors.OfType<T>().FirstOrDefault();
		}

		public static T EnclosingOrDefault<T>(this AstNode node) where T : AstNode
		{
			return node.Ancestors.OfType<T>().FirstOrDefault();
		}

		public static IEnumerable<T> Descendants<T>(this AstNode node) where T : AstNode
		{
			return node.Descendants.OfType<T>();
		}

		/// <summary>
		/// A member or an anonymous method, whose body is a function of its own in ActionScript.
		/// </summary>
		public static AstNode EnclosingFunction(this AstNode node)
		{
			// First throws when no ancestor is a member or an anonymous method, for example on a
			// detached expression.
			return node.Ancestors.First(ancestor => ancestor is EntityDeclaration || ancestor is AnonymousMethodExpression);
		}

		public static bool IsFunctionBody(this BlockStatement blockStatement)
		{
			// Only the direct parent is checked, so a nested block inside a method body returns
			// false.
			return blockStatement.Parent is EntityDeclaration || blockStatement.Parent is AnonymousMethodExpression;
		}

		public static bool IsInsideAnonymousMethod(this AstNode node)
		{
			// The search starts at the parent, so an anonymous method expression itself counts as
			// inside one only when it is nested in another.
			for (var current = node.Parent; current != null; current = current.Parent)
			{
				if (current is AnonymousMethodExpression)
					return true;
			}
			return false;
		}
	}
}
