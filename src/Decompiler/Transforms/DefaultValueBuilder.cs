/*
 * Builds the AST expression that stands for a CLR type's default value in the ActionScript output,
 * choosing by the Cecil metadata type. Enums call the type's DefaultValue method, and structs
 * become an object construction. It also builds anonymous functions that return a fresh instance
 * of an AST type. When that type resolves to a definition with a public parameterless instance
 * constructor, the function also invokes the constructor's mangled name on the new object.
 */
using System;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	static class DefaultValueBuilder
	{
		public static Expression DefaultValueFor(TypeReference type)
		{
			// Every default expression built here is passed through WithTypeInformation with the
			// CLR type it stands for.
			return DefaultValueExpressionFor(type)
				.WithTypeInformation(type);
		}

		private static Expression DefaultValueExpressionFor(TypeReference type)
		{
            // Any metadata type without a case here falls through to the NotSupportedException
            // below, reported as "default(T)".
            switch (type.MetadataType)
            {
                case MetadataType.Boolean:
                    return false.ToExpression();
                    
                case MetadataType.Char:
                case MetadataType.SByte:
                case MetadataType.Int16:
                case MetadataType.Int32:
                case MetadataType.Int64:
                case MetadataType.UInt16:
                case MetadataType.UInt32:
                case MetadataType.UInt64:
                case MetadataType.Byte:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.IntPtr:
                    // Single and Double get the same integer 0 literal as the integral types.
                    return 0.ToExpression();
                    
                case MetadataType.String:
                case MetadataType.Array:
                case MetadataType.Class:
                // Var and MVar, the type and method generic parameters, are given null.
                case MetadataType.Var:
                case MetadataType.Object:
                case MetadataType.MVar:
                    return new NullReferenceExpression();
                    
                case MetadataType.ValueType:
                    return type.IsEnum()
                        ? DefaultValueForEnum(type)
                        : DefaultValueForStruct(type);

                // A closed generic type is built as a struct only when it is a value type;
                // otherwise it is null.
                case MetadataType.GenericInstance:
                    return type.IsValueType
                        ? DefaultValueForStruct(type)
                        : new NullReferenceExpression();
			}

			throw new NotSupportedException("default(" + type + ")");
		}

		public static Expression DefaultValueFunctionReferenceFor(AstType type)
		{
            if (HasPublicInstanceConstructor(type))
                return DefaultValueFunctionWithConstructorReferenceFor(type);

			// With no public parameterless constructor the function just returns `new T()`. The
			// type is cloned for the cast because it is already used inside EmptyValueOf's
			// construction.
			return new AnonymousMethodExpression(new BlockStatement
			{
				{ new ReturnStatement(EmptyValueOf(type)) }
			}).CastTo(type.Clone());
		}

        public static bool HasPublicInstanceConstructor(AstType type)
        {
            var typeDefinition = type.MandatoryTypeReference().Resolve();
            return typeDefinition.Methods.Any(IsPublicInstanceConstructor);
        }

        /// <summary>
        /// The IsStatic test keeps the static constructor out even though it is also a constructor
        /// with no parameters.
        /// </summary>
        static bool IsPublicInstanceConstructor(MethodDefinition methodDefinition)
        {
            return methodDefinition.IsConstructor &&
                   methodDefinition.IsPublic &&
                   !methodDefinition.IsStatic &&
                methodDefinition.Parameters.Count == 0;
        }

		public static Expression DefaultValueFunctionWithConstructorReferenceFor(AstType type)
		{
		    // EmptyConstructorFor yields null when no constructor matches, so
		    // DefaultValueFunctionReferenceFor calls this only after HasPublicInstanceConstructor
		    // succeeds. The result is `new T().<mangled ctor>()`.
		    var ctor = EmptyConstructorFor(type.MandatoryTypeReference());
            string constructorMangledName = MangleMethodNames.MangledNameFor(ctor);

			return new AnonymousMethodExpression(new BlockStatement
			{
				{ new ReturnStatement(EmptyValueOf(type).Invoke(constructorMangledName)) }
			}).CastTo(type.Clone());
		}

	    public static MethodDefinition EmptyConstructorFor(TypeReference typeReference)
	    {
	        var typeDefinition = typeReference.Resolve();
            return typeDefinition.Methods.Where(IsPublicInstanceConstructor).FirstOrDefault();
	    }

		private static Expression DefaultValueForStruct(TypeReference type)
		{
			return EmptyValueOf(AstTypeFor(type));
		}

        public static Expression EmptyValueOf(AstType astType)
		{
            var objectCreateExpression = new ObjectCreateExpression(astType);
            // A generic instance gets `typeof(T)` as its single constructor argument, giving `new
            // T(typeof(T))`; other types are built with no arguments.
            if (astType.MandatoryTypeReference().IsGenericInstance)
                objectCreateExpression.Arguments.Add(new TypeOfExpression(astType.Clone()));
			return objectCreateExpression;
		}
	
		private static InvocationExpression DefaultValueForEnum(TypeReference type)
		{
			// Yields `T.DefaultValue()`, the method that DefaultValueMethodBuilder declares under
			// that name.
			return AstTypeFor(type).Invoke(DefaultValueMethodBuilder.DefaultValueMethodName);
		}

		static AstType AstTypeFor(TypeReference valueType)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(valueType);
		}
    }
}
