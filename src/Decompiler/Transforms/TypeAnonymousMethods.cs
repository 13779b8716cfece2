using System;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Gives each anonymous method the parameter types of the delegate it becomes, and casts it to
	/// the delegate's return type, the cast from which the backend infers the function's type.
	/// </summary>
	class TypeAnonymousMethods : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public TypeAnonymousMethods(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			base.VisitAnonymousMethodExpression(anonymousMethodExpression, data);

			// Anonymous methods whose delegate type can't be inferred are left untouched.
			var delegateType = _typeInference.TypeOf(anonymousMethodExpression);
			if (delegateType == null || !delegateType.IsDelegate())
				return null;

			var invoke = InvokeMethodOf(delegateType);
			foreach (var parameter in anonymousMethodExpression.Parameters.Zip(invoke.Parameters, Tuple.Create))
				parameter.Item1.Type = AstTypeFor(TypeIn(delegateType, parameter.Item2.ParameterType));

			var returnType = AstTypeFor(TypeIn(delegateType, invoke.ReturnType));
			anonymousMethodExpression.ReplaceWith(e => e.CastTo(returnType));
			return null;
		}

		static MethodDefinition InvokeMethodOf(TypeReference delegateType)
		{
			return delegateType.Resolve().Methods.Single(m => m.Name == "Invoke");
		}

		/// <summary>
		/// A type parameter of a generic delegate, e.g. TResult of Func&lt;int, string&gt;, is
		/// replaced by its type argument.
		/// </summary>
		static TypeReference TypeIn(TypeReference delegateType, TypeReference type)
		{
			var genericInstance = delegateType as GenericInstanceType;
			var genericParameter = type as GenericParameter;
			if (genericInstance == null || genericParameter == null)
				return type;

			return genericInstance.GenericArguments[genericParameter.Position];
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
