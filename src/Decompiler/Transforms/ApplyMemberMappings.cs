/*
 * Rewrites a C# syntax tree, visited depth-first, so that calls and member accesses on .NET
 * framework types and Boo runtime services become ActionScript-friendly forms: literals,
 * operators, builtins such as isNaN, Math calls, or static calls on helper types named after the
 * declaring type plus "Operations". Three predicate-keyed tables drive it, one each for member
 * references, invocations and object creations, and each is matched against the Cecil reference
 * annotated on the node. Every visit calls the base visitor first, so children are already
 * rewritten when the parent is examined, and runs its rewrite inside WithErrorLoggingOn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using cil2as.Decompiler.Services;

namespace cil2as.Decompiler.Transforms
{
    /// <summary>
    /// The base visit methods walk the subtree; the overrides below rewrite only the node they are
    /// given, after its children.
    /// </summary>
    class ApplyMemberMappings : ErrorLoggingDepthFirstAstTransform
    {
	/// <summary>
	/// Keys are tested against the node's MemberReference annotation. Each key compares against a
	/// different full name, so at most one entry can match. For example String.Empty becomes the
	/// literal String.Empty value and IntPtr.Zero becomes 0. Array.Length keeps its name but loses
	/// its OriginalMethod annotation, while String.Length is also renamed to camel case.
	/// </summary>
	Dictionary<Predicate<MemberReference>, Action<MemberReferenceExpression>> _memberReferenceRewrites =
		new Dictionary<Predicate<MemberReference>, Action<MemberReferenceExpression>>
		{
			{ FullNameMatcher("System.Int32 System.Array::Length()"), RemoveOriginalMethodAnnotationFrom },
			{ FullNameMatcher("System.String System.String::Empty"), memberRef => RewriteAsPrimitiveExpression(memberRef, String.Empty) },
			{ FullNameMatcher("System.Int32 System.String::Length()"), RewriteAsCamelCase },
			{ FullNameMatcher("System.IntPtr System.IntPtr::Zero"), memberRef => RewriteAsPrimitiveExpression(memberRef, 0) },
			{ FullNameMatcher("System.String System.Boolean::TrueString"), memberRef => RewriteAsPrimitiveExpression(memberRef, "True") },
			{ FullNameMatcher("System.String System.Boolean::FalseString"), memberRef => RewriteAsPrimitiveExpression(memberRef, "False") },
		};	

		/// <summary>
		/// Supplies the int (or object) type used by the rewritten CompareExchange.
		/// </summary>
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		/// <summary>
		/// Built from InvocationRewrites; its RewriteInvocation reports whether a table entry
		/// applied, which decides whether the String/Char fallback in VisitInvocationExpression
		/// runs.
		/// </summary>
		private InvocationRewriter _invocationRewriter;
		/// <summary>
		/// Built from ObjectCreationRewrites; whether a rule applied is not used.
		/// </summary>
		private Rewriter<ObjectCreateExpression> _objectCreationRewriter;

    	/// <summary>
    	/// The invocation table is built from an instance method because RewriteCompareExchange is
    	/// an instance method that reads _primitiveTypeBuilder when it runs.
    	/// </summary>
    	public ApplyMemberMappings(PrimitiveTypeBuilder primitiveTypeBuilder)
    	{
    		_primitiveTypeBuilder = primitiveTypeBuilder;
    		_invocationRewriter = new InvocationRewriter(InvocationRewrites());
    		_objectCreationRewriter = new Rewriter<ObjectCreateExpression>(ObjectCreationRewrites());
    	}

    	/// <summary>
    	/// FullNameMatcher returns Predicate&lt;MemberReference&gt;, which is usable as
    	/// Predicate&lt;MethodDefinition&gt; because Predicate is contravariant and
    	/// MethodDefinition derives from MemberReference. Names use Cecil's "ReturnType
    	/// DeclaringType::Name(ParameterTypes)" form and must match exactly. For example,
    	/// Math.Abs(Int64) and Math.Round(Double,Int32) are absent, so they are not rewritten here.
    	/// </summary>
    	private Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> InvocationRewrites()
	{
		// Entries fall into groups: routing to cil2as helper types (Parse, TryParse,
		// ToString(format), GetHashCode, Equals, delegate operations), turning calls into ==, !=
		// or +, renaming to ActionScript names (toUpperCase, Math.*), and special forms
		// (CompareExchange, ICallable.Call, Unbox).
		return new Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>>
		{
			{ FullNameMatcher("System.Int32 System.Object::GetHashCode()"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Type System.Object::GetType()"), RewriteAsSystemTypeForObject},
			{ DelegateMethod("BeginInvoke"), RewriteDelegateMethod},
			{ DelegateMethod("EndInvoke"), RewriteDelegateMethod},
			{ FullNameMatcher("System.Delegate System.Delegate::Combine(System.Delegate,System.Delegate)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Object System.Delegate::DynamicInvoke(System.Object[])"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Delegate System.Delegate::Remove(System.Delegate,System.Delegate)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Threading.Interlocked::CompareExchange(System.Int32&,System.Int32,System.Int32)"), RewriteCompareExchange},
			{ FullNameMatcher("T System.Threading.Interlocked::CompareExchange(T&,T,T)"), RewriteCompareExchange},
			{ FullNameMatcher("System.String System.String::ToUpper()"), invocation => RewriteInvocationTargetMember(invocation, "toUpperCase")},
			{ FullNameMatcher("System.String System.String::ToLower()"), invocation => RewriteInvocationTargetMember(invocation, "toLowerCase")},
			{ FullNameMatcher("System.Boolean System.MulticastDelegate::op_Equality(System.MulticastDelegate,System.MulticastDelegate)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.String::op_Equality(System.String,System.String)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.String::op_Inequality(System.String,System.String)"), RewriteAsInequalityOperator},
			{ FullNameMatcher("System.Boolean System.IntPtr::op_Equality(System.IntPtr,System.IntPtr)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Int32 System.IntPtr::op_Explicit(System.IntPtr)"), RewriteExplicitOperatorToCast},
			{ FullNameMatcher("System.Object Boo.Lang.ICallable::Call(System.Object[])"), RewriteAsCallableInvocation},
			{ FullNameMatcher("System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.String,System.String)"), RewriteAsAddOperator},
			{ FullNameMatcher("System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.String,System.Object)"), RewriteAsAddOperator},
			{ FullNameMatcher("System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.Object,System.String)"), RewriteAsAddOperator},
			{ FullNameMatcher("System.Object Boo.Lang.Runtime.RuntimeServices::InvokeBinaryOperator(System.String,System.Object,System.Object)"), RewriteRuntimeServicesInvokeBinaryOperator},
			{ UnboxMatcher, RewriteUnboxAsPrimitiveCast},
			{ FullNameMatcher("System.Boolean System.String::Equals(System.String)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.Int32::Equals(System.Int32)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.Single::Equals(System.Single)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Int32 System.Single::GetHashCode()"), RewriteAsIntCast},
			{ FullNameMatcher("System.Int32 System.Int32::GetHashCode()"), RewriteAsTargetObject},
			{ FullNameMatcher("System.Boolean System.Type::op_Equality(System.Type,System.Type)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.Object::Equals(System.Object)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Object::ReferenceEquals(System.Object,System.Object)"), RewriteAsEqualityOperator},
			{ FullNameMatcher("System.Boolean System.Single::IsNaN(System.Single)"), RewriteAsIsNaN},
			{ FullNameMatcher("System.Boolean System.Double::IsNaN(System.Double)"), RewriteAsIsNaN},
			{ FullNameMatcher("System.Double System.Math::Abs(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Single System.Math::Abs(System.Single)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Int32 System.Math::Abs(System.Int32)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Acos(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Asin(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Atan(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Atan2(System.Double,System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Ceiling(System.Double)"), invocation => RewriteMathInvocationTargetTo(invocation, "ceil")},
			{ FullNameMatcher("System.Double System.Math::Cos(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Exp(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Floor(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Log(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Pow(System.Double,System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Round(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Sin(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Sqrt(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.Double System.Math::Tan(System.Double)"), RewriteMathInvocationTarget},
			{ FullNameMatcher("System.String System.Byte::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.SByte::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.Int16::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.UInt16::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.UInt32::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.Int32::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.Single::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.String System.Double::ToString(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Char System.Char::ToUpper(System.Char)"), RewriteAsExtension},
			{ FullNameMatcher("System.Int32 System.Byte::CompareTo(System.Byte)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.SByte::CompareTo(System.SByte)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Int16::CompareTo(System.Int16)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.UInt16::CompareTo(System.UInt16)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Int32::CompareTo(System.Int32)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.UInt32::CompareTo(System.UInt32)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Int64::CompareTo(System.Int64)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.UInt64::CompareTo(System.UInt64)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Single::CompareTo(System.Single)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Double::CompareTo(System.Double)"), RewriteAsNotRenamedCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Double::TryParse(System.String,System.Double&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Single::TryParse(System.String,System.Single&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Byte::TryParse(System.String,System.Byte&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.SByte::TryParse(System.String,System.SByte&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Int16::TryParse(System.String,System.Int16&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Int32::TryParse(System.String,System.Int32&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Int64::TryParse(System.String,System.Int64&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.UInt16::TryParse(System.String,System.UInt16&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.UInt32::TryParse(System.String,System.UInt32&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.UInt64::TryParse(System.String,System.UInt64&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Boolean::TryParse(System.String,System.Boolean&)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Double System.Double::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Single System.Single::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Byte System.Byte::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.SByte System.SByte::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Int16 System.Int16::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Int32::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Int32 System.Int32::Parse(System.String,System.Globalization.NumberStyles)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Int64 System.Int64::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.UInt16 System.UInt16::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.UInt32 System.UInt32::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.UInt64 System.UInt64::Parse(System.String)"), RewriteAsCil2asExtension},
			{ FullNameMatcher("System.Boolean System.Boolean::Parse(System.String)"), RewriteAsCil2asExtension},
		};
	}

    	/// <summary>
    	/// Both string constructors become a static Constructor call on the String helper type.
    	/// Neither constructor is in IsStringExtensionStillImplementedInActionScript's list, so
    	/// ExtensionTypeNameFor gives "StringOperations2".
    	/// </summary>
    	private static Dictionary<Predicate<MethodDefinition>, Action<ObjectCreateExpression>> ObjectCreationRewrites()
    	{
    		return new Dictionary<Predicate<MethodDefinition>, Action<ObjectCreateExpression>>
    		{
    			{FullNameMatcher("System.Void System.String::.ctor(System.Char[])"), RewriteAsExtensionInvocation},
    			{FullNameMatcher("System.Void System.String::.ctor(System.Char,System.Int32)"), RewriteAsExtensionInvocation},
    		};
    	}

    	public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
    	{
    		// The base call comes first so nested expressions, such as the receiver of a member
    		// access, are rewritten before this node is matched.
    		base.VisitMemberReferenceExpression(memberReferenceExpression, data);
    		return WithErrorLoggingOn(memberReferenceExpression, () =>
    		{
    			var rewrite = RewriteFor(memberReferenceExpression);
    			// Member accesses with no matching rule are left as they are.
    			if (rewrite == null)
    				return null;
    			rewrite(memberReferenceExpression);
    			return null;
    		});
    	}

    	public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
    	{
    		// Arguments and target are visited first, so RewriteAsAddOperator and the others see
    		// operands that are already rewritten.
    		base.VisitInvocationExpression(invocationExpression, data);
    		return WithErrorLoggingOn(invocationExpression, () =>
    		{
    			MethodReference invokedMethod = invocationExpression.Annotation<MethodReference>();
    			// Without a MethodReference annotation the call cannot be matched and stays
    			// unchanged.
    			if (invokedMethod == null)
    				return null;

    			// A table match ends the work here, so the String/Char fallback below never runs
    			// on an already replaced node.
    			if (_invocationRewriter.RewriteInvocation(invocationExpression))
    				return null;

    			// Any other String or Char method is routed to its helper type in the declaring
    			// type's namespace; for String the helper is StringOperations or
    			// StringOperations2.
    			if (Corlib.IsSystemString(invokedMethod.DeclaringType) || Corlib.IsSystemChar(invokedMethod.DeclaringType))
				RewriteAsExtensionInvocation(invokedMethod, invocationExpression);

    			return null;
    		});
    	}

    	public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
    	{
    		base.VisitObjectCreateExpression(objectCreateExpression, data);
    		return WithErrorLoggingOn(objectCreateExpression, () =>
    		{
    			_objectCreationRewriter.RewriteInvocation(objectCreateExpression);
    			return null;
    		});
    	}

    	/// <summary>
    	/// Returns the rewrite for the node's annotated member, or null when the node has no
    	/// MemberReference annotation or no key matches.
    	/// </summary>
    	private Action<MemberReferenceExpression> RewriteFor(MemberReferenceExpression memberReferenceExpression)
    	{
    		MemberReference member = memberReferenceExpression.Annotation<MemberReference>();
    	if (member == null)
    		return null;

    	var matches = _memberReferenceRewrites.Where(pair => pair.Key(member));
    	if (matches.Any())
    		return matches.First().Value;
    	return null;
    	}

    	/// <summary>
    	/// GetType becomes a call to ForObject on the System type, passing the receiver; base (a
    	/// non-virtual call on this) is passed as this, since super is no value.
    	/// </summary>
    	private static void RewriteAsSystemTypeForObject(InvocationExpression expression)
    	{
    		// The receiver is detached so it can be moved into the new call as its argument.
    		var target = expression.TargetObject().Detach();
    		expression.ReplaceWith(ActionScriptAstNodeBuilder.SystemType().Invoke("ForObject", target is BaseReferenceExpression ? new ThisReferenceExpression() : target));
    	}

    	/// <summary>
    	/// BeginInvoke and EndInvoke become static calls on cil2as.DelegateOperations with the same
    	/// name. hasThis is true, so the delegate is passed as the first argument, e.g.
    	/// d.BeginInvoke(a, cb, s) becomes DelegateOperations.BeginInvoke(d, a, cb, s).
    	/// </summary>
    	private static void RewriteDelegateMethod(InvocationExpression invocation)
    	{
    		RewriteInvocation(invocation, "cil2as", "DelegateOperations", invocation.Annotation<MethodReference>().Name, true);
    	}

    	/// <summary>
    	/// Uses the declaring type's namespace; Char.ToUpper(c) is static, so it becomes
    	/// CharOperations.ToUpper(c) with no receiver argument.
    	/// </summary>
    	private static void RewriteAsExtension(InvocationExpression invocation)
    	{
    		RewriteAsExtensionInvocation(invocation.Annotation<MethodReference>(), invocation);
    	}

    	/// <summary>
    	/// Same routing but always in the cil2as namespace. For example Int32.Parse(s) becomes
    	/// cil2as Int32Operations.Parse(s), and obj.Equals(x) becomes ObjectOperations.Equals(obj,
    	/// x) because the instance receiver is prepended.
    	/// </summary>
    	private static void RewriteAsCil2asExtension(InvocationExpression invocation)
    	{
    		RewriteAsExtensionInvocation(invocation.Annotation<MethodReference>(), invocation, "cil2as");
    	}

    	/// <summary>
    	/// Like RewriteAsCil2asExtension, but the new invocation also carries a NotRenamed
    	/// annotation so it can be recognised later. For example a.CompareTo(b) on Int32 becomes
    	/// Int32Operations.CompareTo(a, b).
    	/// </summary>
    	private static void RewriteAsNotRenamedCil2asExtension(InvocationExpression invocation)
    	{
    		var originalMethod = invocation.Annotation<MethodReference>();
    		var rewrite = InvocationFrom(invocation, "cil2as", ExtensionTypeNameFor(originalMethod), InvokedMemberName(invocation), originalMethod.HasThis);
    		rewrite.AddAnnotation(new NotRenamed());
    		invocation.ReplaceWith(rewrite);
    	}

    	private static void RewriteAsIsNaN(InvocationExpression invocation)
    	{
    		RewriteAsBuiltinInvocation(invocation, "isNaN");
    	}

    	/// <summary>
    	/// Only the arguments are kept and the receiver is dropped, which suits the static IsNaN
    	/// methods: Single.IsNaN(x) becomes isNaN(x).
    	/// </summary>
    	private static void RewriteAsBuiltinInvocation(InvocationExpression invocation, string builtin)
    	{
    		invocation.ReplaceWith(builtin.ToIdentifier().Invoke(invocation.Arguments.DetachAll()));
    	}

    	/// <summary>
    	/// ToExpression turns the constant into a literal node that replaces the whole member
    	/// access.
    	/// </summary>
    	private static void RewriteAsPrimitiveExpression(MemberReferenceExpression memberRef, object value)
    	{
    		memberRef.ReplaceWith(value.ToExpression());
    	}

    	/// <summary>
    	/// The member name is camel-cased in place. The OriginalMethod annotation is removed so the
    	/// node no longer carries it as the original member.
    	/// </summary>
    	private static void RewriteAsCamelCase(MemberReferenceExpression memberReferenceExpression)
    	{
    		memberReferenceExpression.MemberName = memberReferenceExpression.MemberName.ToCamelCase();
    		RemoveOriginalMethodAnnotationFrom(memberReferenceExpression);
    	}

    	/// <summary>
    	/// Removes every OriginalMethod annotation on the node, not just the first.
    	/// </summary>
    	private static void RemoveOriginalMethodAnnotationFrom(IAnnotatable node)
    	{
    		node.RemoveAnnotations<OriginalMethod>();
    	}

    	/// <summary>
    	/// Works for the static two-operand operators and for instance Equals.
    	/// RewriteAsBinaryOperatorExpression picks the operands by argument count.
    	/// </summary>
    	private static void RewriteAsEqualityOperator(InvocationExpression invocation)
    	{
    		RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.Equality);
    	}

		private static void RewriteAsInequalityOperator(InvocationExpression invocation)
		{
			RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.InEquality);
		}

		/// <summary>
		/// When an operand is a charCodeAt call, it is switched to charAt, which yields a
		/// one-character string instead of a number. Then + concatenates instead of adding a
		/// character code. The check applies only when there are exactly two arguments.
		/// </summary>
		private static void RewriteAsAddOperator(InvocationExpression invocation)
		{
			if (invocation.Arguments.Count == 2)
			{
				if (IsCharCodeAt(invocation.Arguments.Last()))
					ReplaceCharCodeAtWithCharAt((InvocationExpression)invocation.Arguments.Last());

				if (IsCharCodeAt(invocation.Arguments.First()))
					ReplaceCharCodeAtWithCharAt((InvocationExpression)invocation.Arguments.First());
			}

			RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.Add);
		}

		/// <summary>
		/// The cast is safe only after IsCharCodeAt has confirmed that the target is a member
		/// reference.
		/// </summary>
		private static void ReplaceCharCodeAtWithCharAt(InvocationExpression invocation)
		{
			((MemberReferenceExpression)invocation.Target).MemberName = "charAt";
		}

		/// <summary>
		/// Matches by member name alone, whatever the receiver. Anything other than an invocation
		/// of a member named charCodeAt gives false.
		/// </summary>
		private static bool IsCharCodeAt(Expression expression)
		{
			var invocation = expression as InvocationExpression;
			if (invocation != null)
			{
				var member = invocation.Target as MemberReferenceExpression;
				return member != null && member.MemberName == "charCodeAt";
			}
			return false;
		}

    	/// <summary>
    	/// Single.GetHashCode on f becomes int(f). The receiver becomes the cast's argument, and
    	/// any arguments are dropped.
    	/// </summary>
    	private static void RewriteAsIntCast(InvocationExpression invocation)
    	{
    		invocation.ReplaceWith(
    			"int".ToIdentifier().Invoke(invocation.TargetObject().Detach())
    		);
    	}

    	/// <summary>
    	/// Replaces the call with an immediately invoked anonymous function: original = location;
    	/// if original equals comparand, assign value to location; return original. For example,
    	/// with x holding 0, CompareExchange(ref x, 5, 0) stores 5 and yields 0; with x holding 3
    	/// it leaves x at 3 and yields 3.
    	/// </summary>
    	private void RewriteCompareExchange(InvocationExpression invocation)
    	{
    		// The call must have three arguments in the order location, value, comparand (and the
    		// type argument EraseGenerics added to the generic one, which is of no use here).
    		var type = invocation.Annotation<MethodReference>().IsGenericInstance ? _primitiveTypeBuilder.Object() : _primitiveTypeBuilder.Int();
    		// Detaching moves the argument nodes out of the call so they can be placed in the new
    		// statements; ToArray allows indexed access.
    		var arguments = invocation.Arguments.DetachAll().ToArray();
			var location_ref = arguments[0];
			var value = arguments[1];
			var comparand = arguments[2];

			// location_ref is used directly as the initializer, and a Clone is used as the
			// assignment target because one node cannot sit in two places in the tree. At run time
			// the location expression is evaluated twice when the comparison succeeds.
			var statements = new BlockStatement
			{
			  new VariableDeclarationStatement(type, "original", location_ref),
			  new IfElseStatement("original".ToIdentifier().Equal(comparand), new BlockStatement
			  {
			    location_ref.Clone().Assign(value)
			  }),
			  new ReturnStatement("original".ToIdentifier())
			};

			// The cast to int (or object) gives the anonymous function's result a type where the
			// original call returned Int32 (or T).
			invocation.ReplaceWith(new AnonymousMethodExpression(statements).CastTo(type.Clone()).Invoke());
    	}

    	/// <summary>
    	/// Boo's c.Call(new object[] { a, b }) becomes c(a, b). Single throws unless there is
    	/// exactly one argument, and the cast throws unless that argument is an array creation with
    	/// its elements written inline.
    	/// </summary>
    	private static void RewriteAsCallableInvocation(InvocationExpression invocation)
    	{
    		var arrayCreate = (ArrayCreateExpression)invocation.Arguments.Single();
    		var target = invocation.TargetObject().Detach();

    		invocation.ReplaceWith(target.Invoke(arrayCreate.Initializer.Elements.DetachAll()));
    	}

    	/// <summary>
    	/// Calls the receiver itself with the original arguments, dropping the member name: t.M(a)
    	/// becomes t(a).
    	/// </summary>
    	private static void RewriteAsTargetObjectInvocation(InvocationExpression invocation)
    	{
    		invocation.ReplaceWith(invocation.TargetObject().Detach().Invoke(invocation.Arguments.DetachAll()));
    	}

    	/// <summary>
    	/// Int32.GetHashCode on i becomes just i, since an int is its own hash code.
    	/// </summary>
    	private static void RewriteAsTargetObject(InvocationExpression invocation)
    	{
    		invocation.ReplaceWith(invocation.TargetObject().Detach());
    	}

    	/// <summary>
    	/// Overload that takes the helper type's namespace from the method's declaring type.
    	/// </summary>
    	private static void RewriteAsExtensionInvocation(MethodReference method, InvocationExpression invocationExpression)
    	{
    		RewriteAsExtensionInvocation(method, invocationExpression, ExtensionNamespaceFor(method));
    	}

    	private static void RewriteAsExtensionInvocation(MethodReference method, InvocationExpression invocationExpression, string extensionClassNamespace)
    	{
    		// The member name is read from the current target before InvocationFrom detaches
    		// anything, so a name changed by an earlier pass is kept.
    		RewriteInvocation(invocationExpression, extensionClassNamespace, ExtensionTypeNameFor(method), InvokedMemberName(invocationExpression), method.HasThis);
    	}

    	/// <summary>
    	/// new String(chars) or new String(c, n) becomes a static Constructor call on the helper
    	/// type with the same arguments. The ctor reference is annotated on the result and an
    	/// original-method annotation on its target, as on other rewritten calls.
    	/// </summary>
    	private static void RewriteAsExtensionInvocation(ObjectCreateExpression oce)
    	{
    		var ctor = oce.Annotation<MethodReference>();
    		var ctorInvocationExpression = ExtensionTypeFor(ctor).Invoke("Constructor", oce.Arguments.DetachAll()).WithAnnotation(ctor);
    		AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(ctorInvocationExpression.Target);
    		oce.ReplaceWith(ctorInvocationExpression);
    	}

    	private static AstType ExtensionTypeFor(MethodReference ctor)
    	{
    		return AstTypeFor(ExtensionNamespaceFor(ctor), ExtensionTypeNameFor(ctor));
    	}

    	private static string ExtensionNamespaceFor(MethodReference method)
    	{
    		return method.DeclaringType.SafeNamespace();
    	}

    	/// <summary>
    	/// String methods are split between two helper types by
    	/// IsStringExtensionStillImplementedInActionScript. For example Substring(Int32) goes to
    	/// StringOperations, while Trim() is not listed and goes to StringOperations2. Other types
    	/// use Name plus "Operations".
    	/// </summary>
    	private static string ExtensionTypeNameFor(MethodReference method)
    	{
    		if (method.DeclaringType.MetadataType == MetadataType.String)
    			return IsStringExtensionStillImplementedInActionScript(method) ? "StringOperations" : "StringOperations2";

    		return ExtensionTypeNameFor(method.DeclaringType);
    	}

    	/// <summary>
    	/// Returns true when the method is in the list, which means it is routed to
    	/// StringOperations.
    	/// </summary>
    	private static bool IsStringExtensionStillImplementedInActionScript(MethodReference method)
    	{
    		// The matcher array is rebuilt on every call, and a method must match one of these
    		// full names exactly.
    		var implementedInActionScript = new[]
    		                                	{
    		                                		FullNameMatcher("System.Int32 System.String::Compare(System.String,System.Int32,System.String,System.Int32,System.Int32)"),
													FullNameMatcher("System.String System.String::Substring(System.Int32)"),
													FullNameMatcher("System.String System.String::Substring(System.Int32,System.Int32)"),
													FullNameMatcher("System.Int32 System.String::LastIndexOf(System.Char)"),
													FullNameMatcher("System.String System.String::Copy(System.String)"),
													FullNameMatcher("System.Void System.String::CopyTo(System.Int32,System.Char[],System.Int32,System.Int32)"),
													FullNameMatcher("System.Int32 System.String::IndexOfAny(System.Char[])"),
													FullNameMatcher("System.Int32 System.String::LastIndexOfAny(System.Char[])"),
													FullNameMatcher("System.String System.String::PadLeft(System.Int32)"),
													FullNameMatcher("System.String System.String::PadRight(System.Int32)"),
													FullNameMatcher("System.String System.String::PadRight(System.Int32,System.Char)"),
													FullNameMatcher("System.String System.String::PadLeft(System.Int32,System.Char)"),
													FullNameMatcher("System.Boolean System.String::EndsWith(System.String)"),
		};

    		return implementedInActionScript.Any(matcher => matcher(method));
    	}

    	private static string ExtensionTypeNameFor(TypeReference declaringType)
    	{
    		// For example Int32 gives "Int32Operations" and Char gives "CharOperations".
    		return declaringType.Name + "Operations";
    	}

    	/// <summary>
    	/// Builds Namespace.Type.methodName(args) in place of the original call. When hasThis is
    	/// true, the original receiver is detached and placed before the arguments. Otherwise the
    	/// old target, such as a type reference, is dropped with the replaced node.
    	/// </summary>
    	private static InvocationExpression InvocationFrom(InvocationExpression invocationExpression, string @namespace, 
		    string declaringTypeName, string methodName, bool hasThis = false)
    	{
    		var astType = AstTypeFor(@namespace, declaringTypeName);

    		var arguments = invocationExpression.Arguments.DetachAll();
    		var allArguments = hasThis ?
    			new[] { invocationExpression.TargetObject().Detach()}.Concat(arguments) :
    			arguments;

    		// Annotations of the old invocation, including its MethodReference, are passed on to
    		// the new node, and those of the old target to the new target. This lets later code,
    		// such as RewriteAsNotRenamedCil2asExtension, still read them.
    		var result = astType.Invoke(methodName, allArguments).WithAnnotations(invocationExpression);
			result.Target.WithAnnotations(invocationExpression.Target);
			return result;
		    }

    	private static void RewriteInvocation(InvocationExpression invocationExpression, string @namespace, 
		    string declaringTypeName, string methodName, bool hasThis = false)
    	{
    		// Builds the new call from the original and swaps it into the tree.
    		invocationExpression.ReplaceWith(InvocationFrom(invocationExpression, @namespace, declaringTypeName, methodName, hasThis));
    	}

    	private static AstType AstTypeFor(string @namespace, string declaringTypeName)
    	{
    		return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, declaringTypeName, false);
    	}

    	/// <summary>
    	/// Replaces the whole target with declaringType.method and keeps the arguments. Any
    	/// receiver expression is dropped.
    	/// </summary>
    	private static void RewriteInvocationTarget(InvocationExpression invocation, string declaringType, string method)
    	{
    		invocation.Target = declaringType.ToIdentifier().Member(method);
    	}

    	/// <summary>
    	/// Renames in place, keeping the receiver: s.ToUpper() becomes s.toUpperCase(). The cast
    	/// requires the target to be a member reference.
    	/// </summary>
    	private static void RewriteInvocationTargetMember(InvocationExpression invocation, string methodName)
    	{
    		((MemberReferenceExpression) invocation.Target).MemberName = methodName;
    		RemoveOriginalMethodAnnotationFrom(invocation.Target);
    	}

    	/// <summary>
    	/// Two arguments (static operator or ReferenceEquals) give a op b. One argument (instance
    	/// Equals) gives receiver op argument, e.g. s.Equals(t) becomes s == t. Any other count
    	/// throws.
    	/// </summary>
    	private static void RewriteAsBinaryOperatorExpression(InvocationExpression invocation, BinaryOperatorType op)
    	{
    		var arguments = DetachArgumentsFrom(invocation);
    		switch (arguments.Length)
    		{
    			case 2:
    				invocation.ReplaceWith(new BinaryOperatorExpression(arguments[0], op, arguments[1]));
    				break;
    			case 1:
    				invocation.ReplaceWith(new BinaryOperatorExpression(invocation.TargetObject().Detach(), op, arguments[0]));
    				break;
    			default:
    				throw new InvalidOperationException();
    		}
    	}

    	private static Expression[] DetachArgumentsFrom(InvocationExpression invocation)
    	{
    		return invocation.Arguments.DetachAll().ToArray();
    	}

    	private static void RewriteMathInvocationTargetTo(InvocationExpression invocation, string method)
    	{
    		RewriteInvocationTarget(invocation, "Math", method);
    	}

    	/// <summary>
    	/// The member name is camel-cased into an ActionScript Math call, e.g. Math.Sqrt(x) becomes
    	/// Math.sqrt(x). Ceiling is mapped separately because its name differs.
    	/// </summary>
    	private static void RewriteMathInvocationTarget(InvocationExpression invocation)
    	{
    		RewriteMathInvocationTargetTo(invocation, InvokedMemberName(invocation).ToCamelCase());
    	}

    	/// <summary>
    	/// Boo's InvokeBinaryOperator(name, a, b) becomes a op b, with op looked up by name in
    	/// BinaryOperator.ForMethodName. The first argument must be a string literal.
    	/// </summary>
    	private static void RewriteRuntimeServicesInvokeBinaryOperator(InvocationExpression invocation)
    	{
    		var arguments = DetachArgumentsFrom(invocation);
    		var op = PrimitiveStringValue(arguments[0]);
    		invocation.ReplaceWith(new BinaryOperatorExpression(arguments[1], BinaryOperator.ForMethodName(op), arguments[2]));
    	}

    	private static string PrimitiveStringValue(Expression expression)
    	{
    		// Throws if the expression is not a PrimitiveExpression or its value is not a string.
    		return (string) ((PrimitiveExpression) expression).Value;
    	}

    	/// <summary>
    	/// IntPtr-to-Int32 conversion becomes a cast of the single argument to the method's return
    	/// type. The argument is removed first so it can be reattached under the cast.
    	/// </summary>
    	private static void RewriteExplicitOperatorToCast(InvocationExpression invocation)
    	{
    		var argument = invocation.Arguments.First();
    		argument.Remove();
    		invocation.ReplaceWith(argument.CastTo(invocation.Annotation<MethodReference>().ReturnType));
    	}

    	private static string InvokedMemberName(InvocationExpression invocation)
    	{
    		// Reads the name from the target's member reference as it currently stands in the
    		// tree, not from the Cecil annotation.
    		return invocation.TargetMemberReferenceExpression().MemberName;
    	}


    	static Predicate<MethodDefinition> DelegateMethod(string methodName)
    	{
    		// Matches the named method on every delegate type. Their full names differ per
    		// delegate, so FullNameMatcher could not cover them.
    		return m => m.DeclaringType.IsDelegate() && m.Name == methodName;
    	}

    	static Predicate<MemberReference> FullNameMatcher(string match)
    	{
    		// Exact, case-sensitive comparison with the member's full name.
    		return m => m.FullName == match;
    	}

    	static bool UnboxMatcher(MethodDefinition reference)
    	{
    		// Unbox methods whose return type has no builtin ActionScript name give null here and
    		// are not matched.
    		var builtinTypeName = TypeMapper.BuiltinActionScriptTypeNameFor(reference.ReturnType.FullName);
    		return reference.Name.StartsWith("Unbox")
    		       && reference.DeclaringType.FullName == "Boo.Lang.Runtime.RuntimeServices"
    		       && reference.Parameters.Count == 1
    		       && reference.Parameters[0].ParameterType.FullName == "System.Object"
    		       && builtinTypeName != null;
    	}

    	private static void RewriteUnboxAsPrimitiveCast(InvocationExpression invocation)
    	{
    		// With N as the builtin name mapped from the return type, Unbox...(o) becomes N(o), so
    		// the builtin performs the conversion.
    		invocation.ReplaceWith(TypeMapper.BuiltinActionScriptTypeNameFor(invocation.Annotation<MethodReference>().ReturnType.FullName).ToIdentifier()
    			.Invoke(invocation.Arguments.DetachAll()));
    	}

    	/// <summary>
    	/// Empty marker: only its presence as an annotation carries meaning.
    	/// </summary>
    	public class NotRenamed
    	{
    	}
    }
}
