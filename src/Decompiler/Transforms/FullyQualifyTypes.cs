/*
 * Rewrites simple type names into their ActionScript form. Types marked not-renamed and built-in
 * primitives are left alone. Mapped types take the name TypeMapper gives. Any other type becomes
 * its package plus a valid class name, with the package taken from PackageNameProvider. Attributes
 * are skipped, and member types are treated as errors.
 */
using cil2as.Configuration;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms
{
    class FullyQualifyTypes : DepthFirstAstTransform
	{
		private readonly PackageNameProvider _packageNameProvider;
		public FullyQualifyTypes(PackageNameProvider packageNameProvider)
		{			
			_packageNameProvider = packageNameProvider;
		}

		/// <summary>
		/// Returning without visiting children leaves the type names inside attributes untouched.
		/// </summary>
		public override object VisitAttribute(ICSharpCode.Decompiler.CSharp.Syntax.Attribute attribute, object data)
		{
			return null;
		}
		
		public override object VisitMemberType(MemberType memberType, object data)
		{
			// Qualified member types are not expected at this stage. Meeting one raises the error
			// from Errors.Unexpected.
			throw Errors.Unexpected(memberType);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// Type arguments nested in this node are qualified before the node itself.
			base.VisitSimpleType(simpleType, data);
		
			var type = simpleType.OptionalTypeReference();
			if (type == null)
				return null;
		
			// The order of checks matters: a not-renamed type keeps its name even if it is also
			// builtin or mapped.
			if (AttributePredicates.IsNotRenamed(type))
				return null;
			
			if (IsBuiltinPrimitive(type))
				return null;

			if (IsMappedType(type))
			{
				simpleType.Identifier = MappedTypeNameFor(type);
				return null;
			}

			simpleType.Identifier = SimpleTypeName(type);
			return null;
		}

		static bool IsMappedType(Mono.Cecil.TypeReference type)
		{
			return TypeMapper.IsMappedType(type);
		}

		static string MappedTypeNameFor(Mono.Cecil.TypeReference type)
		{
			return TypeMapper.MappedTypeNameFor(type);
		}

		static bool IsBuiltinPrimitive(Mono.Cecil.TypeReference type)
		{
			return TypeMapper.IsBuiltin(type);
		}

		string SimpleTypeName(Mono.Cecil.TypeReference type)
		{
			var package = PackageFor(type);
			var name = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
			// For example, package "foo.bar" and name "Baz" give "foo.bar.Baz". A null or empty
			// package yields just "Baz".
			return string.IsNullOrEmpty(package) ? name : package + "." + name;
		}

		string PackageFor(Mono.Cecil.TypeReference type)
		{
			return _packageNameProvider.PackageFor(type);
		}
	}
}
