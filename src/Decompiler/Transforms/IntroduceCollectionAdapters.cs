/*
 * Adapts arrays to collection interfaces and rewrites two array calls, only in invocations that
 * carry a MethodReference annotation. After the children are visited, each argument is paired with
 * its parameter type. An argument inferred to be an array, passed where a System.Collections type
 * named IEnumerable… or ICollection… is expected, is wrapped in a new
 * System.Collections.VectorAdapter. Then the InvocationRewriter, built from the dictionary of
 * method predicates and actions, applies the matching rewrite: ArrayList.ToArray(Type) becomes a
 * Vector conversion of the target's ToArray() result. Array.GetEnumerator() becomes a
 * VectorAdapterEnumerator over the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class IntroduceCollectionAdapters : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;
		private readonly InvocationRewriter _invocationRewriter;

		public IntroduceCollectionAdapters(TypeInference typeInference)
		{
			_typeInference = typeInference;
			// Instance field initializers run before the constructor body, so the rewrite
			// dictionary is already filled when it is handed over here.
			_invocationRewriter = new InvocationRewriter(_invocationRewrites);
		}

		/// <summary>
		/// Each key matches a method by its full Cecil signature text, so overloads with other
		/// parameters are not rewritten.
		/// </summary>
		private readonly Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> _invocationRewrites =
			new Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>>
			{
				{
					m => m.FullName == "System.Array System.Collections.ArrayList::ToArray(System.Type)",
					RewriteArrayListToArray
				},

				{
					m => m.FullName == "System.Collections.IEnumerator System.Array::GetEnumerator()",
					RewriteArrayGetEnumerator
				},
			};

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);

			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null)
				return null;

			// Zip stops at the shorter sequence, so any surplus arguments or parameters are
			// ignored.
			foreach (var typeAndArgument in method.ParameterTypes().Zip(invocationExpression.Arguments, Tuple.Create))
			{
				ReplaceByAdapterIfNeeded(typeAndArgument.Item1, typeAndArgument.Item2);
			}

			// Arguments are wrapped before the rewrite runs, so a rewrite works on the already
			// adapted arguments.
			_invocationRewriter.RewriteInvocation(invocationExpression);

			return null;
		}

		private void ReplaceByAdapterIfNeeded(TypeReference expectedType, Expression expression)
		{
			var type = _typeInference.TypeOf(expression);
			if (type == null) return;
			if (type.IsArray && IsAdaptableCollectionInterface(expectedType))
			{
				expression.ReplaceWith(VectorAdapterFor(expression));
			}
		}

		private static bool IsAdaptableCollectionInterface(TypeReference expectedType)
		{
			// System.Collections.Generic.IEnumerable`1 passes both checks, while
			// System.Collections.IList fails the name check.
			if (!expectedType.SafeNamespace().StartsWith("System.Collections"))
				return false;

			return expectedType.Name.StartsWith("IEnumerable") ||
			       expectedType.Name.StartsWith("ICollection");
		}

		private static AstNode VectorAdapterFor(Expression expression)
		{
			return CollectionAdapterFor("VectorAdapter", expression);
		}

		private static AstNode CollectionAdapterFor(string adapterType, Expression expression)
		{
			return new ObjectCreateExpression(
				AstTypeFor("System.Collections", adapterType),
				expression.Clone());
		}

		private static AstType AstTypeFor(string @namespace, string typeName)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, typeName, false);
		}

		private static void RewriteArrayListToArray(InvocationExpression invocation)
		{
			// Single and the cast require exactly one argument that is a typeof expression;
			// anything else throws.
			var typeOfExpression = (TypeOfExpression) invocation.Arguments.Single();
			// Detach moves the type argument and the call target into the new expression instead
			// of copying them.
			invocation.ReplaceWith(new IdentifierExpression("Vector")
			{
				TypeArguments = { typeOfExpression.Type.Detach() }
			}.Invoke(invocation.TargetObject().Detach().Invoke("ToArray")));
		}

		private static void RewriteArrayGetEnumerator(InvocationExpression invocation)
		{
			invocation.ReplaceWith(CollectionAdapterFor("VectorAdapterEnumerator", invocation.TargetObject().Detach()));
		}
	}
}
