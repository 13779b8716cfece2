using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Builds the expression that stands for a type at run time, a System.Type value: a class gives
	/// System.Type.ForClass(X), a generic instance the type of its definition made generic over the
	/// expressions of its arguments, and a generic parameter a value or a reference as
	/// GenericParameterReferences says.
	/// </summary>
	class TypeExpressionBuilder
	{
		public enum GenericParameterErasure
		{
			/// <summary>
			/// The type the parameter stands for in the running instance. A method's type
			/// parameter is the System.Type parameter named after it (see EraseGenerics); a type's
			/// is looked up in the generic instance type named by GenericInstanceTypeFieldName.
			/// </summary>
			Value,

			/// <summary>
			/// The parameter itself: a type's type parameter is its static GenericTypeParameter
			/// field (see GenericTypeProcessor), a method's the parameter named after it.
			/// </summary>
			Reference
		}

		public TypeExpressionBuilder()
		{
			GenericParameterReferences = GenericParameterErasure.Value;
			GenericInstanceTypeFieldName = "$$genericInstanceType";
		}

		public GenericParameterErasure GenericParameterReferences { get; set; }

		/// <summary>
		/// Names what holds the generic instance type where a value is looked up: the field or the
		/// static method parameter that GenericTypeProcessor and EraseGenerics introduce, or
		/// another name in scope.
		/// </summary>
		public string GenericInstanceTypeFieldName { get; set; }

		/// <summary>
		/// The type node becomes part of the result, so it must be detached or a copy.
		/// </summary>
		public Expression TypeExpressionFor(AstType type)
		{
			var genericParameter = type.Annotation<GenericParameter>();
			if (genericParameter != null)
				return GenericParameterExpressionFor(genericParameter);

			var genericInstance = type.OptionalTypeReference() as GenericInstanceType;
			if (genericInstance != null)
				return GenericInstanceTypeExpressionFor(type, genericInstance);

			return ClassTypeExpressionFor(type);
		}

		public Expression GenericParameterValueExpressionFor(GenericParameter genericParameter)
		{
			if (genericParameter.Owner.GenericParameterType == GenericParameterType.Method)
				return ReferenceTo(genericParameter);

			return GenericInstanceTypeFieldName.ToIdentifier().Invoke("GetGenericArgument", ReferenceTo(genericParameter));
		}

		Expression GenericParameterExpressionFor(GenericParameter genericParameter)
		{
			return GenericParameterReferences == GenericParameterErasure.Reference
				? ReferenceTo(genericParameter)
				: GenericParameterValueExpressionFor(genericParameter);
		}

		static Expression ReferenceTo(GenericParameter genericParameter)
		{
			return genericParameter.Name.ToIdentifier();
		}

		/// <summary>
		/// The arguments are taken from the type reference, because a type node that
		/// ApplyTypeMappings rebuilt has lost its type arguments. For example, List&lt;int&gt;
		/// gives System.Type.ForClass(List$1).MakeGenericType(System.Type.ForClass(int)).
		/// </summary>
		Expression GenericInstanceTypeExpressionFor(AstType type, GenericInstanceType genericInstance)
		{
			return ClassTypeExpressionFor(GenericTypeDefinitionOf(type, genericInstance))
				.Invoke("MakeGenericType", genericInstance.GenericArguments.Select(a => TypeExpressionFor(ActionScriptAstNodeBuilder.AstTypeFor(a))).ToArray());
		}

		static AstType GenericTypeDefinitionOf(AstType type, GenericInstanceType genericInstance)
		{
			type.GetChildrenByRole(Roles.TypeArgument).Clear();
			type.RemoveAnnotations<TypeReference>();
			return type.WithAnnotation(genericInstance.ElementType);
		}

		static Expression ClassTypeExpressionFor(AstType type)
		{
			return ActionScriptAstNodeBuilder.SystemType().Invoke("ForClass", new TypeOfExpression(type));
		}
	}
}
