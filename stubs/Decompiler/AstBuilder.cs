// Stands in for ICSharpCode.Decompiler.Ast.AstBuilder of the old ICSharpCode.Decompiler API, which
// ICSharpCode.Decompiler 10.1 no longer has; the decompiling is done by 10.1's CSharpDecompiler.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Builds the C# declaration of a Cecil type, its nodes annotated with Cecil definitions and
	/// references, and prints the types added to it.
	/// </summary>
	public class AstBuilder
	{
		private readonly DecompilerContext _context;
		private readonly List<SyntaxTree> _trees = new List<SyntaxTree>();

		public AstBuilder(DecompilerContext context)
		{
			_context = context;
		}

		/// <summary>
		/// The declaration of the type (of a delegate, for a delegate type), nested types included,
		/// detached from any tree.
		/// </summary>
		public EntityDeclaration CreateType(TypeDefinition type)
		{
			var tree = Decompilation.Decompile(type, _context);
			var declaration = tree.Descendants.OfType<EntityDeclaration>().First(d => d.Annotation<TypeDefinition>() == type);
			return declaration.Detach();
		}

		/// <summary>
		/// Adds the type for printing, in its namespace, with every step of TransformationPipeline
		/// run on it.
		/// </summary>
		public void AddType(TypeDefinition type)
		{
			var tree = Decompilation.Decompile(type, _context);
			foreach (var step in TransformationPipeline.CreatePipeline(_context))
				step.Run(tree);
			_trees.Add(tree);
		}

		public void GenerateCode(ITextOutput output)
		{
			var writer = new StringWriter();
			var visitor = new CSharpOutputVisitor(writer, _context.Settings.CSharpFormattingOptions);
			foreach (var tree in _trees)
			{
				tree.AcceptVisitor(new InsertParenthesesVisitor { InsertParenthesesForReadability = true });
				tree.AcceptVisitor(visitor);
			}
			output.Write(writer.ToString());
		}
	}
}
