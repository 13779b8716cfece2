/*
 * Rewrites by-reference parameters and arguments whose element type is not a struct into a by-ref
 * wrapper object. An argument passed to such a parameter of a called method, a constructor or a
 * constructor initializer is replaced by a new wrapper built from a getter and a setter anonymous
 * method over the original expression. Inside bodies, reads, assignments and unary operations on
 * such parameters go through the wrapper's value member, and the parameter declarations are
 * retyped to the wrapper type. Bodies are visited before parameter declarations.
 */
using System;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.CSharp.Syntax;

using Unity.CecilTools;
using Unity.CecilTools.Extensions;

using Mono.Cecil;
using ReferenceKind = ICSharpCode.Decompiler.TypeSystem.ReferenceKind;
using PrimitiveType = ICSharpCode.Decompiler.CSharp.Syntax.PrimitiveType;

namespace cil2as.Decompiler.Transforms
{
	internal partial class PreserveByRefSemantics : ErrorLoggingDepthFirstAstTransform
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		private readonly TypeInference _typeInference;

		public PreserveByRefSemantics(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_typeInference = typeInference;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration ctorDeclaration, object data)
		{
			// The initializer and the body are visited before the parameters, because they look
			// up by-ref parameters by their IL variable types, which retyping the declarations
			// does not change.
			var initializerMethod = ctorDeclaration.Initializer.Annotation<MethodReference>();
			if (initializerMethod != null)
			{
				PreserveSemanticsForArgumentsOf(initializerMethod, ctorDeclaration.Initializer.Arguments);
			}
			// The base visit is not called, so only the initializer arguments, the body and the
			// parameters are visited.
			ctorDeclaration.Body.AcceptVisitor(this, data);
			foreach (var p in ctorDeclaration.Parameters)
			{
				p.AcceptVisitor(this, data);
			}
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Body.AcceptVisitor(this, data);
			foreach (var p in methodDeclaration.Parameters)
			{
				p.AcceptVisitor(this, data);
			}
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			// A parameter without a ParameterDefinition annotation is left alone.
			base.VisitParameterDeclaration(parameterDeclaration, data);
			var param = parameterDeclaration.Annotation<ParameterDefinition>();
			if (param == null)
			{
                return null;
			}
			if (IsNonStructByRef(param.ParameterType))
			{
				parameterDeclaration.Type.ReplaceWith(ByRef());
			}
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<MethodReference>();
			// Interlocked.CompareExchange and calls with no method annotation follow the default
			// visit, so no wrapper is built for their arguments.
			if (method == null || IsMapped(method))
			{
				return base.VisitInvocationExpression(invocationExpression, data);
			}

			// The target is visited here and the arguments below, instead of through the base
			// visit, so each is visited once.
			invocationExpression.Target.AcceptVisitor(this, data);

			PreserveSemanticsForArgumentsOf(method, invocationExpression.Arguments);
			return null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			var ctor = objectCreateExpression.Annotation<MethodReference>();
			if (ctor == null)
			{
				return base.VisitObjectCreateExpression(objectCreateExpression, data);
			}
			
			// Only the arguments are processed in this branch; the type and any initializer are
			// not visited.
			PreserveSemanticsForArgumentsOf(ctor, objectCreateExpression.Arguments);
			return null;
		}

		private void PreserveSemanticsForArgumentsOf(MethodReference method, AstNodeCollection<Expression> arguments)
		{
			// Zip stops at the shorter sequence; surplus arguments (more values for a params
			// parameter) are only visited normally.
			foreach (var tuple in arguments.Zip(method.ParameterTypes(), Tuple.Create))
			{
				PreserveSemanticsForInvocationArgument(tuple.Item1, tuple.Item2);
			}
			foreach (var argument in arguments.Skip(method.Parameters.Count))
			{
				argument.AcceptVisitor(this, null);
			}
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
            var variable = NonStructByRefParameterFor(assignmentExpression.Left);
            if (variable == null)
			{
				return base.VisitAssignmentExpression(assignmentExpression, data);
			}

			// For a parameter ref string s, s = x becomes Value(s) = x; the left side is not
			// visited afterwards, so it gets no read cast.
			assignmentExpression.Left.ReplaceWith(ValueMemberOf(assignmentExpression.Left));

			assignmentExpression.Right.AcceptVisitor(this, data);

			// A standalone assignment statement needs no cast; when the result is used, as in f(s
			// = x), the assignment is cast to the element type, string.
			if (IsTypeOfExpressionIsRelevantToItsParent(assignmentExpression))
			{
				AddCastToAssignmentToOriginalType(assignmentExpression, variable);
			}
            return null;
		}

		private static void AddCastToAssignmentToOriginalType(AssignmentExpression assignmentExpression, ILVariable variable)
		{
			// A clone is used because the original assignment is being replaced.
			assignmentExpression.ReplaceWith(assignmentExpression.Clone().CastTo(ElementType.For(variable.Type)));
		}

