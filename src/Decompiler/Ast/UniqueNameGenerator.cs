/*
 * Hands out names "_0", "_1", "_2" and so on from a counter kept per instance, so names are unique
 * only within one generator object.
 */
namespace cil2as.Decompiler.Ast
{
    internal class UniqueNameGenerator
    {
        private int _unique;

        public UniqueNameGenerator()
        {
        }

        public string UniqueName()
        {
            // Post-increment returns the current value first, so the first call yields "_0" and
            // the next "_1".
            return "_" + _unique++;
        }
    }
}
