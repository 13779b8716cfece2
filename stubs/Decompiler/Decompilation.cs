// Part of the stand-in for the old ICSharpCode.Decompiler API (DecompilerContext, Ast, ILAst), which
// ICSharpCode.Decompiler 10.1 no longer has: hands a type or a method on to 10.1's CSharpDecompiler.
using System.Collections.Generic;
using System.Linq;
using TypeDefinitionHandle = System.Reflection.Metadata.TypeDefinitionHandle;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Transforms;
using ICSharpCode.Decompiler.CSharp.TypeSystem;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// 10.1 runs its own syntax-tree steps except the ones TransformationPipeline hands out
	/// instead (ReplaceMethodCallsWithOperators, with its assignment part PrettifyAssignments;
	/// IntroduceExtensionMethods). AddCheckedBlocks runs here, as checked(...) is then written
	/// from the IL; FixNameCollisions is left out, so declarations keep the names the module
	/// gives them. Each module's type system is built once.
	/// </summary>
	internal static class Decompilation
	{
		private static readonly HashSet<string> StepsLeftOut = new HashSet<string>
		{
			"ReplaceMethodCallsWithOperators", "PrettifyAssignments", "IntroduceExtensionMethods", "FixNameCollisions"
		};

		private static readonly ConditionalWeakTable<ModuleDefinition, DecompilerTypeSystem> TypeSystems = new ConditionalWeakTable<ModuleDefinition, DecompilerTypeSystem>();

		/// <summary>
		/// The syntax tree 10.1 makes of the definition (a type in its namespace), with the Cecil
		/// annotations on its nodes.
		/// </summary>
		public static SyntaxTree Decompile(IMemberDefinition definition, DecompilerContext context)
		{
			var module = context.CurrentModule;
			var decompiler = new CSharpDecompiler(TypeSystemOf(module, context.Settings), context.Settings)
			{
				CancellationToken = context.CancellationToken
			};
			LeaveOutSteps(decompiler.AstTransforms);
			decompiler.AstTransforms.Add(new ParameterListKeeper());
			decompiler.AstTransforms.Add(new RunRecorder(context));

			var handle = MetadataTokens.EntityHandle(definition.MetadataToken.ToInt32());
			var tree = definition is TypeDefinition
				? decompiler.DecompileTypes(new[] { (TypeDefinitionHandle) handle })
				: decompiler.Decompile(handle);
			LeaveOutMadeUpMembersOf(tree);
			var annotations = new CecilAnnotations(module);
			annotations.AddTo(tree);
			annotations.WriteConversionsAsCalls(tree);
			InlineRefLocalsOf(tree);
			return tree;
		}

		/// <summary>
		/// For a method whose .override names another method (the MoveNext of an iterator's state
		/// machine), 10.1 makes up an explicit interface implementation that calls it, a member the
		/// module does not have and 10.1 gives no symbol; the old decompiler wrote none.
		/// </summary>
		private static void LeaveOutMadeUpMembersOf(AstNode tree)
		{
			foreach (var member in tree.Descendants.OfType<EntityDeclaration>().Where(d => d.Annotation<ResolveResult>() == null).ToList())
				member.Remove();
		}

		/// <summary>
		/// Where a field of a local is both read and written, 10.1 keeps the local's address in a
		/// ref local (ref Point reference = ref point;); the old decompiler wrote the local itself.
		/// </summary>
		private static void InlineRefLocalsOf(AstNode tree)
		{
			foreach (var variable in tree.Descendants.OfType<VariableInitializer>().Where(v => v.Initializer is DirectionExpression).ToList())
			{
				var local = ((DirectionExpression) variable.Initializer).Expression as IdentifierExpression;
				var declaration = variable.Parent as VariableDeclarationStatement;
				if (local == null || declaration == null || declaration.Variables.Count != 1)
					continue;
				foreach (var use in declaration.Parent.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList())
					use.ReplaceWith(local.Clone());
				declaration.Remove();
			}
		}

		private static DecompilerTypeSystem TypeSystemOf(ModuleDefinition module, DecompilerSettings settings)
		{
			return TypeSystems.GetValue(module, m => new DecompilerTypeSystem(new PEFile(m.FullyQualifiedName), new CecilAssemblyResolver(m), settings));
		}

		private static void LeaveOutSteps(IList<IAstTransform> steps)
		{
			foreach (var step in steps.Where(s => StepsLeftOut.Contains(s.GetType().Name)).ToList())
				steps.Remove(step);
		}

		/// <summary>
		/// 10.1 writes an anonymous method that uses none of its parameters without them
		/// (delegate { }); the old decompiler kept them, and the function they become must take
		/// them.
		/// </summary>
		private class ParameterListKeeper : IAstTransform
		{
			public void Run(AstNode rootNode, TransformContext context)
			{
				foreach (var method in rootNode.Descendants.OfType<AnonymousMethodExpression>().Where(m => !m.HasParameterList))
				{
					var function = method.Annotation<IL.ILFunction>();
					if (function == null)
						continue;
					foreach (var parameter in function.Parameters)
					{
						var declaration = context.TypeSystemAstBuilder.ConvertParameter(parameter);
						var variable = function.Variables.FirstOrDefault(v => v.Kind == IL.VariableKind.Parameter && v.Index == method.Parameters.Count);
						if (variable != null)
							declaration.AddAnnotation(new ILVariableResolveResult(variable, parameter.Type));
						method.Parameters.Add(declaration);
					}
					method.HasParameterList = method.Parameters.Count > 0;
				}
			}
		}

		/// <summary>
		/// The last step of 10.1's run: keeps what the held-back steps need to run later.
		/// </summary>
		private class RunRecorder : IAstTransform
		{
			private readonly DecompilerContext _context;

			public RunRecorder(DecompilerContext context)
			{
				_context = context;
			}

			public void Run(AstNode rootNode, TransformContext context)
			{
				_context.TransformContext = context;
				_context.UsingScope = rootNode.Annotation<UsingScope>();
			}
		}
	}
}
