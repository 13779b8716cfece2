// Stands in for Unity.SerializationLogic.UnityEngineTypePredicates, a library from the maker of
// the original program that is not served. Written from its callers in src/: predicates on the
// engine types that serialization treats in their own way.
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace Unity.SerializationLogic
{
	public static class UnityEngineTypePredicates
	{
		private const string EngineNamespace = "UnityEngine";

		/// <summary>
		/// UnityEngine.Object or a type derived from it (components, assets, scripts).
		/// </summary>
		public static bool IsUnityEngineObject(this TypeReference type)
		{
			return type.IsAssignableTo(EngineNamespace + ".Object");
		}

		public static bool IsGUIStyle(this TypeReference type)
		{
			return IsEngineType(type, "GUIStyle");
		}

		public static bool IsRectOffset(this TypeReference type)
		{
			return IsEngineType(type, "RectOffset");
		}

		public static bool IsGradient(this TypeReference type)
		{
			return IsEngineType(type, "Gradient");
		}

		public static bool IsAnimationCurve(this TypeReference type)
		{
			return IsEngineType(type, "AnimationCurve");
		}

		/// <summary>
		/// An instance of System.Collections.Generic.List&lt;T&gt;, such as List&lt;int&gt;.
		/// </summary>
		public static bool IsGenericList(this TypeReference type)
		{
			var instance = type as GenericInstanceType;
			return instance != null && instance.ElementType.FullName == "System.Collections.Generic.List`1";
		}

		/// <summary>
		/// A type declared in the engine's own namespace, such as UnityEngine.Vector3.
		/// </summary>
		internal static bool IsDeclaredInEngine(TypeReference type)
		{
			return type.SafeNamespace() == EngineNamespace;
		}

		static bool IsEngineType(TypeReference type, string name)
		{
			return type.FullName == EngineNamespace + "." + name;
		}
	}
}
