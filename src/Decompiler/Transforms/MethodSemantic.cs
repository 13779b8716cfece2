/*
 * Two shared instances, told apart only by reference, tag setters and getters.
 */
namespace cil2as.Decompiler.Transforms
{
	class MethodSemantic
	{
		public static MethodSemantic Setter = new MethodSemantic();
		public static MethodSemantic Getter = new MethodSemantic();
	}
}
