/*
 * Decides whether a type can be marshalled. A type qualifies if it is a sequential-layout value
 * type, or a plain class in the UnityEngine assembly and namespace, and all its mutable instance
 * fields have supported types. A type carrying an attribute named MarshallOnlyFirstField also
 * qualifies. Field types are checked recursively: nested value types go back through IsSupported
 * and arrays go through FilterArrayType. Filter and FilterArrayType wrap the same answer in a
 * FilteringResult with a refusal message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using JetBrains.Annotations;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using Unity.SerializationLogic;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal static class MarshallingSupport
	{
		/// <summary>
		/// While this flag is true, string fields and all class-typed fields are accepted;
		/// otherwise class fields must be UnityEngine.Object types.
		/// </summary>
		private static bool _semiSupportEnabled = true;

		public static bool IsSupported([NotNull] TypeDefinition type)
		{
			return IsSupportedValueType(type) || IsSupportedClass(type) || IsAnnotatedWithOnlyMarshallFirstFieldAttribute(type);
		}

		public static bool IsAnnotatedWithOnlyMarshallFirstFieldAttribute(TypeDefinition type)
		{
			// Matches only on the attribute's simple name, so an attribute with that name from any
			// namespace counts.
			return type.CustomAttributes.Any(a => a.AttributeType.Name == "MarshallOnlyFirstField");
		}

		private static bool IsSupportedValueType(TypeDefinition type)
		{
			return type.IsValueType &&
				   type.IsSequentialLayout &&
				   type.MutableInstanceFields().All(HasSupportedType);
		}

		private static bool IsSupportedClass(TypeDefinition type)
		{
			// A class is refused if any of its base types is itself supported, so a subclass of a
			// supported class does not qualify on its own.
			return type.Module.Assembly.Name.Name == "UnityEngine" &&
				   type.SafeNamespace() == "UnityEngine" &&
				   type.HasFields &&
				   !type.IsValueType &&
				   !type.IsEnum &&
				   !type.IsInterface &&
				   !UnityEngineTypePredicates.IsUnityEngineObject(type) &&
				   !AllBaseTypesOf(type).Any(IsSupported) &&
				   type.MutableInstanceFields().All(HasSupportedType);
		}

		/// <summary>
		/// Walks up the base chain and yields each resolved base, including System.Object as the
		/// last one. For example, C : B : Object yields B, then Object; Object itself yields
		/// nothing.
		/// </summary>
		private static IEnumerable<TypeDefinition> AllBaseTypesOf(TypeDefinition type)
		{
			if (type.MetadataType == MetadataType.Object)
				yield break;

			var baseType = type.BaseType.CheckedResolve();
			yield return baseType;
			foreach (var bt in AllBaseTypesOf(baseType))
			{
				yield return bt;
			}
		}

		private static bool HasSupportedType(FieldDefinition f)
		{
			return IsSupportedFieldType(f.FieldType);
		}

		private static bool IsSupportedFieldType(TypeReference fieldType)
		{
			switch (fieldType.MetadataType)
			{
				case MetadataType.Char:
				case MetadataType.Boolean:
				case MetadataType.Single:
				case MetadataType.Double:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Byte:
				case MetadataType.IntPtr:
					return true;
				case MetadataType.String:
					return _semiSupportEnabled;
				case MetadataType.Class:
					return _semiSupportEnabled || UnityEngineTypePredicates.IsUnityEngineObject(fieldType);
				case MetadataType.ValueType:
					var typeDefinition = fieldType.CheckedResolve();
					// Enums are always accepted; any other struct must pass the full IsSupported
					// check, including its own fields.
					return typeDefinition.IsEnum || MarshallingSupport.IsSupported(typeDefinition);
				case MetadataType.Array:
					return FilterArrayType((ArrayType)fieldType).HasBeenAccepted;
				default:
					return false;
			}
		}


		public static FilteringResult Filter(TypeReference type)
		{
			return IsSupported(type.CheckedResolve()) 
				? FilteringResult.Accepted 
				: FilteringResult.Refused("marshalling of type {0} is not supported", type);
		}

		/// <summary>
		/// Accepts arrays of float, string, class, byte or int, and arrays of value types that pass
		/// Filter. Other element types are refused even where the same type is allowed as a plain
		/// field; for example, short[] and double[] are refused.
		/// </summary>
		public static FilteringResult FilterArrayType(ArrayType arrayType)
		{
			var elementType = arrayType.ElementType;
			switch (elementType.MetadataType)
			{
				case MetadataType.Single:
				case MetadataType.String:
				case MetadataType.Class:
				case MetadataType.Byte:
				case MetadataType.Int32:
					return FilteringResult.Accepted;
				case MetadataType.ValueType:
					return Filter(elementType);
				default:
					return FilteringResult.Refused("marshalling of array {0} is not supported", arrayType);
			}
		}
	}
}
