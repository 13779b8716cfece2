/*
 * Declares an empty public class with no fields or methods.
 */
namespace cil2as.Decompiler.Transforms {
	public class ImplementDeserializationSupportAnnotation {
	}
}
