using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Extensions
{
	internal static class EntityDeclarationExtensions
	{
		/// <summary>
		/// Returns null when the parent is not a TypeDeclaration, for example for a type declared
		/// directly in a namespace.
		/// </summary>
		public static TypeDeclaration DeclaringType(this EntityDeclaration node)
		{
			return node.Parent as TypeDeclaration;
		}

		public static bool IsOverride(this EntityDeclaration node)
		{
			return IsModifierSet(node, Modifiers.Override);
		}

		public static void RemoveModifier(this EntityDeclaration node, Modifiers modifier)
		{
			node.Modifiers &= ~modifier;
		}

		public static void AddModifier(this EntityDeclaration node, Modifiers modifier)
		{
			node.Modifiers |= modifier;
		}

		public static bool IsConst (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Const);
		}

		public static bool IsPublic (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Public);
		}

		public static bool IsPrivate (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Private);
		}

		public static bool IsStatic(this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Static);
		}

		public static bool IsSealed (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Sealed);
		}

		public static bool IsExtern (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Extern);
		}

		/// <summary>
		/// With a combined mask such as Public | Static, the result is true only when both bits are
		/// set, not when just one of them is.
		/// </summary>
		private static bool IsModifierSet(EntityDeclaration node, Modifiers modifier)
		{
			return (node.Modifiers & modifier) == modifier;
		}

		public static bool IsPublicInstanceMember (this EntityDeclaration field)
		{
			return field.IsPublic () && !field.IsStatic ();
		}

		public static bool IsAbstract (this EntityDeclaration node)
		{
			return IsModifierSet (node, Modifiers.Abstract);
		}

		public static Decompiler.Ast.Namespace Namespace (this AbstractAnnotatable annotatable)
		{
			return annotatable.Annotation<Decompiler.Ast.Namespace> ();
		}

		/// <summary>
		/// The generator is created lazily and stored on the node itself, so repeated calls on the
		/// same declaration share one generator.
		/// </summary>
		public static string UniqueName (this EntityDeclaration node)
		{
			var generator = node.Annotation<Decompiler.Ast.UniqueNameGenerator> ();
			if (generator == null)
				node.AddAnnotation (generator = new Decompiler.Ast.UniqueNameGenerator ());
			return generator.UniqueName ();
		}
	}
}
