/*
 * Renames method declarations and every reference to a method to a name that encodes its type and
 * parameter types, so overloads become distinct. Declarations, member accesses and identifiers all
 * go through Mangle. Mangle skips invocations annotated NotRenamed, references with no original
 * method, and methods that RequiresMangling exempts. MangledNameFor and UniqueNameFor are public,
 * so other passes can compute the same names.
 */
using System;
using System.Linq;
using System.Text;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class MangleMethodNames : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			Mangle(methodDeclaration, mangled => methodDeclaration.Name = mangled);
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			Mangle(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			Mangle(identifierExpression, mangled => identifierExpression.Identifier = mangled);
			return null;
		}

		static void Mangle(AstNode methodRef, Action<string> renameTo)
		{
			if (IsNotRenamedInvocation(methodRef))
				return;

			var method = OriginalMethod.For(methodRef);
			if (null == method)
				return;

			if (!RequiresMangling(method))
				return;

			renameTo(MangledNameFor(method));
		}

		static bool IsNotRenamedInvocation(AstNode methodRef)
		{
			// Only the direct parent is checked, so a NotRenamed invocation keeps the name of its
			// immediate target.
			var invocationExpression = methodRef.Parent as InvocationExpression;
			return null != invocationExpression
			    && invocationExpression.HasAnnotation<ApplyMemberMappings.NotRenamed>();
		}

		/// <summary>
		/// A name set by attribute wins outright. Otherwise, Foo.Bar(int, string[]) becomes
		/// Foo_Bar_Int32_StringArray. An extension method Baz(this Foo f, int n) is attributed to
		/// Foo and becomes Foo_Baz_Int32.
		/// </summary>
		public static string MangledNameFor(MethodDefinition method)
		{
			var newName = NewNameOf(method);
			if (null != newName)
				return newName;

			// An extension method is named after its first parameter's type, and that parameter
			// does not count towards the parameter count.
			var type = IsExtensionMethod(method) ? method.Parameters.First().ParameterType.CheckedResolve() : method.DeclaringType;
			var parameterCount = IsExtensionMethod(method) ? method.Parameters.Count - 1 : method.Parameters.Count;
			
			if (method.Name == "ToString"
				&& IsSystemObjectOrPrimitive(type)
				&& parameterCount == 0)
				return "toString";

			var name = UniqueNameFor(method);
			
			// Non-extension methods of value types get no type prefix.
			if (type.IsValueType && !IsExtensionMethod(method))
				return name;
			
			return MappedNameOf(type) + "_" + name;
		}

		static string NewNameOf(MethodDefinition method)
		{
			return AttributePredicates.NewNameOf(method);
		}

		private static bool IsExtensionMethod(MethodDefinition method)
		{
			return method.HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute") ||
			       method.HasCustomAttribute("Boo.Lang.ExtensionAttribute");
		}

		static bool IsSystemObjectOrPrimitive(TypeDefinition declaringType)
		{
			return Corlib.IsSystemObject(declaringType) || declaringType.IsPrimitive;
		}

		static string MappedNameOf(TypeReference declaringType)
		{
			// All array types and System.Array map to CLIArray.
			if (declaringType.IsArray || Corlib.IsSystemArray(declaringType))
				return "CLIArray";
			return declaringType.Name;
		}

		static bool RequiresMangling(MethodDefinition method)
		{
			// Exempt methods keep their names: NotRenamed ones, simple property accessors of
			// sealed types, System.Math members, the module entry point and members of delegate
			// types.
			if (IsNotRenamed(method)
				|| IsSimplePropertyAccessorOfSealedType(method)
				|| Corlib.IsSystemMath(method.DeclaringType)
				|| IsEntryPoint(method)
			    || method.DeclaringType.IsDelegate())
				return false;
			return true;
		}

		static bool IsSimplePropertyAccessorOfSealedType(MethodDefinition method)
		{
			return method.DeclaringType.IsSealed
				&& method.IsSimplePropertyAccessor();
		}

		static bool IsEntryPoint(MethodDefinition method)
		{
			return method.DeclaringType.Module.EntryPoint == method;
		}

		static bool IsNotRenamed(MethodDefinition method)
		{
			return AttributePredicates.IsNotRenamed(method);
		}

		/// <summary>
		/// The base is Constructor for constructors, otherwise the erased name. Each parameter type
		/// is then appended after an underscore, skipping an extension method's receiver. A
		/// conversion operator adds its return type, and a static accessor to a generic type adds
		/// Get or Set.
		/// </summary>
		public static string UniqueNameFor(MethodDefinition method)
		{
			var name = new StringBuilder().Append(method.IsConstructor ? "Constructor" : NameErasure.ErasedNameFor(method));
			if (method.HasParameters)
			{
				var parameterTypes = method.ParameterTypes();
				if (IsExtensionMethod(method))
					parameterTypes = parameterTypes.Skip(1);
				
				name.Append("_").Append(parameterTypes.Select(MangledParameterTypeName).SeparatedList("_"));
			}
			
			if (method.IsConversionOperator()) // append return type for op so mangled ToCLIString_Foo and ToCLIString_Bar are different functions
				name.Append("_").Append(MangledParameterTypeName(method.ReturnType));
			
			if (method.IsStaticAccessorToGenericType())
				name.Append("_").Append(StaticAccessorSuffixFor(method));
			
			return name.ToString();
		}

		static string StaticAccessorSuffixFor(MethodDefinition method)
		{
			return method.IsGetter
				? "Get"
				: "Set";
		}

		/// <summary>
		/// Suffixes nest through element types, so int[] becomes Int32Array and a by-ref int
		/// becomes Int32Ref.
		/// </summary>
		static string MangledParameterTypeName(TypeReference type)
		{
			if (type.IsArray)
				return MangledElementTypeName(type) + "Array";
			
			if (type.IsByReference)
				return MangledElementTypeName(type) + "Ref";
			
			return MappedNameOf(type);
		}

		static string MangledElementTypeName(TypeReference type)
		{
			return MangledParameterTypeName(Unity.CecilTools.ElementType.For(type));
		}
	}
}
