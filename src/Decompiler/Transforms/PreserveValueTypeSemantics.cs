using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Services;
using ICSharpCode.Decompiler.CSharp.Syntax;
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Modifies an AST to "recover" ActionScript value type semantics.
	/// </summary>
	internal class PreserveValueTypeSemantics : ErrorLoggingDepthFirstAstTransform
	{
		/// <summary>
		/// Names of the members added to each struct. "Copy" is also the fallback copy method used
		/// when the pooled variant does not apply.
		/// </summary>
		const string CopyMethodName = "Copy";
		const string AssignMethodName = "Assign";
		const string OtherStructName = "otherStruct";
		const string AssignmentMethodParameterName = "other";
		/// <summary>
		/// The generated Equals is emitted under this mangled name, and each field is compared by
		/// calling the ObjectOperations helper under the same name.
		/// </summary>
		const string EqualsMethodMangledName = "Object_Equals_Object";
		const string EqualsMethodName = "Equals";

		/// <summary>
		/// Set only while a method declaration is being visited and null otherwise, so return
		/// statements outside a method get no copy.
		/// </summary>
		TypeReference _currentMethodReturnType;
		readonly TypeInference _typeInference;
		readonly IDefaultValueProvider _defaultValueProvider;
		readonly ParameterModificationAnalysis _modificationAnalysis;
		readonly ValueTypeCopyRequirements _valueTypeCopyRequirements;

		public PreserveValueTypeSemantics(
			TypeInference typeInference,
			ParameterModificationAnalysis modificationAnalysis,
			IDefaultValueProvider defaultValueProvider,
			ValueTypeCopyRequirements valueTypeCopyRequirements)
		{
			_typeInference = typeInference;
			_modificationAnalysis = modificationAnalysis;
			_defaultValueProvider = defaultValueProvider;
			_valueTypeCopyRequirements = valueTypeCopyRequirements;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// The base visit runs first, so the Assign, Copy and Equals members added below are
			// never visited or rewritten by this transform.
			base.VisitTypeDeclaration(typeDeclaration, data);
			var typeDefinition = typeDeclaration.Definition();
			if (!typeDefinition.IsValueType || typeDefinition.IsEnum)
				return null;
			IntroduceAssignmentMethod(typeDeclaration);
			IntroduceCopyMethod(typeDeclaration);
			// Copy's generated body calls Assign, and Equals is skipped when the struct already
			// declares Equals(object).
			IntroduceEqualsMethodIfNeeded(typeDeclaration);
			return null;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			var toType = castExpression.Type.OptionalTypeReference();
			if (toType == null)
				return null;
			// Copy requirements are computed from the target type and the expression being cast.
			var copyRequirement = _valueTypeCopyRequirements.DoesTypeTransitionRequireCopy(toType, castExpression.Expression);
			if (copyRequirement != CopyRequirement.None)
			{
				var type = toType.Resolve();
				// If the target type cannot be resolved, no copy is introduced.
				if (type == null)
					return null;
				// For a box target, only the inner expression is copied and the cast is kept
				// around the copy. Otherwise the whole cast expression is replaced by a copy of
				// it.
				var expression = type.IsBox() ? castExpression.Expression : castExpression;
				ReplaceExpressionWithCopyIfNeeded(expression, copyRequirement);
			}
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var methodReference = invocationExpression.Annotation<MethodReference>();
			// Invocations without a MethodReference annotation are left as they are.
			if (methodReference == null)
				return null;
			PreserveSemanticsForInvocationAndSetter(invocationExpression.Arguments, methodReference);
			return null;
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignment, object data)
		{
			base.VisitAssignmentExpression(assignment, data);

			// A left side carrying a MethodReference is treated as a property setter, and the
			// right side is handled as that setter's single argument.
			if (IsPropertySetter(assignment))
			{
				PreserveSemanticsForInvocationAndSetter(
					new[] { assignment.Right },
					assignment.Left.Annotation<MethodReference>());
				return null;
			}
			// Only struct-typed right sides need rewriting; for anything else the reference
			// assignment is already correct.
			if (!IsStruct(assignment.Right))
				return null;
			var leftType = TypeOf(assignment.Left);
			if (leftType == null)
				return null;
			// Storing into a box keeps a long-term copy. Any other target turns `a = b` into
			// `a.Assign(b)`, which writes b's fields into a's existing instance instead of making
			// a share b.
			if (leftType.Resolve().IsBox())
				ReplaceExpressionWithCopyIfNeeded(assignment.Right, CopyRequirement.LongTerm);
			else
			{
				// Both sides are detached before being reused, because a node can belong to only
				// one parent.
				assignment.ReplaceWith(Assign(
					assignment.Left.Detach(),
					assignment.Right.Detach()));
			}
			return null;
		}

		public override object VisitVariableInitializer(VariableInitializer variable, object data)
		{
			base.VisitVariableInitializer(variable, data);
			var initializer = variable.Initializer;
			// A declaration without an initializer receives the provider's default value for its
			// declared type.
			if (initializer.IsNull)
			{
				IntroduceDefaultValue(variable);
				return null;
			}
			// Copy needs are judged against the declared type, which is read from the declaration
			// syntax.
			var variableType = VariableTypeFor(variable);
			if (variableType == null)
				return null;
			IntroduceCopyForTypeTransitionIfNeeded(variableType, initializer);
			return null;
		}

		public override object VisitReturnStatement(ReturnStatement returnStatement, object data)
		{
			base.VisitReturnStatement(returnStatement, data);
			var returnExpression = returnStatement.Expression;
			if (returnExpression.IsNull)
				return null;
			var returnType = CurrentMethodReturnType();
			// Null outside a method body, for example for a return seen while no method is being
			// visited, so nothing is copied.
			if (returnType == null)
				return null;
			IntroduceCopyForTypeTransitionIfNeeded(returnType, returnExpression);
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// The finally block clears the return type even if the visit throws, so a later member
			// never sees a stale type.
			try
			{
				_currentMethodReturnType = methodDeclaration.ReturnType.OptionalTypeReference();
				return base.VisitMethodDeclaration(methodDeclaration, data);
			}
			finally
			{
				_currentMethodReturnType = null;
			}
		}
		public override object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			// This transform might be followed by another that will process the result type,
			// and does not expect a default value expression
			defaultValueExpression.ReplaceWith(DefaultValueFor(defaultValueExpression.Type.OptionalTypeReference()));
			// Children are not visited, since the whole node is replaced.
			return null;
		}

		static void IntroduceAssignmentMethod(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Members.Add(AssignmentMethodFor(typeDeclaration));
		}

		/// <summary>
		/// Public and static so other code can add the same Equals override to a struct
		/// declaration.
		/// </summary>
		public static void IntroduceEqualsMethodIfNeeded(TypeDeclaration typeDeclaration)
		{
			if (!OverridesEqualsMethod(typeDeclaration))
				typeDeclaration.Members.Add(EqualsMethodFor(typeDeclaration));
		}

		static void IntroduceCopyMethod(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Members.Add(CopyMethodFor(typeDeclaration));
		}

		void IntroduceDefaultValue(VariableInitializer variable)
		{
			var defaultValue = DefaultValueFor(variable);
			// Null means the declared type could not be determined. A null node (IsNull) from the
			// provider means no initializer is added.
			if (defaultValue == null)
				return;
			if (!defaultValue.IsNull)
				variable.Initializer = defaultValue;
		}

		void IntroduceCopyForTypeTransitionIfNeeded(TypeReference toType, Expression fromExpression)
		{
			var copyRequirement = _valueTypeCopyRequirements.DoesTypeTransitionRequireCopy(toType, fromExpression);
			ReplaceExpressionWithCopyIfNeeded(fromExpression, copyRequirement);
		}

		void PreserveSemanticsForInvocationAndSetter(IEnumerable<Expression> invocationArguments, MethodReference methodReference)
		{
			var results = _modificationAnalysis.AnalyzeParametersOf(methodReference.CheckedResolve());
			// Zip pairs arguments with parameter results by position and stops at the shorter
			// sequence, so any extra arguments or parameters are ignored.
			foreach (var p in invocationArguments.Zip(results, (argument, analysisResult) => new { argument, analysisResult }))
				PreserveSemanticsForArgument(p.argument, p.analysisResult);
		}

		void PreserveSemanticsForArgument(Expression expression, ParameterModificationAnalysis.Result result)
		{
			var copyRequirement = _valueTypeCopyRequirements.DoesInvocationArgumentRequireCopy(expression, result);
			ReplaceExpressionWithCopyIfNeeded(expression, copyRequirement);
		}

		void ReplaceExpressionWithCopyIfNeeded(Expression expression, CopyRequirement copyRequirement)
		{
			if (copyRequirement == CopyRequirement.None)
				return;
			// The clone is built while the original is still attached, and the original is then
			// replaced, turning `x` into `x.Copy()` or the pooled variant.
			expression.ReplaceWith(CopyOf(expression.Clone(), CopyMethodNameFor(expression, copyRequirement)));
		}

		string CopyMethodNameFor(Expression expression, CopyRequirement copyRequirement)
		{
			// Only temporary copies of poolable structs use the pool method. Long-term copies, and
			// copies of structs that are not poolable, use Copy.
			if (copyRequirement == CopyRequirement.Temporary && ValueTypePoolBuilder.IsPoolableStruct(TypeOf(expression)))
				return ValueTypePoolBuilder.CopyFromPoolMethodName;
			return CopyMethodName;
		}

		/// <summary>
		/// Takes an AstNode because AstTypeOf also handles return statements as well as variable
		/// initializers.
		/// </summary>
		Expression DefaultValueFor(AstNode variable)
		{
			var astType = AstTypeOf(variable);
			if (astType == null)
				return null;
			var type = astType.OptionalTypeReference();
			if (type == null)
				return null;
			return DefaultValueFor(type);
		}

		TypeReference CurrentMethodReturnType()
		{
			return _currentMethodReturnType;
		}

		bool IsStruct(Expression expression)
		{
			var type = TypeOf(expression);
			return type != null && type.IsStruct();
		}

		static bool IsPropertySetter(AssignmentExpression assignment)
		{
			return assignment.Left.HasAnnotation<MethodReference>();
		}

		/// <summary>
		/// The existing comment explains why the type is read from the syntax. A parent that is
		/// neither a variable declaration statement nor a field declaration makes the cast throw
		/// InvalidCastException.
		/// </summary>
		static TypeReference VariableTypeFor(VariableInitializer variable)
		{
			// Assuming type inference is performed *after* this pass, we cannot rely on the "static" type annotations
			// (which cannot be inferred yet), and we need to rely on the AST

			var variableDeclarationStatement = variable.Parent as VariableDeclarationStatement;
			if (variableDeclarationStatement != null)
				return variableDeclarationStatement.Type.OptionalTypeReference();
			return ((FieldDeclaration)variable.Parent).ReturnType.OptionalTypeReference();
		}

		/// <summary>
		/// Checked in order: a return of an object creation uses the created type, then a variable
		/// declaration parent, then a field declaration parent; otherwise the result is null.
		/// </summary>
		static AstType AstTypeOf(AstNode variable)
		{
			{
				var returnStatement = variable as ReturnStatement;
				if (returnStatement != null)
				{
					var expression = returnStatement.Expression as ObjectCreateExpression;
					if (expression != null)
						return expression.Type;
				}
			}
			{
				var variableDeclaration = variable.Parent as VariableDeclarationStatement;
				if (variableDeclaration != null)
					return variableDeclaration.Type;
			}
			{
				var fieldDeclaration = variable.Parent as FieldDeclaration;
				if (fieldDeclaration != null)
					return fieldDeclaration.ReturnType;
			}
			return null;
		}

		Expression DefaultValueFor(TypeReference type)
		{
			return _defaultValueProvider.DefaultValueFor(type);
		}

		static EntityDeclaration CopyMethodFor(TypeDeclaration typeDeclaration)
		{
			// Produces `public S Copy() { return new S().Assign(this); }`. Because Assign returns
			// its receiver, the fresh instance is what gets returned.
			return new MethodDeclaration
				{
					Name = CopyMethodName,
					Body = CopyMethodBodyFor(typeDeclaration),
					ReturnType = typeDeclaration.Reference(),
					Modifiers = Modifiers.Public,
				}.InCil2AsNamespace();
		}

		static BlockStatement CopyMethodBodyFor(TypeDeclaration typeDeclaration)
		{
			return new BlockStatement
				{
					new ReturnStatement(Assign(
						NewInstanceOf(typeDeclaration), new ThisReferenceExpression()))
				};
		}

		public static Expression NewInstanceOf(TypeDeclaration typeDeclaration)
		{
			var instanceType = InstanceTypeFor(typeDeclaration);
			// A generic struct gets its instantiated type passed as a typeof argument, e.g. `new
			// S<T>(typeof(S<T>))`, while a non-generic struct is created with no arguments.
			return instanceType.IsGenericInstance() ?
				new ObjectCreateExpression(instanceType, new TypeOfExpression(instanceType.Clone())) : new ObjectCreateExpression(instanceType);
		}

		static AstType InstanceTypeFor(TypeDeclaration typeDeclaration)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(InstanceTypeFor(typeDeclaration.Definition()));
		}

		static TypeReference InstanceTypeFor(TypeDefinition typeDef)
		{
			// A generic definition is instantiated with its own generic parameters, so S<T>
			// becomes the instance type S<T>.
			return typeDef.HasGenericParameters ? typeDef.InstantiateGenericType(typeDef.GenericParameters) : typeDef;
		}

		public static Expression Assign(Expression expression, Expression value)
		{
			// `expr.Assign(value)` returns expr itself, and the annotation records that the result
			// is that same instance and not a copy.
			return expression
				.Member(AssignMethodName)
				.InCil2AsNamespace()
				.Invoke(value)
				.WithAnnotation(new IntroducedMethodReturningNonCopiedThis());
		}

		InvocationExpression CopyOf(Expression expression, string copyMethodName)
		{
			var type = TypeOf(expression);
			// The copy carries the original expression's inferred type, so later passes see both
			// with the same type.
			return expression
				.Member(copyMethodName)
				.InCil2AsNamespace()
				.Invoke()
				.WithTypeInformation(type);
		}

		static bool OverridesEqualsMethod(TypeDeclaration typeDeclaration)
		{
			var typeDefinition = typeDeclaration.Definition();
			// Only an Equals that returns bool and takes a single System.Object counts. An
			// overload such as Equals(S) does not stop the override from being generated.
			return typeDefinition.Methods.Any(IsEqualsMethod);
		}

		static bool IsEqualsMethod(MethodDefinition methodDefinition)
		{
			return methodDefinition.Name == EqualsMethodName &&
			       ReturnsBoolean(methodDefinition) &&
			       HasOneSystemObjectParameter(methodDefinition);
		}

		static bool ReturnsBoolean(IMethodSignature methodSignature)
		{
			return Corlib.IsSystemBoolean(methodSignature.ReturnType);
		}

		static bool HasOneSystemObjectParameter(IMethodSignature methodSignature)
		{
			if (methodSignature.Parameters.Count != 1)
				return false;
			return Corlib.IsSystemObject(methodSignature.Parameters.First().ParameterType);
		}

		static MethodDeclaration EqualsMethodFor(TypeDeclaration typeDeclaration)
		{
			return new MethodDeclaration
				{
					Name = EqualsMethodMangledName,
					Body = EqualsMethodBodyFor(typeDeclaration),
					Parameters = { new ParameterDeclaration { Type = ActionScriptAstNodeBuilder.SystemObject(), Name = AssignmentMethodParameterName } },
					ReturnType = ActionScriptAstNodeBuilder.SystemBoolean(),
					Modifiers = Modifiers.Public | Modifiers.Override,
				};
		}

		static BlockStatement EqualsMethodBodyFor(TypeDeclaration typeDeclaration)
		{
			var typeDefinition = typeDeclaration.Definition();
			// Shape of the result: `if ((other is S) == false) return false; S otherStruct =
			// (S)other;`, then one `if (ObjectOperations.Equals(f, otherStruct.f) != true) return
			// false;` per field, and finally `return true;`.
			var body = new BlockStatement
				{
					new IfElseStatement(
						OtherIdentifier().IsType(AstTypeFor(typeDefinition)).Equal(False()), // if (!(other is MyStruct))
						False().Return()),
				};

			var typeReference = typeDeclaration.Reference();
			body.Add(OtherStructName.Declare(typeReference.MandatoryTypeReference(), OtherIdentifier().CastTo(typeReference)));
			foreach (var field in typeDefinition.Fields.Where(IsRequiredForEqualityComparison))
			{
				body.Add(new IfElseStatement(EqualityOperationFor(field.Name).NotEqual(True()), False().Return()));
			}
			body.AddReturnStatement(True());
			return body;
		}

		static bool IsRequiredForEqualityComparison(FieldDefinition fieldDefinition)
		{
			// Static fields, and fields IntroduceReflectionType cannot get field info for, are
			// left out of the comparison.
			return IntroduceReflectionType.CanGetFieldInfoOf(fieldDefinition) && !fieldDefinition.IsStatic;
		}

		static InvocationExpression EqualityOperationFor(string fieldName)
		{
			return ActionScriptAstNodeBuilder.ObjectOperations().Member(EqualsMethodMangledName).Invoke(fieldName.ToIdentifier(), OtherStructIdentifier().Member(fieldName));
		}

		static MethodDeclaration AssignmentMethodFor(TypeDeclaration typeDeclaration)
		{
			return new MethodDeclaration
				{
					Name = AssignMethodName,
					Body = AssignmentMethodBodyFor(typeDeclaration),
					Parameters = { new ParameterDeclaration { Type = typeDeclaration.Reference(), Name = AssignmentMethodParameterName } },
					ReturnType = typeDeclaration.Reference(),
					Modifiers = Modifiers.Public,
				}.InCil2AsNamespace();
		}

		static BlockStatement AssignmentMethodBodyFor(TypeDeclaration typeDeclaration)
		{
			var body = new BlockStatement();
			// One assignment per mutable instance field. Ending with `return this` lets Copy and
			// nested Assign calls chain.
			body.AddRange(typeDeclaration.MutableInstanceFields().Select(f => AssignmentFor(f).ToStatement()));
			body.AddReturnStatement(new ThisReferenceExpression());
			return body;
		}

		static Expression AssignmentFor(FieldDeclaration field)
		{
			var fieldMember = AssignmentMethodParameterName.ToIdentifier().Member(field.FieldName());
			var variableType = field.ReturnType.OptionalTypeReference();
			// Struct-typed fields are copied with a nested Assign so the inner struct is filled in
			// place rather than sharing other's instance. Every other field is assigned directly.
			return variableType != null && variableType.IsStruct() ? Assign(field.Reference(), fieldMember) : field.Assign(fieldMember);
		}

		static Expression True()
		{
			return true.ToExpression();
		}

		static Expression False()
		{
			return false.ToExpression();
		}

		static AstType AstTypeFor(TypeDefinition typeDefinition)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(typeDefinition);
		}

		static IdentifierExpression OtherIdentifier()
		{
			return AssignmentMethodParameterName.ToIdentifier();
		}

		static IdentifierExpression OtherStructIdentifier()
		{
			return OtherStructName.ToIdentifier();
		}

		TypeReference TypeOf(Expression expression)
		{
			// Can return null when the type is unknown, and callers check for that before using
			// it.
			return _typeInference.TypeOf(expression);
		}
	}
}
