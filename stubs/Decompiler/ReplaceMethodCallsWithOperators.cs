// Stands in for ICSharpCode.Decompiler.Ast.Transforms.ReplaceMethodCallsWithOperators of the old
// ICSharpCode.Decompiler API, which ICSharpCode.Decompiler 10.1 no longer has in that form (10.1's
// own step, and its PrettifyAssignments, are left out of the decompiler's run for this one).
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;
using ICSharpCode.Decompiler.ILAst;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// Writes calls of operator methods as operators (keeping the operator's MethodReference),
	/// string.Concat as +, Type.GetTypeFromHandle(typeof(T).TypeHandle) as typeof(T), and
	/// x = x op y as x op= y (which keeps the operator's MethodReference too). A subclass keeps what it does not want rewritten by overriding the
	/// visit of invocations or assignments.
	/// </summary>
	public class ReplaceMethodCallsWithOperators : DepthFirstAstVisitor<object, object>, IAstTransform
	{
		/// <summary>
		/// The context is ignored in this stub, unlike the old class, which keeps it in a field.
		/// </summary>
		public ReplaceMethodCallsWithOperators(DecompilerContext context)
		{
		}

		public void Run(AstNode compilationUnit)
		{
			compilationUnit.AcceptVisitor(this, null);
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var method = invocationExpression.Annotation<MethodReference>();
			var replacement = method != null ? ReplacementFor(invocationExpression, method) : null;
			if (replacement != null)
				invocationExpression.ReplaceWith(replacement);
			return null;
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignment, object data)
		{
			base.VisitAssignmentExpression(assignment, data);
			var binary = assignment.Right as BinaryOperatorExpression;
			if (assignment.Operator != AssignmentOperatorType.Assign || binary == null || !IsRepeatable(assignment.Left) || !assignment.Left.IsMatch(binary.Left))
				return null;

			var compoundOperator = CompoundOperatorFor(binary.Operator);
			if (compoundOperator != AssignmentOperatorType.Assign)
			{
				assignment.Operator = compoundOperator;
				assignment.Right = binary.Right.Detach();
				var operatorMethod = binary.Annotation<MethodReference>();
				if (operatorMethod != null)
					assignment.AddAnnotation(operatorMethod);
			}
			return null;
		}

		private static Expression ReplacementFor(InvocationExpression invocation, MethodReference method)
		{
			var arguments = invocation.Arguments.ToArray();
			if (IsMethod(method, "System.Type", "GetTypeFromHandle") && arguments.Length == 1)
				return TypeOfExpressionIn(arguments[0]);
			if (IsMethod(method, "System.String", "Concat") && arguments.Length >= 2 && (IsString(arguments[0]) || IsString(arguments[1])))
				return WithILRangesOf(invocation, Concatenation(arguments, method.ReturnType));
			if (method.HasThis || !method.Name.StartsWith("op_"))
				return null;

			var binaryOperator = BinaryOperatorFor(method.Name);
			if (binaryOperator != BinaryOperatorType.Any && arguments.Length == 2)
				return WithAnnotationsOf(invocation, new BinaryOperatorExpression(arguments[0].Detach(), binaryOperator, arguments[1].Detach()));
			// op_Implicit and op_Explicit reach this point and come back null, so they stay method
			// calls in this stub, unlike the old class, which writes op_Explicit as a cast and
			// op_Implicit as its bare argument.
			var unaryOperator = UnaryOperatorFor(method.Name);
			if (unaryOperator != UnaryOperatorType.Any && arguments.Length == 1)
				return WithAnnotationsOf(invocation, new UnaryOperatorExpression(unaryOperator, arguments[0].Detach()));
			return null;
		}

		private static bool IsMethod(MethodReference method, string declaringType, string name)
		{
			return method.Name == name && method.DeclaringType.FullName == declaringType;
		}

		private static Expression TypeOfExpressionIn(Expression handle)
		{
			var member = handle as MemberReferenceExpression;
			return member != null && member.MemberName == "TypeHandle" && member.Target is TypeOfExpression ? member.Target.Detach() : null;
		}

		private static bool IsString(Expression expression)
		{
			var primitive = expression as PrimitiveExpression;
			if (primitive != null)
				return primitive.Value is string;
			var typeInformation = expression.Annotation<TypeInformation>();
			return typeInformation != null && typeInformation.InferredType.FullName == "System.String";
		}

		/// <summary>
		/// a + b + c, left to right, as string.Concat(a, b, c) evaluates.
		/// </summary>
		private static Expression Concatenation(Expression[] arguments, TypeReference stringType)
		{
			var concatenation = arguments[0].Detach();
			foreach (var argument in arguments.Skip(1))
			{
				concatenation = new BinaryOperatorExpression(concatenation, BinaryOperatorType.Add, argument.Detach());
				concatenation.AddAnnotation(new TypeInformation(stringType));
			}
			return concatenation;
		}

		private static Expression WithAnnotationsOf(InvocationExpression invocation, Expression replacement)
		{
			foreach (var annotation in invocation.Annotations)
				replacement.AddAnnotation(annotation);
			return replacement;
		}

		/// <summary>
		/// A concatenation takes only the call's IL ranges: string.Concat is no operator method.
		/// </summary>
		private static Expression WithILRangesOf(InvocationExpression invocation, Expression replacement)
		{
			var ranges = invocation.Annotation<List<ILRange>>();
			if (ranges != null)
				replacement.AddAnnotation(ranges);
			return replacement;
		}

		/// <summary>
		/// Only a local, a parameter or a field of this, of a type or of a local can be written
		/// twice as once: evaluating anything else again could change what it does.
		/// </summary>
		private static bool IsRepeatable(Expression target)
		{
			if (target is IdentifierExpression)
				return true;
			var member = target as MemberReferenceExpression;
			return member != null
				&& member.Annotation<FieldReference>() != null
				&& (member.Target is ThisReferenceExpression || member.Target is BaseReferenceExpression || member.Target is TypeReferenceExpression || member.Target is IdentifierExpression);
		}

		private static BinaryOperatorType BinaryOperatorFor(string methodName)
		{
			switch (methodName)
			{
				case "op_Addition": return BinaryOperatorType.Add;
				case "op_Subtraction": return BinaryOperatorType.Subtract;
				case "op_Multiply": return BinaryOperatorType.Multiply;
				case "op_Division": return BinaryOperatorType.Divide;
				case "op_Modulus": return BinaryOperatorType.Modulus;
				case "op_BitwiseAnd": return BinaryOperatorType.BitwiseAnd;
				case "op_BitwiseOr": return BinaryOperatorType.BitwiseOr;
				case "op_ExclusiveOr": return BinaryOperatorType.ExclusiveOr;
				case "op_LeftShift": return BinaryOperatorType.ShiftLeft;
				case "op_RightShift": return BinaryOperatorType.ShiftRight;
				case "op_Equality": return BinaryOperatorType.Equality;
				case "op_Inequality": return BinaryOperatorType.InEquality;
				case "op_LessThan": return BinaryOperatorType.LessThan;
				case "op_LessThanOrEqual": return BinaryOperatorType.LessThanOrEqual;
				case "op_GreaterThan": return BinaryOperatorType.GreaterThan;
				case "op_GreaterThanOrEqual": return BinaryOperatorType.GreaterThanOrEqual;
				default: return BinaryOperatorType.Any;
			}
		}

		private static UnaryOperatorType UnaryOperatorFor(string methodName)
		{
			switch (methodName)
			{
				case "op_UnaryNegation": return UnaryOperatorType.Minus;
				case "op_UnaryPlus": return UnaryOperatorType.Plus;
				case "op_LogicalNot": return UnaryOperatorType.Not;
				case "op_OnesComplement": return UnaryOperatorType.BitNot;
				default: return UnaryOperatorType.Any;
			}
		}

		private static AssignmentOperatorType CompoundOperatorFor(BinaryOperatorType binaryOperator)
		{
			switch (binaryOperator)
			{
				case BinaryOperatorType.Add: return AssignmentOperatorType.Add;
				case BinaryOperatorType.Subtract: return AssignmentOperatorType.Subtract;
				case BinaryOperatorType.Multiply: return AssignmentOperatorType.Multiply;
				case BinaryOperatorType.Divide: return AssignmentOperatorType.Divide;
				case BinaryOperatorType.Modulus: return AssignmentOperatorType.Modulus;
				case BinaryOperatorType.ShiftLeft: return AssignmentOperatorType.ShiftLeft;
				case BinaryOperatorType.ShiftRight: return AssignmentOperatorType.ShiftRight;
				case BinaryOperatorType.BitwiseAnd: return AssignmentOperatorType.BitwiseAnd;
				case BinaryOperatorType.BitwiseOr: return AssignmentOperatorType.BitwiseOr;
				case BinaryOperatorType.ExclusiveOr: return AssignmentOperatorType.ExclusiveOr;
				default: return AssignmentOperatorType.Assign;
			}
		}
	}
}
