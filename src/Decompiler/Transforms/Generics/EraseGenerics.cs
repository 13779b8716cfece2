using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;
using ArrayType = Mono.Cecil.ArrayType;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.ILAst;

namespace cil2as.Decompiler.Transforms.Generics
{
	class EraseGenerics : ErrorLoggingDepthFirstAstTransform
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		readonly TypeInference _typeInference;

		/// <summary>
		/// Definition of the method being visited; null outside a method body.
		/// </summary>
		MethodDefinition _currentMethodDefinition;
		/// <summary>
		/// Maps each declared parameter of the current method to its type in the original generic
		/// method. It stays null when there is no distinct generic original, which turns
		/// VisitIdentifierExpression into a no-op.
		/// </summary>
		Dictionary<ParameterDefinition, TypeReference> _originalParameterTypeLookup;

		public EraseGenerics(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_typeInference = typeInference;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.TypeParameters.Count > 0)
				ProcessGenericType(typeDeclaration);
			else
				ProcessRegularType(typeDeclaration);
			// Runs after the edits, so a constructor inserted by ProcessRegularType is visited
			// too.
			base.VisitTypeDeclaration(typeDeclaration, data);
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			_currentMethodDefinition = methodDeclaration.Definition();

			// Matching must come first: the lookup zips the declared parameters with the
			// original's, and the Type parameters appended by the next call must not be part of
			// it.
			TryToMatchOriginalMethodSignature(methodDeclaration);
			TryToEraseTypeParameters(methodDeclaration);

			try
			{
				base.VisitMethodDeclaration(methodDeclaration, data);
			}
			finally
			{
				// Cleared in finally so a later method, or a method left by an exception, never
				// sees this method's lookup.
				_originalParameterTypeLookup = null;
				_currentMethodDefinition = null;
			}
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<MethodReference>();
			if (null == method)
				return base.VisitInvocationExpression(invocationExpression, data);

