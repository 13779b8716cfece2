/*
 * Rewrites cast expressions in the syntax tree after their children are processed, applying at
 * most one rewrite per cast. A cast of an anonymous method is kept. A cast to Function, a delegate
 * or string becomes a CastAs form. A cast to object is dropped, and a cast between two primitive
 * numeric types becomes a call named after the target type. Type inference supplies the operand's
 * type for the numeric check.
 */
using System;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using Mono.Cecil;
using PrimitiveType = ICSharpCode.Decompiler.CSharp.Syntax.PrimitiveType;
using TypeReference = Mono.Cecil.TypeReference;
using Unity.CecilTools;

namespace cil2as.Decompiler.Transforms
{
	internal class OptimizeCasts : ErrorLoggingDepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public OptimizeCasts(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitCastExpression(ICSharpCode.Decompiler.CSharp.Syntax.CastExpression castExpression, object data)
		{
			// Children go first, so nested casts are already rewritten when this one is inspected.
			base.VisitCastExpression(castExpression, data);

			if (IsAnonymousMethod(castExpression.Expression))
			{
				//do not optimize cast to anonymous method away because the backend needs the cast
				//to infer the type of the anonymous method.
				return null;
			}

			// The CastAs check runs before the object and numeric checks, so a cast that matches
			// it is never dropped or turned into a call.
			if (RequiresCastAs(castExpression.Type))
			{
                castExpression.ReplaceWith(castExpression.Expression.Detach().CastAs(castExpression.Type.Detach()));
				return null;
			}

			if (CanOptimizeCastAway(castExpression))
			{
				castExpression.ReplaceWith(castExpression.Expression.Detach());
				return null;
			}

			// (T)x becomes N(x), where N is the builtin name the type mapper returns for T's full
			// name.
			if (IsNumericCast(castExpression))
			{
				var actionScriptType = ActionScriptTypeFor(castExpression.Type);
				castExpression.ReplaceWith(
					actionScriptType.ToIdentifier().Invoke(castExpression.Expression.Detach()));
				return null;
			}

			return null;
		}

		private static bool RequiresCastAs(AstType type)
		{
			var primitiveType = type as PrimitiveType;
			if (primitiveType != null && primitiveType.Keyword == "Function")
			{
				return true;
			}

			var typeReference = type.MandatoryTypeReference();
			return typeReference.IsDelegate() || typeReference.IsSystemDelegate() || typeReference.IsSystemString();
		}

		private static bool IsAnonymousMethod(Expression expression)
		{
			return expression is AnonymousMethodExpression;
		}

		private static bool CanOptimizeCastAway(ICSharpCode.Decompiler.CSharp.Syntax.CastExpression castExpression)
		{
			return IsCastToObject(castExpression);
		}

		private static string ActionScriptTypeFor(AstType type)
		{
			return ActionScriptTypeFor(type.MandatoryTypeReference().FullName);
		}

		private static bool IsCastToObject(ICSharpCode.Decompiler.CSharp.Syntax.CastExpression castExpression)
		{
			return IsObject(castExpression.Type);
		}

		private static string ActionScriptTypeFor(string fullName)
		{
			return TypeMapper.BuiltinActionScriptTypeNameFor(fullName);
		}

		private bool IsNumericCast(ICSharpCode.Decompiler.CSharp.Syntax.CastExpression castExpression)
		{
			// A cast whose target or operand has no known type is left unchanged.
			var typeRef = castExpression.Type.OptionalTypeReference();
			if (typeRef == null)
			{
			    return false;
			}
			var expressionTypeRef = _typeInference.TypeOf(castExpression.Expression);
            if (expressionTypeRef == null)
            {
                return false;
            }

			return typeRef.IsPrimitiveNumber() && expressionTypeRef.IsPrimitiveNumber();
		}

		private static bool IsObject(AstType type)
		{
			var typeRef = type.OptionalTypeReference();
			return typeRef != null && typeRef.IsSystemObject();
		}
	}
}
