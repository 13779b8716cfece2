// Stands in for ICSharpCode.Decompiler.Ast.AstBuilder of the old ICSharpCode.Decompiler API, which
// ICSharpCode.Decompiler 10.1 no longer has; the decompiling is done by 10.1's CSharpDecompiler.
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
		private readonly List<EntityDeclaration> _types = new List<EntityDeclaration>();

		public AstBuilder(DecompilerContext context)
		{
			_context = context;
		}

		/// <summary>
		/// The declaration of the type, nested types included, detached from any tree.
		/// </summary>
		public EntityDeclaration CreateType(TypeDefinition type)
		{
			var tree = Decompilation.Decompile(type, _context);
			var declaration = tree.Descendants.OfType<TypeDeclaration>().First(d => d.Annotation<TypeDefinition>() == type);
			return declaration.Detach();
		}

		public void AddType(TypeDefinition type)
		{
			_types.Add(CreateType(type));
		}

		public void GenerateCode(ITextOutput output)
		{
			var writer = new StringWriter();
			var visitor = new CSharpOutputVisitor(writer, _context.Settings.CSharpFormattingOptions);
			foreach (var type in _types)
				type.AcceptVisitor(visitor);
			output.Write(writer.ToString());
		}
	}
}