			// Generic arguments are appended before the children are visited, so the added typeof
			// arguments are visited too. The return type is erased last, because that
			// replaces the invocation node itself.
			EraseGenericMethodInvocation(invocationExpression, method);
			base.VisitInvocationExpression(invocationExpression, data);
			IntroduceCastForArgumentsOfGenericType(invocationExpression, method);
			EraseReturnTypeOf(invocationExpression, method);
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifier, object data)
		{
			// the original method signature was generated before the arguments of
			// generic type were cast to their corresponding erased type, restoring
			// the original parameter type does not make sense
			if (null == _originalParameterTypeLookup || identifier.IsBeingAssignedTo())
				return null;

			var variable = identifier.Annotation<ILVariable>();
			if (null == variable || false == variable.IsParameter)
				return null;

			// Keys are the parameter definitions recorded in TryToMatchOriginalMethodSignature.
			var originalParameterType = _originalParameterTypeLookup[variable.OriginalParameter];
			if (false == originalParameterType.ReferencesGenericParameter())
				return null;

			// The parameter was declared with its original (erased) type, so a read is cast to the
			// variable's own type; ReplaceByCastToErasedType skips Object, generic-parameter and
			// generic-instance cases.
			ReplaceByCastToErasedType(identifier, originalParameterType, variable.Type);
			return null;
		}

		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			// typeof(T) is returned without visiting its children, so VisitSimpleType never turns
			// its T into Object.
			var type = typeOfExpression.Type.Annotation<GenericParameter>();
			if (null == type)
				return base.VisitTypeOfExpression(typeOfExpression, data);

			return null;
		}

		public override object VisitIsExpression(IsExpression isExpression, object data)
		{
			var type = isExpression.Type.Annotation<GenericParameter>();
			if (null == type)
				return base.VisitIsExpression(isExpression, data);

			// The operand is detached before the replacement and visited explicitly afterwards,
			// because the new call node is not visited by the base. For example, x is T becomes a
			// call of _Type_IsInstanceOfType_Object on the value expression for T, with x as the
			// argument.
			var expression = isExpression.Expression.Detach();
			isExpression.ReplaceWith(new TypeExpressionBuilder().GenericParameterValueExpressionFor(type).Invoke("_Type_IsInstanceOfType_Object", expression));
			return expression.AcceptVisitor(this, data);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// Type arguments are left as written.
			if (simpleType.IsTypeArgument())
				return null;

			var type = simpleType.OptionalTypeReference();
			// Nodes without a type reference, and types marked as not renamed, are visited
			// normally.
			if (null == type || AttributePredicates.IsNotRenamed(type))
				return base.VisitSimpleType(simpleType, data);

			// A use of a type parameter becomes Object; any other renamed type is kept and its
			// children are not visited.
			if (type.IsGenericParameter)
			{
				simpleType.ReplaceWith(_primitiveTypeBuilder.Object());
				return null;
			}
			return null;
		}

		public override object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			// Only default(T) for a type parameter is rewritten, into
			// ObjectOperations.DefaultValueFor with a type expression built from the detached
			// type; all other defaults are left as they are.
			var type = TypeOf(defaultValueExpression);
			if (null == type)
				return null;

			if (false == type.IsGenericParameter)
				return null;

			defaultValueExpression.ReplaceWith(
				ActionScriptAstNodeBuilder.ObjectOperations()
					.Member("DefaultValueFor")
					.Invoke(new TypeExpressionBuilder().TypeExpressionFor(defaultValueExpression.Type.Detach())));
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// Children are visited first, so inner member accesses are already cast before the
			// outer one is examined.
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);

			// An assignment target is never wrapped in a cast, because the result would not be
			// assignable.
			if (memberReferenceExpression.IsBeingAssignedTo())
				return null;

			var field = memberReferenceExpression.Annotation<FieldReference>();
			if (null != field)
			{
				EraseFieldReference(memberReferenceExpression, field);
				return null;
			}

			var property = memberReferenceExpression.Annotation<PropertyDefinition>();
			if (null != property)
			{
				ErasePropertyReference(memberReferenceExpression);
				return null;
			}

			return null;
		}

		void IntroduceCastForArgumentsOfGenericType(InvocationExpression invocationExpression, IMethodSignature method)
		{
			// Zip stops at the shorter sequence, so the typeof arguments appended by
			// EraseGenericMethodInvocation have no parameter to pair with and are skipped.
			var invalidArguments = from t in invocationExpression.Arguments.Zip(method.Parameters, Tuple.Create)
			                       where CanCastToOriginalType(t)
			                       select t;
			foreach (var a in invalidArguments)
				CastToParameterType(a.Item1, a.Item2);
		}

		static void CastToParameterType(Expression argument, ParameterDefinition parameterDefinition)
		{
			argument.ReplaceWith(argument.Clone().CastTo(parameterDefinition.ParameterType));
		}

		/// <summary>
		/// True when the argument's inferred type is a type parameter but the declared parameter
		/// type is not. For example, a value of type T passed to a parameter of type object is cast
		/// to object.
		/// </summary>
		bool CanCastToOriginalType(Tuple<Expression, ParameterDefinition> t)
		{
			if (false == IsGenericParameter(_typeInference.TypeOf(t.Item1)))
				return false;

			var parameterType = t.Item2.ParameterType;
			return false == parameterType.IsGenericParameter;
		}

		static bool IsGenericParameter(TypeReference typeReference)
		{
			return null != typeReference && typeReference.IsGenericParameter;
		}

		static void ProcessGenericType(TypeDeclaration typeDeclaration)
		{
			new GenericTypeProcessor(typeDeclaration).Run();
		}

		static void ProcessRegularType(TypeDeclaration typeDeclaration)
		{
			if (typeDeclaration.IsSubclassOfGenericType())
				IntroduceBaseGenericTypeConstructorInvocation(typeDeclaration);
		}

		/// <summary>
		/// The constructor is inserted as the first member, and its body calls
		/// base(typeof(BaseType)) so the generic base class receives its instantiation.
		/// </summary>
		static void IntroduceBaseGenericTypeConstructorInvocation(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Members.InsertFirst(new ConstructorDeclaration
			                                    	{
			                                    		Body = new BlockStatement
			                                    		       	{
			                                    		       		Statements =
			                                    		       			{
			                                    		       				new BaseReferenceExpression().Invoke(
			                                    		       					new TypeOfExpression(AstTypeFor(typeDeclaration.Definition().BaseType))).ToStatement()
			                                    		       			}
			                                    		       	}
			                                    	});
		}

		static AstType SystemType()
		{
			return ActionScriptAstNodeBuilder.SystemType();
		}

		void TryToMatchOriginalMethodSignature(MethodDeclaration methodDeclaration)
		{
			var original = OriginalGenericMethodFor(methodDeclaration);
			if (null == original)
				return;

			// A method that is its own original already has the original signature.
			if (original == _currentMethodDefinition)
				return;

			_originalParameterTypeLookup =
				methodDeclaration.Parameters
					.Select(p => p.MandatoryDefinition())
					.Zip(original.ParameterTypes(), Tuple.Create).ToDictionary(t => t.Item1, t => t.Item2);

			EraseSignatureToMatchOriginalMethod(methodDeclaration, original);
		}

		static void TryToEraseTypeParameters(MethodDeclaration methodDeclaration)
		{
			if (methodDeclaration.TypeParameters.Count > 0)
				EraseTypeParameters(methodDeclaration);

			// A static method of a generic type has no instance from which to read its type
			// arguments, so the caller passes them in an extra parameter (see
			// EraseGenericMethodInvocation).
			if (methodDeclaration.IsStatic() && methodDeclaration.DeclaringType().TypeParameters.Count > 0)
			{
				IntroduceGenericInstanceParameter(methodDeclaration);
			}
		}

		static void EraseTypeParameters(MethodDeclaration methodDeclaration)
		{
			// Each type parameter becomes a trailing System.Type parameter with the same name and
			// in the same order. AppendGenericArguments supplies them at call sites in that order.
			foreach (var p in methodDeclaration.TypeParameters)
				methodDeclaration.Parameters.Add(new ParameterDeclaration { Type = SystemType(), Name = p.Name });
		}

		static void IntroduceGenericInstanceParameter(MethodDeclaration methodDeclaration)
		{
			methodDeclaration.Parameters.Add(new ParameterDeclaration { Type = SystemType(), Name = "$$genericInstanceType" });
		}

		static MethodDefinition OriginalGenericMethodFor(AbstractAnnotatable node)
		{
			var original = OriginalMethod.For(node);
			// Only an original that is declared in a generic type, or that has its own type
			// parameters, counts.
			if (null != original && (original.DeclaringType.HasGenericParameters || original.HasGenericParameters))
				return original;
			return null;
		}

		static void EraseSignatureToMatchOriginalMethod(MethodDeclaration methodDeclaration, MethodDefinition originalMethod)
		{
			// Pairs each original parameter type with the declared AST type, then adds the
			// return-type pair last. Each AST type is then replaced by the AST type of the
			// uninstantiated original type.
			var pairs = from replacement in originalMethod.ParameterTypes().Zip(methodDeclaration.Parameters.Select(p => p.Type), Tuple.Create)
			            .Concat(new[] { Tuple.Create(originalMethod.ReturnType, methodDeclaration.ReturnType) })
			            select replacement;
			foreach (var pair in pairs)
				pair.Item2.ReplaceWith(AstTypeFor(pair.Item1));
		}

		static void EraseGenericMethodInvocation(InvocationExpression invocationExpression, MethodReference method)
		{
			var instance = method as GenericInstanceMethod;
			if (null != instance)
				AppendGenericArguments(invocationExpression, instance);

			// Method type arguments are appended before the declaring type's instantiation, the
			// same order in which the declaration appends its Type parameters and
			// $$genericInstanceType.
			if (false == method.HasThis && method.DeclaringType.IsGenericInstance)
				AppendTypeArgumentTo(invocationExpression, method.DeclaringType);
		}

		static void AppendGenericArguments(InvocationExpression invocationExpression, GenericInstanceMethod instance)
		{
			foreach (var argument in instance.GenericArguments)
				AppendTypeArgumentTo(invocationExpression, argument);
		}

		static void AppendTypeArgumentTo(InvocationExpression invocationExpression, TypeReference argument)
		{
			invocationExpression.Arguments.Add(new TypeOfExpression(AstTypeFor(argument)));
		}

		static void EraseReturnTypeOf(InvocationExpression invocationExpression, MethodReference method)
		{
			// A call used as a statement discards its result, so no cast is needed.
			if (invocationExpression.Parent is ExpressionStatement)
				return;

			// Resolves the return type against the call's instantiation. For example, an indexer
			// getter on List<int> returns T, which resolves through the declaring instance to int,
			// so the call is cast to int.
			var result = TryToEraseGenericParametersFrom(method.ReturnType, genericParameter => ResolveGenericParameter(genericParameter, method));
			if (result.ErasedAny)
			{
				ReplaceByCastToErasedType(invocationExpression, method.ReturnType, result.ErasedType);
				return;
			}

			// Otherwise, if the original method's return type mentions a type parameter, the call
			// is cast to the reference's return type.
			var originalType = OriginalReturnTypeFor(invocationExpression.Target);
			if (null != originalType && originalType.ReferencesGenericParameter())
				ReplaceByCastToErasedType(invocationExpression, originalType, method.ReturnType);
		}

		struct ErasureResult
		{
			public bool ErasedAny;
			public TypeReference ErasedType;

			public static ErasureResult Create(bool erasedAny, TypeReference erasedType)
			{
				return new ErasureResult { ErasedAny = erasedAny, ErasedType = erasedType };
			}
		}

		/// <summary>
		/// Substitutes resolved type parameters recursively; ErasedAny tells whether anything
		/// changed. For example, T[] with T bound to string gives string[]. For
		/// Dictionary&lt;K,V&gt; with only V resolved, the unresolved K comes back unchanged and
		/// the type is rebuilt as Dictionary&lt;K,string&gt;.
		/// </summary>
		static ErasureResult TryToEraseGenericParametersFrom(TypeReference type, Func<GenericParameter, TypeReference> parameterResolver)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Var:
				case MetadataType.MVar:
					var resolvedType = parameterResolver((GenericParameter) type);
					// A resolution that is null or is itself a type parameter does not count as
					// erased.
					if (null != resolvedType && false == resolvedType.IsGenericParameter)
						return ErasureResult.Create(true, resolvedType);
					break;
				case MetadataType.Array:
					var arrayType = (ArrayType) type;
					var elementTypeResult = TryToEraseGenericParametersFrom(arrayType.ElementType, parameterResolver);
					if (elementTypeResult.ErasedAny)
						return ErasureResult.Create(true, elementTypeResult.ErasedType.MakeArrayType());
					break;
				case MetadataType.ByReference:
					break;
				case MetadataType.Pinned:
					break;
				case MetadataType.Sentinel:
					break;
				case MetadataType.GenericInstance:
					var genericInstance = (GenericInstanceType) type;
					var results = from g in genericInstance.GenericArguments
					              select TryToEraseGenericParametersFrom(g, parameterResolver);
					if (results.Any(r => r.ErasedAny))
						return ErasureResult.Create(
							true,
							genericInstance.ElementType.InstantiateGenericType(results.Select(r => r.ErasedType).ToArray()));
					break;
				// don't need to deal with any of the other instantiations
			}
			return ErasureResult.Create(false, type);
		}

		static TypeReference ResolveGenericParameter(GenericParameter genericParameter, MethodReference method)
		{
			// A type-owned parameter is resolved against the declaring instance, or returned as is
			// when the declaring type is not an instance, which counts as not erased. A
			// method-owned parameter assumes the reference is a GenericInstanceMethod, and any
			// other owner throws.
			switch (genericParameter.Owner.GenericParameterType)
			{
				case GenericParameterType.Type:
					var instance = method.DeclaringType as GenericInstanceType;
					return null == instance ? genericParameter : ResolveGenericParameter(genericParameter, instance);
				case GenericParameterType.Method:
					return ResolveGenericParameter(genericParameter, (GenericInstanceMethod) method);
			}
			throw new InvalidOperationException();
		}

		void ErasePropertyReference(MemberReferenceExpression memberReferenceExpression)
		{
			// The original getter's return type decides: if it exists and mentions no type
			// parameter, nothing is done. Without an original, the inferred type is used as both
			// the original and the erased type.
			var returnType = OriginalReturnTypeFor(memberReferenceExpression);
			if (null != returnType && false == returnType.ReferencesGenericParameter())
				return;

			var typeReference = TypeOf(memberReferenceExpression);
			if (null == typeReference)
				return;

			ReplaceByCastToErasedType(memberReferenceExpression, returnType ?? typeReference, typeReference);
		}

		static TypeReference OriginalReturnTypeFor(Expression memberReferenceExpression)
		{
			var method = OriginalMethod.For(memberReferenceExpression);
			if (null == method)
				return null;
			return method.ReturnType;
		}

		TypeReference TypeOf(Expression e)
		{
			return _typeInference.TypeOf(e);
		}

		static void EraseFieldReference(MemberReferenceExpression memberReferenceExpression, FieldReference field)
		{
			EraseMemberReference(memberReferenceExpression, field, field.FieldType);
		}

		static void EraseMemberReference(MemberReferenceExpression memberReferenceExpression, MemberReference member, TypeReference memberType)
		{
			var result = TryToEraseGenericParametersFrom(memberType, parameter => ResolveGenericParameter(parameter, member.DeclaringType as GenericInstanceType));
			if (false == result.ErasedAny)
				return;

			ReplaceByCastToErasedType(memberReferenceExpression, memberType, result.ErasedType);
		}

		/// <summary>
		/// No cast is added when the original is a generic instance, or when the erased type is
		/// still a type parameter or is Object.
		/// </summary>
		static void ReplaceByCastToErasedType(Expression expression, TypeReference originalType, TypeReference erasedType)
		{
			if (originalType.IsGenericInstance)
				return;

			if (erasedType.IsGenericParameter)
				return;

			if (erasedType.MetadataType == MetadataType.Object)
				return;

			// An array is never cast as a whole; if it is the target of an indexer, the element
			// access is cast instead, recursively. For example, a T[] erased to int[] turns arr[i]
			// into (int)arr[i].
			if (erasedType.IsArray && originalType.IsArray)
			{
				var expressionParent = expression.Parent as IndexerExpression;
				if (expressionParent != null && expressionParent.Target == expression)
					ReplaceByCastToErasedType(expressionParent,
						((ArrayType) originalType).ElementType,
						((ArrayType) erasedType).ElementType);
				return;
			}
			
			// The node is cloned because it is replaced by the cast, and erasedType is recorded on
			// the cast for later type inference.
			expression.ReplaceWith(expression.Clone().CastTo(erasedType).WithTypeInformation(erasedType));
		}

		static TypeReference ResolveGenericParameter(GenericParameter typeParameter, GenericInstanceType instance)
		{
			// IndexOf gives -1 when the parameter does not belong to this instance's element type,
			// and null is returned so the parameter stays unerased.
			var index = instance.ElementType.GenericParameters.IndexOf(typeParameter);
			return -1 == index ? null : instance.GenericArguments[index];
		}

		static TypeReference ResolveGenericParameter(GenericParameter typeParameter, GenericInstanceMethod instance)
		{
			// Finds the position among the element method's type parameters and returns the type
			// argument at that position.
			return instance.GenericArguments[instance.ElementMethod.GenericParameters.IndexOf(typeParameter)];
		}

		static AstType AstTypeFor(TypeReference erasedType)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(erasedType);
		}
	}
}
