using System.Collections.Generic;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Maps CLR types to their ActionScript names. Built-in types become ActionScript's own types
	/// (System.Int32 is int, System.Double is Number); mapped types (<see cref="MappedTypeReference"/>)
	/// go by the name they show; every other type by its valid ActionScript class name.
	/// </summary>
	static class TypeMapper
	{
		/// <summary>
		/// Keyed by CLR full name, so fake references built from a namespace and name map too.
		/// Every primitive number maps, so a numeric cast always has a conversion function.
		/// </summary>
		static readonly Dictionary<string, string> BuiltinTypeNames = new Dictionary<string, string>
		{
			{"System.Object", "Object"},
			{"System.String", "String"},
			{"System.Boolean", "Boolean"},
			{"System.Void", "void"},
			{"System.Char", "int"},
			{"System.SByte", "int"},
			{"System.Int16", "int"},
			{"System.Int32", "int"},
			{"System.Byte", "uint"},
			{"System.UInt16", "uint"},
			{"System.UInt32", "uint"},
			{"System.Int64", "Number"},
			{"System.UInt64", "Number"},
			{"System.Single", "Number"},
			{"System.Double", "Number"},
			{"System.Decimal", "Number"},
		};

		/// <summary>
		/// Null when the type is not built in.
		/// </summary>
		public static string BuiltinActionScriptTypeNameFor(string fullName)
		{
			string name;
			return BuiltinTypeNames.TryGetValue(fullName, out name) ? name : null;
		}

		public static bool IsBuiltin(TypeReference type)
		{
			return BuiltinActionScriptTypeNameFor(type.FullName) != null;
		}

		public static AstType MapBuiltinType(TypeReference type)
		{
			return new PrimitiveType(BuiltinActionScriptTypeNameFor(type.FullName));
		}

		/// <summary>
		/// Null when the type is not built in.
		/// </summary>
		public static AstType MapType(TypeReference type)
		{
			return IsBuiltin(type) ? MapBuiltinType(type) : null;
		}

		public static string ActionScriptTypeNameFor(TypeReference type)
		{
			return BuiltinActionScriptTypeNameFor(type.FullName) ?? ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
		}

		/// <summary>
		/// A declared type named like an ActionScript built-in class gets another name.
		/// </summary>
		public static string MapBuiltinTypeName(string typeName)
		{
			return ActionScriptIdentifiers.TryToMapBuiltinTypeName(typeName);
		}

		public static bool IsMappedType(TypeReference type)
		{
			return type is MappedTypeReference;
		}

		/// <summary>
		/// The full name the mapped type shows, such as System.CLIObject.
		/// </summary>
		public static string MappedTypeNameFor(TypeReference type)
		{
			return type.FullName;
		}
	}
}
