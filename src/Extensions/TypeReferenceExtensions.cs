/*
 * Classification and construction helpers for Cecil type references. They test interface
 * implementation, delegate and numeric kinds, and generic-parameter use, and they build array and
 * generic instance types. Several resolve the reference to its definition through CheckedResolve,
 * and some defer to the Corlib checks.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Extensions
{
	static class TypeReferenceExtensions
	{
		public static TypeReference MakeArrayType(this TypeReference type)
		{
			return new ArrayType(type);
		}

        public static bool Implements(this TypeReference typeRef, TypeReference @interface)
        {
            return typeRef.CheckedResolve().Implements(@interface);
        }

        public static bool Implements(this TypeDefinition typeDef, TypeReference @interface)
        {
            return typeDef.Implements(@interface.FullName);
        }

        /// <summary>
        /// Walks from the type up its base-class chain. At each level it compares the full names of
        /// the type's listed interfaces, and returns false once a type has no base type.
        /// </summary>
        private static bool Implements(this TypeDefinition typeDef, string interfaceFullName) 
        {
            while (true)
            {
                if (typeDef.Interfaces.Any(a => a.FullName == interfaceFullName))
                {
                    return true;
                }

                var baseTypeRef = typeDef.BaseType;
                if (baseTypeRef == null)
                {
                    break;
                }

                typeDef = baseTypeRef.CheckedResolve();
            }

            return false;
        }

		/// <summary>
		/// The arguments are copied to an array once, so the enumerable is only walked once and can
		/// be counted. List`1 with one argument of type int gives List&lt;int&gt;. A count mismatch
		/// throws ArgumentException; a null argument throws ArgumentNullException.
		/// </summary>
		public static GenericInstanceType InstantiateGenericType(this TypeReference genericType, System.Collections.Generic.IEnumerable<TypeReference> genericArguments)
		{
            var args = genericArguments.ToArray();
            if (genericType.GenericParameters.Count != args.Length)
            {
				throw new ArgumentException(string.Format("{0} requires {1} arguments only ({2}) provided.", genericType, genericType.GenericParameters.Count, args.CommaSeparatedListOf(t => t.FullName)));
			}

			var instance = new GenericInstanceType(genericType);
			foreach (var arg in args)
			{
                if (arg == null)
                {
					throw new ArgumentNullException(string.Format("Null generic argument in instantiation of '{0}'", genericType));
				}
				instance.GenericArguments.Add(arg);
			}
			return instance;
		}

		public static bool IsNullable(this TypeReference type)
		{
			var instanceType = type as GenericInstanceType;
			// Matches only constructed generics whose open element type is System.Nullable`1, such
			// as int?.
			return instanceType != null && instanceType.ElementType.FullName == "System.Nullable`1";
		}

		public static bool IsSystemObject(this TypeReference type)
		{
			return Decompiler.Transforms.Corlib.IsSystemObject(type);
		}

		public static bool IsSystemString(this TypeReference type)
		{
			return Decompiler.Transforms.Corlib.IsSystemString(type);
		}

		public static bool IsSystemDelegate(this TypeReference type)
		{
			return Decompiler.Transforms.Corlib.IsSystemDelegate(type);
		}

		public static bool IsSystemDecimal(this TypeReference type)
		{
			return Decompiler.Transforms.Corlib.IsSystemDecimal(type);
		}

		/// <summary>
		/// References with no module fail this test before the assignability check runs.
		/// </summary>
		public static bool IsDelegate(this TypeReference type)
		{
			return !type.IsFake() && type.IsAssignableTo("System.Delegate");
		}

		/// <summary>
		/// Requires the exact non-generic Boo.Lang.ICallable type; derived or generic forms do not
		/// match.
		/// </summary>
		public static bool IsCallable(this TypeReference type)
		{
            return !type.IsFake() && type.FullName == "Boo.Lang.ICallable" && !type.IsGenericInstance;
		}

		public static bool IsArrayOfTypeWhich(this TypeReference type, Predicate<TypeReference> elementTypePredicate)
		{
			var arrayType = type as ArrayType;
			return arrayType != null && elementTypePredicate(arrayType.ElementType);
		}

		/// <summary>
		/// A member reference that is not attached to any module counts as fake.
		/// </summary>
		public static bool IsFake(this MemberReference type)
		{
			return type.Module == null;
		}

		public static bool IsSealed(this TypeReference declaringType)
		{
			// Value types are treated as sealed without resolving the reference.
			return declaringType.IsValueType || declaringType.CheckedResolve().IsSealed;
		}

		public static string SimpleName(this TypeReference type)
		{
			var name = type.Name;
			// Strips the generic arity suffix from the last backtick, so "Dictionary`2" becomes
			// "Dictionary".
			var pos = name.LastIndexOf("`");
			return (pos < 0) ? name : name.Substring(0, pos);
		}

		public static bool IsInterface(this TypeReference type)
		{
			return type.CheckedResolve().IsInterface;
		}

		public static MethodDefinition MandatoryDefaultConstructor(this TypeReference baseType)
		{
			return baseType.CheckedResolve().MandatoryDefaultConstructor();
		}

		/// <summary>
		/// Accepts any type specification, so a byte element type matches whether the outer type is
		/// an array or some other specification.
		/// </summary>
		public static bool IsByteArray(this TypeSpecification arrayType)
        {
			return arrayType.ElementType.MetadataType == MetadataType.Byte;
		}

        public static bool IsIntegerType(this TypeReference type)
        {
            // Char counts as an integer type. Boolean, IntPtr, UIntPtr and Decimal do not.
            switch (type.MetadataType)
            {
                case MetadataType.Char:
                case MetadataType.UInt32:
                case MetadataType.UInt64:
                case MetadataType.Byte:
                case MetadataType.UInt16:
                case MetadataType.SByte:
                case MetadataType.Int16:
                case MetadataType.Int32:
                case MetadataType.Int64:
                    return true;
                default:
                    return false;
            }
        }



	    public static bool IsFloatingPointType(this TypeReference type)
	    {
	        switch (type.MetadataType)
	        {
                case MetadataType.Single:
                case MetadataType.Double:
                    return true;
                default:
	                return false;
	        }
	    }

        /// <summary>
        /// Decimal is excluded because neither helper lists it.
        /// </summary>
        public static bool IsPrimitiveNumber(this TypeReference type)
        {
            return type.IsIntegerType() || type.IsFloatingPointType();
        }

	    public static bool ReferencesGenericParameter(this TypeReference type)
	    {
	        // Var is a type's generic parameter and MVar is a method's. The check recurses through
	        // array element types and generic arguments, so List<T[]> reaches T and returns true.
	        // Pointer and by-ref types fall into the default case and return false.
	        switch (type.MetadataType)
	        {
                case MetadataType.Var:
                case MetadataType.MVar:
                    return true;

                case MetadataType.Array:
	                var arrayType = ((ArrayType) type);
	                return arrayType.ElementType.ReferencesGenericParameter();

                case MetadataType.GenericInstance:
                    var genericInstanceType = (GenericInstanceType) type;
	                return genericInstanceType.GenericArguments.Any(ReferencesGenericParameter);

                default:
                    return false;
	        }
	    }
	}
}
