/*
 * Annotation that marks syntax nodes as belonging to the cil2as namespace; the extension method
 * attaches the shared static instance through WithAnnotation. The constructor is private, so
 * outside this class no other instance can be made.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Ast
{
    public class Namespace
    {
        private Namespace(string name)
        {
            Name = name;
        }

        public static readonly Namespace cil2as = new Namespace("cil2as");

        public string Name { get; private set; }
    }

    public static class NamespaceExtensions
    {
        public static T InCil2AsNamespace<T>(this T node) where T : AbstractAnnotatable
        {
            // Returns the same node it was given, which lets the call sit inside a fluent
            // expression.
            return node.WithAnnotation(Namespace.cil2as);
        }
    }
}
