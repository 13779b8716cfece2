/*
 * Works out, for each parameter of a method, whether the method body writes to it or to something
 * reached through it, and whether the parameter carries a marker attribute. AnalyzeParametersOf
 * caches one result array per method. On a cache miss, Analyze builds a C# syntax tree of the body
 * and walks it once with ParameterModificationVisitor. The visitor reduces each written expression
 * to its root parameter and collects the hits in a set. Methods with no body, and virtual methods,
 * skip the walk and report every parameter as modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.ILAst;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
    public class ParameterModificationAnalysis
    {
        /// <summary>
        /// Each method is analysed at most once per instance of this class, and entries are never
        /// removed.
        /// </summary>
        private readonly Dictionary<MethodDefinition, Result[]> _cache = new Dictionary<MethodDefinition, Result[]>();

		public ParameterModificationAnalysis()
		{
		}

		/// <summary>
		/// Returns one Result per parameter, in the order of methodDefinition.Parameters, taken
		/// from the cache when the method was seen before.
		/// </summary>
		public ParameterModificationAnalysis.Result[] AnalyzeParametersOf(MethodDefinition methodDefinition)
        {
            Result[] results;
            if (_cache.TryGetValue(methodDefinition, out results))
                return results;

            var result = Analyze(methodDefinition);
            _cache.Add(methodDefinition, result);

            return result;
        }

        private static Result[] Analyze(MethodDefinition methodDefinition)
        {
            // A virtual method may be replaced by an override, and a bodiless one has nothing to
            // inspect, so every parameter is assumed modified; MightBeRetained is reported false
            // in this branch whatever attributes the parameter has.
            if (!methodDefinition.HasBody || methodDefinition.IsVirtual)
            {
                return methodDefinition.Parameters.Select(p => new Result(p, true, false)).ToArray();
            }
            var visitor = new ParameterModificationVisitor();
            // The visitor is passed null as its data and builds up its set of written parameters
            // as it walks the whole body.
            BodyOf(methodDefinition).AcceptVisitor(visitor, null);
            return methodDefinition.Parameters.Select(p => new Result(p, visitor.IsModified(p), HasMightBeRetainedAttribute(p))).ToArray();
        }

        private static bool HasMightBeRetainedAttribute (ParameterDefinition parameterDefinition)
        {
            // The attribute is matched by its full name string, so no reference to the attribute's
            // assembly is needed.
            return parameterDefinition.HasCustomAttribute("FlashPlatform.MightRetainReferenceAttribute");
        }

        private static BlockStatement BodyOf(MethodDefinition methodDefinition)
        {
            var context = new DecompilerContext (methodDefinition.DeclaringType.Module) {
                CurrentType = methodDefinition.DeclaringType,
                CancellationToken = System.Threading.CancellationToken.None
            };
            return AstMethodBodyBuilder.CreateMethodBody(methodDefinition, context, null);
        }

        /// <summary>
        /// One verdict for one parameter;
        /// ValueTypeCopyRequirements.DoesInvocationArgumentRequireCopy reads it to decide whether a
        /// struct argument needs copying.
        /// </summary>
        public class Result
        {
            public readonly ParameterDefinition Parameter;
            public readonly bool IsModified;
            public readonly bool MightBeRetained;

            public Result(ParameterDefinition parameter, bool isModified, bool mightBeRetained)
            {
                Parameter = parameter;
                IsModified = isModified;
                MightBeRetained = mightBeRetained;
            }
        }

        /// <summary>
        /// Records a parameter as modified when it is the root of an assignment target, of an
        /// increment or decrement, of an invocation target, or of a by-ref argument.
        /// </summary>
        private class ParameterModificationVisitor : DepthFirstAstVisitor<object, object>
        {
            /// <summary>
            /// A set, so a parameter written many times is recorded once.
            /// </summary>
            private readonly HashSet<ParameterDefinition> _modified = new HashSet<ParameterDefinition>();

			public ParameterModificationVisitor()
			{
			}

            public bool IsModified(ParameterDefinition parameterDefinition)
            {
                return _modified.Contains(parameterDefinition);
            }

            public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
            {
                // Children are visited first, so assignments nested inside either side are also
                // checked before this one's left side.
                base.VisitAssignmentExpression(assignmentExpression, data);
                // Compound forms such as += are also AssignmentExpressions; for example, `p.x = 1`
                // reduces through the member reference to p, which is then marked.
                CheckIfReferencesParameter(assignmentExpression.Left);

                return null;
            }

            public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
            {
                base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
                // ++ and -- write to their operand as an assignment does.
                var op = unaryOperatorExpression.Operator;
                // For example, `p.count++` marks p, the same way `p.count = 1` would.
                if (op == UnaryOperatorType.Increment || op == UnaryOperatorType.Decrement || op == UnaryOperatorType.PostIncrement || op == UnaryOperatorType.PostDecrement)
                    CheckIfReferencesParameter(unaryOperatorExpression.Expression);
                return null;
            }

            public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
            {
                base.VisitInvocationExpression(invocationExpression, data);
                // A call on a parameter such as `p.Reset()` has target `p.Reset`, which reduces to
                // p, so p counts as modified whatever the callee does.
                CheckIfReferencesParameter(invocationExpression.Target);
                CheckIfParameterScapesAsByRefArgumentTo(invocationExpression);
                return null;
            }

            private void CheckIfParameterScapesAsByRefArgumentTo(InvocationExpression invocationExpression)
            {
                // Without the MethodReference annotation the callee's parameter kinds are unknown,
                // so by-ref arguments go unchecked for this call.
                var methodReference = invocationExpression.Annotation<MethodReference>();
                if (methodReference == null)
                    return;

				if (methodReference.Resolve().IsInternalCall)
					return;
				
				// Arguments are paired with declared parameter types by position, and Zip stops at
				// the shorter list; for example, three arguments against two parameters give two
				// pairs.
				foreach (var pair in invocationExpression.Arguments.Zip(methodReference.ParameterTypes (), Tuple.Create))
				{
					// Only ref and out parameters count; `Foo(ref p.x)` reduces through the
					// direction and member expressions to p.
					if (pair.Item2.IsByReference)
						CheckIfReferencesParameter(pair.Item1);
				}
	        }

			private void CheckIfReferencesParameter(Expression expression)
            {
                var parameter = ReduceToParameterReference(expression);
                if (parameter != null)
                    _modified.Add(parameter);
            }

            private static ParameterDefinition ReduceToParameterReference(Expression expression)
            {
                // An ILVariable annotation settles the case at once: a parameter variable yields
                // its original parameter, and any other variable yields null without further
                // descent.
                var ilvariable = expression.Annotation<ILVariable>();
                if (ilvariable != null)
                    return ilvariable.IsParameter ? ilvariable.OriginalParameter : null;
                
				// Member, invocation, indexer and direction expressions are peeled down to their
				// root; for example, `p.a[i].b` goes member → indexer → member → p.
				var memberReferenceExpression = expression as MemberReferenceExpression;
                if (memberReferenceExpression != null)
                    return ReduceToParameterReference(memberReferenceExpression.Target);

                var invocationExpression = expression as InvocationExpression;
                if (invocationExpression != null)
                    return ReduceToParameterReference(invocationExpression.Target);
                
				var indexerExpression = expression as IndexerExpression;
                if (indexerExpression != null)
                    return ReduceToParameterReference(indexerExpression.Target);

                var dirExpr = expression as DirectionExpression;
                if (dirExpr != null)
                    return ReduceToParameterReference(dirExpr.Expression);

                // Any other root, such as this, a literal or an object creation, is not a
                // parameter.
                return null;
            }
        }
    }
}
