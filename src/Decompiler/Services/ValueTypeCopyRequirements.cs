/*
 * Decides whether a struct value moving to a new place must be copied, with one of three answers:
 * None, Temporary or LongTerm. Expression types come from TypeInference.
 * DoesTypeTransitionRequireCopy checks unboxing and boxing first and then looks at the syntax
 * parent: return, assignment, variable initializer or cast. DoesInvocationArgumentRequireCopy
 * handles call arguments using a ParameterModificationAnalysis.Result.
 */
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using System;

namespace cil2as.Decompiler.Services
{
    internal class ValueTypeCopyRequirements
    {
        private readonly TypeInference _typeInference;

        public ValueTypeCopyRequirements(TypeInference typeInference)
        {
            _typeInference = typeInference;
        }

        public CopyRequirement DoesTypeTransitionRequireCopy(TypeReference toType, Expression fromExpression)
        {
            // Unboxing is tested before the struct test because the source here has a box type,
            // not a struct type, so it would otherwise fall out as None.
            if (IsUnboxing(toType, fromExpression))
                return CopyRequirement.Temporary;

            if (!IsStruct(fromExpression))
                return CopyRequirement.None;

            if (IsBoxing(toType, fromExpression))
                return CopyRequirement.LongTerm;

            var fromParent = fromExpression.Parent;
            if (fromParent is ReturnStatement)
                return DoesStructReturnExpressionRequireCopy(toType, fromExpression);

            if (fromParent is AssignmentExpression)
				return DoesStructAssignmentRequireCopy(toType, (AssignmentExpression)fromParent, fromExpression);
			
            if (fromParent is VariableInitializer) 
				return DoesVariableInitializeExpressionRequireCopy(toType, fromExpression);
			
            if (fromParent is CastExpression)
                return CopyRequirement.LongTerm;

			// Any parent kind not listed above throws.
			throw cil2as.Decompiler.Core.Errors.Unexpected (fromParent, "Unexpected fromExpression.parent");
        }

        // int i = v.Method1(); // None
        // int i = new MyStruct(); // None
        // int i = v1
        private CopyRequirement DoesVariableInitializeExpressionRequireCopy(TypeReference toType, Expression fromExpression)
        {
            // An expression annotated with a MethodReference yields a fresh value, so no copy is
            // needed.
            if (IsPropertyGetterOrMethodInvocation(fromExpression))
                return CopyRequirement.None;
            // An object creation goes to DoesTargetExpressionRequireCopy, which gives None unless
            // it carries a field or variable annotation.
            if (fromExpression is ObjectCreateExpression)
				return DoesTargetExpressionRequireCopy(toType, fromExpression);

			// Anything else, such as `var a = b;`, gets a LongTerm copy.
			return CopyRequirement.LongTerm;
        }

        private CopyRequirement DoesStructAssignmentRequireCopy(TypeReference toType, AssignmentExpression assignment, Expression fromExpression)
        {
            var toExpression = assignment.Left;
            // Storing into a local, field, parameter or this always takes a Temporary copy,
            // whatever the source expression is.
            if (toExpression.IsLocalVariable ()
				|| toExpression.IsField ()
				|| toExpression.IsParameter ())
			{
				return CopyRequirement.Temporary;
			}
            if (toExpression is ThisReferenceExpression)
                return CopyRequirement.Temporary;

			return DoesTargetExpressionRequireCopy(toType, fromExpression);
        }

        // return p;
        // return this;
        // return variable
        // return Foo();
        // return new Vector3();
        private CopyRequirement DoesStructReturnExpressionRequireCopy(TypeReference toType, Expression fromExpression)
        {
            // Returning a local gives None, while returning a parameter or this gives Temporary.
            if (fromExpression.IsLocalVariable ())
				return CopyRequirement.None;
			
            if (fromExpression.IsParameter ())
				return CopyRequirement.Temporary;
			
            if (fromExpression is ThisReferenceExpression)
				return CopyRequirement.Temporary;
			
			return DoesTargetExpressionRequireCopy(toType, fromExpression);
		}

        //     v = p;
        //     v = v1
        //     v = this;
        //     v = field
        //     v = m(p)
        //     v2 = m2();
        //     v = new Vector3(...)
        private CopyRequirement DoesTargetExpressionRequireCopy(TypeReference toType, Expression fromExpression)
        {
            // The invocation test runs first, so an expression with a MethodReference annotation
            // gives None even when it also has a variable annotation.
            if (IsPropertyGetterOrMethodInvocation(fromExpression))
                return CopyRequirement.None;

            // A struct that a variable, this or an array element still holds is shared unless it
            // is copied.
            if (IsFieldLocalOrParameter(fromExpression) || fromExpression is ThisReferenceExpression || fromExpression is IndexerExpression)
				return CopyRequirement.Temporary;
            
			if (fromExpression is ObjectCreateExpression)
				return CopyRequirement.None;
			
			return CopyRequirement.None;
		}
		
