/*
 * Lookups on Cecil type definitions by member name, along with checks for static classes and box
 * types. MandatoryDefaultConstructor wraps the private DefaultConstructor and throws instead of
 * returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class TypeDefinitionExtensions
	{
		public static IEnumerable<FieldDefinition> MutableInstanceFields(this TypeDefinition self)
		{
			// IsLiteral marks const fields, so only non-static, non-const fields remain.
			return self.Fields.Where(f => !f.IsStatic && !f.IsLiteral);
		}

		public static FieldDefinition GetField(this TypeDefinition self, string name)
		{
			// SingleOrDefault gives null when nothing matches. It throws when several members
			// share the name, which affects GetMethod on overloaded methods.
			return self.Fields.Where(a => a.Name == name).SingleOrDefault();
		}

		public static PropertyDefinition GetProperty(this TypeDefinition self, string name)
		{
			return self.Properties.Where(a => a.Name == name).SingleOrDefault();
		}

		public static MethodDefinition GetMethod(this TypeDefinition self, string name)
		{
			return self.Methods.Where(a => a.Name == name).SingleOrDefault();
		}
		
		/// <summary>
		/// Throws NotSupportedException naming the type when no default constructor is found.
		/// </summary>
		public static MethodDefinition MandatoryDefaultConstructor(this TypeDefinition typeDefinition)
		{
			var defaultConstructor = typeDefinition.DefaultConstructor();
			if (defaultConstructor == null)
			{
				throw new NotSupportedException("Default constructor missing from " + typeDefinition);
			}
			return defaultConstructor;
		}

		private static MethodDefinition DefaultConstructor(this TypeDefinition typeDefinition)
		{
			// Throws if more than one method satisfies IsDefaultConstructor.
			return typeDefinition.Methods.SingleOrDefault(m => m.IsDefaultConstructor());
		}

        public static bool IsStaticClass(this TypeDefinition typeDef)
        {
            // C# static classes are emitted with both the abstract and the sealed flags.
            return typeDef.IsAbstract && typeDef.IsSealed;
        }

        public static bool IsBox(this TypeDefinition typeDef)
        {
            // Interfaces and System.Object both count as boxes.
            return typeDef.IsInterface || Corlib.IsSystemObject(typeDef);
        }
	}
}
