/*
 * Rewriter<T> resolves a node's Cecil MethodReference annotation to a MethodDefinition and runs
 * the first rewrite whose predicate accepts it. InvocationRewriter fixes T to
 * InvocationExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class Rewriter<T> where T : ICSharpCode.Decompiler.CSharp.Syntax.IAnnotatable
	{
		private readonly List<KeyValuePair<Predicate<MethodDefinition>, Action<T>>> _rewrites;

		public Rewriter(Dictionary<Predicate<MethodDefinition>, Action<T>> rewrites)
		{
			// The dictionary is copied once; when several predicates match, the first pair in this
			// list's order wins.
			_rewrites = rewrites.ToList();
		}

		/// <summary>
		/// Returns false when the node has no MethodReference annotation, the reference does not
		/// resolve, or no predicate matches. Returns true only after the rewrite has run.
		/// </summary>
		public bool RewriteInvocation(T node)
		{
			var method = MethodDefinitionFor(node);
			if (null == method)
				return false;

			var rewrite =
				_rewrites.Where(pair => pair.Key(method))
				         .Select(pair => pair.Value)
				         .FirstOrDefault();
			if (null == rewrite)
				return false;
			rewrite(node);
			return true;
		}

		private static MethodDefinition MethodDefinitionFor(T invocationExpression)
		{
			var methodReference = invocationExpression.Annotation<MethodReference>();
			return (null != methodReference) ? methodReference.Resolve() : null;
		}
	}

	class InvocationRewriter : Rewriter<InvocationExpression>
	{
		public InvocationRewriter(Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> invocationRewrites)
			: base(invocationRewrites)
		{
		}
	}
}