		//DoesInvocationArgumentRequireCopy: structs must be copied before being sent as invocation parameters.
		//However, if we expect the method not to modify the function (i.e. to consider the struct as call parameter by value, and not by reference), we can skip the copy.
		public CopyRequirement DoesInvocationArgumentRequireCopy(Expression expression, ParameterModificationAnalysis.Result result)
		{
			// The order of the checks matters: non-structs need nothing. The marker attribute then
			// forces LongTerm even for `Foo(new V())`. After that, only variables and fields can
			// need a copy.
			if (!IsStruct(expression))
				return CopyRequirement.None;

            if (result.MightBeRetained)
				return CopyRequirement.LongTerm;

			if (!IsFieldLocalOrParameter(expression))
				return CopyRequirement.None;
			
			var toType = result.Parameter.ParameterType;
			if (IsBoxing(toType, expression))
				return CopyRequirement.LongTerm;
			
			// Trace: a local struct passed to a by-value parameter that the callee assigns to
			// reaches the Temporary return below; if the callee never writes to it, the answer is
			// None.
			if (!result.IsModified)
			    return CopyRequirement.None;

			// A by-ref parameter is meant to write back to the caller's variable, so no copy is
			// taken.
			if (toType.IsByReference)
				return CopyRequirement.None;
			
			return CopyRequirement.Temporary;
		}
		
		private static bool IsFieldLocalOrParameter(Expression expression)
		{
            // A FieldReference or ILVariable annotation marks a field, local or parameter; `this`
            // carries neither.
            return expression.HasAnnotation<FieldReference>() || expression.HasAnnotation<ICSharpCode.Decompiler.ILAst.ILVariable>();
		}

        private bool IsUnboxing(TypeReference toType, Expression fromExpression)
        {
            return TestTypeTransition(toType, fromExpression, IsUnboxing);
        }

        public bool IsBoxing(TypeReference toType, Expression fromExpression)
        {
            return TestTypeTransition(toType, fromExpression, IsBoxing);
        }

        private bool TestTypeTransition(TypeReference toType, Expression fromExpression, Func<TypeDefinition, TypeDefinition, bool> test)
        {
            // An expression whose type cannot be inferred counts as neither boxing nor unboxing.
            var fromType = TypeOf(fromExpression);
            if (fromType == null)
                return false;

            // An unresolvable type, a null resolution, or void on either side all give false; a
            // ResolutionException is swallowed to give the same result.
            try
            {
                var fromTypeDef = fromType.CheckedResolve();
                var toTypeDef = toType.CheckedResolve();
                if (fromTypeDef == null || toTypeDef == null)
                    return false;

                if (Corlib.IsVoid(toTypeDef) || Corlib.IsVoid(fromTypeDef))
                    return false;

                return test(toTypeDef, fromTypeDef);
            }
            catch (ResolutionException)
            {
            }
            return false;
        }

        private bool IsBoxing(TypeDefinition toTypeDef, TypeDefinition fromTypeDef)
        {
            return IsStructOrByRefStruct(fromTypeDef) && toTypeDef.IsBox();
        }

        private bool IsUnboxing(TypeDefinition toTypeDef, TypeDefinition fromTypeDef)
        {
            return (fromTypeDef.IsBox() && IsStructOrByRefStruct(toTypeDef));
        }

        /// <summary>
        /// A by-reference type counts when its element type is a struct.
        /// </summary>
        private bool IsStructOrByRefStruct(TypeDefinition typeDefinition)
        {
            if (typeDefinition.IsStruct())
                return true;

            if (!typeDefinition.IsByReference)
                return false;

            return typeDefinition.GetElementType().IsStruct();
        }

        private bool IsStruct(Expression expression)
        {
            var type = TypeOf(expression);
            return type != null && type.IsStruct();
        }

        private TypeReference TypeOf(Expression expression)
        {
            return _typeInference.TypeOf(expression);
        }

        private bool IsPropertyGetterOrMethodInvocation(Expression expression)
        {

            // Any MethodReference annotation counts, which covers both method calls and property
            // getters.
            return expression.Annotation<MethodReference>() != null;
        }
	}
}
