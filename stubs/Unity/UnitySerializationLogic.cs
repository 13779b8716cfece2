// Stands in for Unity.SerializationLogic.UnitySerializationLogic, a library from the maker of the
// original program that is not served. Written from its callers in src/ and the engine's
// documented serialization rules: public or [SerializeField] instance fields that are not const,
// static, readonly or [NonSerialized], of serializable types (primitives, enums, string, engine
// objects, the engine's own serializable types, [Serializable] classes and structs, and arrays and
// List<T> of those).
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace Unity.SerializationLogic
{
	public static class UnitySerializationLogic
	{
		/// <summary>
		/// A field the program added itself (no definition) is not serialized.
		/// </summary>
		public static bool WillUnitySerialize(FieldDefinition field)
		{
			return field != null
				&& !field.IsStatic && !field.IsLiteral && !field.IsInitOnly && !field.IsNotSerialized
				&& (field.IsPublic || HasSerializeFieldAttribute(field))
				&& IsSerializableFieldType(field.FieldType);
		}

		/// <summary>
		/// A serialized field whose value, or whose collection's elements, can hold references to
		/// engine objects: engine objects themselves and types serialized through IDeserializable.
		/// </summary>
		public static bool ShouldFieldBePPtrRemapped(FieldDefinition field)
		{
			if (!WillUnitySerialize(field))
				return false;
			var type = IsSupportedCollection(field.FieldType) ? field.FieldType.ElementTypeOfCollection() : field.FieldType;
			return ShouldImplementIDeserializable(type);
		}

		/// <summary>
		/// The collections the engine serializes: one-dimensional arrays and List&lt;T&gt;.
		/// </summary>
		public static bool IsSupportedCollection(TypeReference type)
		{
			var arrayType = type as ArrayType;
			return (arrayType != null && arrayType.IsVector) || type.IsGenericList();
		}

		/// <summary>
		/// The element type of an array or List&lt;T&gt;.
		/// </summary>
		public static TypeReference ElementTypeOfCollection(this TypeReference type)
		{
			var arrayType = type as ArrayType;
			if (arrayType != null)
				return arrayType.ElementType;
			return ((GenericInstanceType)type).GenericArguments.Single();
		}

		/// <summary>
		/// Types whose instances serialize their own fields: engine objects (scripts included), the
		/// engine's value types and [Serializable] classes and structs outside the System
		/// namespaces. AnimationCurve and Gradient have readers and writers of their own instead.
		/// Collections and other generic instances are not such types.
		/// </summary>
		public static bool ShouldImplementIDeserializable(TypeReference type)
		{
			if (type.IsGenericParameter || type is TypeSpecification)
				return false;
			var definition = type.CheckedResolve();
			if (definition.IsUnityEngineObject())
				return true;
			if (definition.IsAnimationCurve() || definition.IsGradient())
				return false;
			if (definition.ShouldHaveHadSerializableAttribute())
				return true;
			return definition.IsSerializable
				&& !definition.IsInterface
				&& !definition.IsEnum
				&& !definition.HasGenericParameters
				&& !IsDeclaredInSystem(definition)
				&& !definition.IsAssignableTo("System.Delegate");
		}

		/// <summary>
		/// The engine's value types (Vector3, Color, Rect...) are serialized although they do not
		/// carry [Serializable].
		/// </summary>
		public static bool ShouldHaveHadSerializableAttribute(this TypeReference type)
		{
			return UnityEngineTypePredicates.IsDeclaredInEngine(type) && type.IsStruct() && !type.CheckedResolve().IsSerializable;
		}

		static bool IsSerializableFieldType(TypeReference type)
		{
			if (!IsSupportedCollection(type))
				return IsSerializableElementType(type);
			var elementType = type.ElementTypeOfCollection();
			return !IsSupportedCollection(elementType) && IsSerializableElementType(elementType);
		}

		static bool IsSerializableElementType(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Char:
				case MetadataType.SByte:
				case MetadataType.Byte:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.Single:
				case MetadataType.Double:
				case MetadataType.String:
					return true;
			}

			if (type.IsGenericParameter || type is TypeSpecification)
				return false;
			if (type.IsEnum() || type.IsUnityEngineObject())
				return true;
			if (type.IsGUIStyle() || type.IsRectOffset() || type.IsAnimationCurve() || type.IsGradient())
				return true;
			// An abstract type cannot be instantiated when the field is read back.
			return ShouldImplementIDeserializable(type) && !type.CheckedResolve().IsAbstract;
		}

		static bool HasSerializeFieldAttribute(FieldDefinition field)
		{
			return field.HasCustomAttributes && field.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.SerializeField");
		}

		static bool IsDeclaredInSystem(TypeReference type)
		{
			var ns = type.SafeNamespace();
			return ns == "System" || ns.StartsWith("System.");
		}
	}
}
