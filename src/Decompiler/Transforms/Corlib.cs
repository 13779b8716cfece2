/*
 * Classifies Cecil type references as core library types. Object, String, Void, Boolean, Single
 * and Double are recognised by MetadataType. Array, Math, Char, Decimal, Delegate and Type are
 * matched by the namespace System and an exact simple name, so a same-named type in another
 * namespace does not match.
 */
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	static class Corlib
	{
		public static bool IsSystemArray(TypeReference type)
		{
			return IsSystem("Array", type);
		}

		public static bool IsSystemObject(TypeReference type)
		{
			return type.MetadataType == MetadataType.Object;
		}

		public static bool IsSystemString(TypeReference type)
		{
			return type.MetadataType == MetadataType.String;
		}

		public static bool IsSystemMath (TypeReference type)
		{
			return IsSystem ("Math", type);
		}
		
		public static bool IsSystemChar (TypeReference type)
		{
			return IsSystem ("Char", type);
		}

		public static bool IsSystemDecimal (TypeReference type)
		{
			return IsSystem ("Decimal", type);
		}

		public static bool IsSystemDelegate (TypeReference typeReference)
		{
			return IsSystem ("Delegate", typeReference);
		}
		
		public static bool IsSystemType (TypeReference typeReference)
		{
			return IsSystem ("Type", typeReference);
		}
		
		static bool IsSystem(string typeName, TypeReference type)
		{
			// Both namespace and simple name must match, e.g. IsSystem("Math", System.Math) is
			// true but IsSystem("Math", MyLib.Math) is false.
			return type.SafeNamespace() == "System" &&
				   type.Name == typeName;
		}

		public static bool IsVoid(TypeReference typeReference)
		{
			return typeReference.MetadataType == MetadataType.Void;
		}

		public static bool IsSystemBoolean(TypeReference type)
		{
			return type.MetadataType == MetadataType.Boolean;
		}

		public static bool IsFloatingPoint(TypeReference type)
		{
			// Covers float and double only; Decimal does not count as floating point here.
			return IsSystemSingle(type) || IsSystemDouble(type);
		}

		static bool IsSystemDouble(TypeReference type)
		{
			return type.MetadataType == MetadataType.Double;
		}

		static bool IsSystemSingle(TypeReference type)
		{
			return type.MetadataType == MetadataType.Single;
		}
	}
}