		private static bool IsTypeOfExpressionIsRelevantToItsParent(AssignmentExpression assignmentExpression)
		{
			return !(assignmentExpression.Parent is Statement);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			var variable = NonStructByRefParameterFor(identifierExpression);
            if (variable == null)
			{
                return null;
			}
			// A read of s becomes (string)Value(s); identifiers that are not such parameters stay
			// as they are.
			identifierExpression.ReplaceWith(ValueMemberOf(identifierExpression).CastTo(ElementType.For(variable.Type)));
			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			var variable = NonStructByRefParameterFor(unaryOperatorExpression.Expression);
            if (variable == null)
			{
				return base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
			}

			var elementType = ElementType.For(variable.Type);
			var exp = ValueMemberOf(unaryOperatorExpression.Expression);
			// Unary operations such as s++ go to the closure rewriter with the cast read, the raw
			// value member and the element type.
			UnaryExpressionToClosureRewriter.Rewrite(unaryOperatorExpression, exp.CastTo(elementType), exp, elementType);
			return null;
		}

		private static Expression ValueMemberOf(Expression e)
		{
			// The expression is cloned so that the original node can still be replaced by the
			// result.
			return ByRefMemberReferenceBuilder.Value(e.Clone());
		}

		private static ILVariable NonStructByRefParameterFor(Expression e)
		{
			var variable = e.Annotation<ILVariable>();
			if (variable == null || !IsNonStructByRefParameter(variable))
			{
				return null;
			}
		    return variable;
		}

		private static bool IsMapped(MethodReference method)
		{
			// Matched only by its exact name and declaring type's full name.
			return method.Name == "CompareExchange" && method.DeclaringType.FullName == "System.Threading.Interlocked";
		}

		private void PreserveSemanticsForInvocationArgument(Expression argument, TypeReference parameterType)
		{
			// Arguments for value parameters or struct by-ref parameters are visited normally.
			if (!IsNonStructByRef(parameterType))
			{
				argument.AcceptVisitor(this, null);
				return;
			}
			var value = ExtractValueFor(argument);
			var expressionType = _typeInference.TypeOf(value);

			var variable = value.Annotation<ILVariable>();
			// An argument that is itself a wrapped parameter of the enclosing method forwards its
			// wrapper unchanged and is not unwrapped.
			if (variable != null && IsNonStructByRefParameter(variable))
			{
				return;
			}
			// This runs before the value is cloned into the getter and setter, so both clones
			// include its changes.
			CaptureThisReferencesInVariable(value);

			// For f(ref x) with int x, the argument becomes new ByRef(getter returning x, setter
			// assigning $value$ to x).
			var objCreationExp = new ObjectCreateExpression(ByRef(),
			                                                GetterFor(value, ByRefElementTypeOf(parameterType)),
			                                                SetterFor(value, ByRefElementTypeOf(parameterType), expressionType));
			value.ReplaceWith(objCreationExp);
			// The new node is visited so that by-ref parameters nested inside the cloned
			// expressions are rewritten too.
			objCreationExp.AcceptVisitor(this, null);
		}

		private static Expression ExtractValueFor(Expression expression)
		{
			var direction = expression as DirectionExpression;
			return direction != null ? direction.Expression : expression;
		}

		private static void CaptureThisReferencesInVariable(Expression expression)
		{
			expression.AcceptVisitor(new ThisCapturer(), null);
		}

		private static bool IsNonStructByRef(TypeReference parameterType)
		{
			// False for a non-by-ref type and for a by-ref type whose element is a struct.
			return parameterType.IsByReference && !ElementType.For(parameterType).IsStruct();
		}

		private static bool IsNonStructByRefParameter(ILVariable variable)
		{
			return variable.IsParameter && IsNonStructByRef(variable.Type);
		}

		private Expression SetterFor(
            Expression value,
            TypeReference parameterType,
            TypeReference variableType)
		{
            Expression assignedValue;
            // If the element type and the variable's type differ in metadata type, the setter
            // casts $value$ to the variable's type before assigning it.
            if (parameterType.MetadataType == variableType.MetadataType)
			{
				assignedValue = "$value$".ToIdentifier();
			}
			else
			{
				assignedValue = "$value$".ToIdentifier().CastTo(AstTypeFor(variableType));
			}
			var setter = new AnonymousMethodExpression(
                    new BlockStatement 
                    {
					    value.Clone().Assign(assignedValue)
                    },
					new ParameterDeclaration { Type = AstTypeFor(parameterType), Name = "$value$", ParameterModifier = ReferenceKind.None });
			// The setter is cast to void, and the getter is cast to the element type.
			return setter.CastTo(_primitiveTypeBuilder.Void());
		}

        private static AstType AstTypeFor(TypeReference typeReference)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(typeReference);
        }

        private static Expression GetterFor(Expression value, TypeReference parameterType)
		{
			var getter = new AnonymousMethodExpression(
					new BlockStatement { new ReturnStatement(value.Clone()) },
					null);

			return getter.CastTo(parameterType);
		}

		private static AstType ByRef()
		{
		    return ActionScriptAstNodeBuilder.ByRef();
		}
	}
}
