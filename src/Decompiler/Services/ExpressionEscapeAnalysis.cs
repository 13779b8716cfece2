/*
 * Decides whether an expression's value can be assumed not to outlive the current stack frame. It
 * answers no when the expression directly initializes a field, is passed where the invoked method
 * expects System.Object, or sits inside an array initializer. When the expression is the target of
 * a call annotated with IntroducedMethodReturningNonCopiedThis, it answers for that call instead.
 * Every check looks only at the immediate parent node, so any other context counts as not
 * escaping.
 */
using System;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
    internal class ExpressionEscapeAnalysis
    {
        public ExpressionEscapeAnalysis()
        {
        }

        /// <summary>
        /// The three direct checks run first; only when all pass is the call result that may carry
        /// the same object examined, by recursion up the chain, e.g. x.A().B() checks x, then
        /// x.A(), then x.A().B().
        /// </summary>
        public bool IsGuaranteedToNotLiveLongerThanOneFrame(Expression expression)
        {
            if (IsDirectlyAssignedToField(expression))
                return false;
            if (IsBeingBoxedByInvocation(expression))
                return false;
            if (IsBeingUsedInArrayInitializer(expression))
                return false;
            var capturer = ExpressionThatMightLeak(expression);
            if (capturer != null)
                return IsGuaranteedToNotLiveLongerThanOneFrame(capturer);
            return true;
        }

        private bool IsBeingUsedInArrayInitializer(Expression expression)
        {
            // Only a direct child of the initializer counts; an expression nested deeper, such as
            // inside a call within the initializer, is not caught here.
            return expression.Parent is ArrayInitializerExpression;
        }

        private static bool IsBeingBoxedByInvocation(Expression argumentExpression)
        {
            // The parent is an invocation when the expression is one of its arguments, or possibly
            // its target.
            var invocation = argumentExpression.Parent as InvocationExpression;
            if (invocation == null) return false;

            var parameterType = ParameterTypeOfArgumentInInvokedMethod(argumentExpression, invocation);
            // With no method annotation on the invocation, the parameter type is unknown and the
            // argument is not treated as boxed.
            if (parameterType == null)
                return false;

            return Corlib.IsSystemObject(parameterType);
        }

        private static TypeReference ParameterTypeOfArgumentInInvokedMethod(Expression argumentExpression, InvocationExpression invocationExpression)
        {
            // IndexOf relies on the collection's equality check to locate this exact node; if the
            // expression is not among the arguments, ArgumentException is thrown.
            var index = invocationExpression.Arguments.ToList().IndexOf(argumentExpression);
            if (index == -1)
                throw new ArgumentException();

            var invocationMethod = invocationExpression.Annotation<MethodReference>();
            if (invocationMethod == null)
                return null;

            // The argument position is used directly as the parameter position, e.g. the second
            // argument is checked against Parameters[1].
            return invocationMethod.Parameters[index].ParameterType;
        }

        private Expression ExpressionThatMightLeak(Expression expression)
        {
            var memberReferenceExpression = expression.Parent as MemberReferenceExpression;
            if (memberReferenceExpression == null)
                return null;

            var invocationExpression = memberReferenceExpression.Parent as InvocationExpression;
            if (invocationExpression == null)
                return null;

            // Only a member call whose invocation carries the marker annotation passes the
            // question upward; an ordinary method call on the expression ends the chain as
            // non-escaping.
            return invocationExpression.HasAnnotation<IntroducedMethodReturningNonCopiedThis>()
                ? invocationExpression
                : null;
        }

        private static bool IsDirectlyAssignedToField(Expression expression)
        {
            // Matches only a declaration like "Foo f = expr;" at field level; the same initializer
            // inside a local variable declaration does not count.
            var variableInitializer = expression.Parent as VariableInitializer;
            if (variableInitializer == null)
                return false;

            return variableInitializer.Parent is FieldDeclaration;
        }
    }
}
