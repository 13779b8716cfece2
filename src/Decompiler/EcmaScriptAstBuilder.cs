using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.Ast.Transforms;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;

namespace cil2as.Decompiler
{
	internal class EcmaScriptAstBuilder
	{		
		private readonly IServiceProvider _serviceProvider;
		private readonly PackageNameProvider _packageNameProvider;
		private readonly Predicate<IAstTransform> _isEnabledTransform;
		/// <summary>
		/// Filled on first use and then shared by every later AstFor and AstForBodyOf call, so the
		/// same transform objects run over every type and method body.
		/// </summary>
		private IAstTransform[] _cachedTransformationPipeline;
		private readonly ITransformationPipelineProvider _tranformationPipelineProvider;

		public EcmaScriptAstBuilder(
			IServiceProvider serviceProvider, 
			PackageNameProvider packageNameProvider,
			DisabledTransforms disabledTransforms,
			ITransformationPipelineProvider tranformationPipelineProvider)
		{			
			_serviceProvider = serviceProvider;
			_packageNameProvider = packageNameProvider;
			_tranformationPipelineProvider = tranformationPipelineProvider;
			_isEnabledTransform = TransformEnablementPredicateFor(disabledTransforms.Value);
		}

		/// <summary>
		/// Matches on the simple runtime type name, without namespace, using the set's default
		/// case-sensitive comparison. For example "EraseGotos" turns that transform off. A null or
		/// empty list enables everything, and a name listed twice is harmless.
		/// </summary>
		private static Predicate<IAstTransform> TransformEnablementPredicateFor(string[] disabledTransforms)
		{
			if (disabledTransforms == null || disabledTransforms.Length == 0)
				return _ => true;

			var disabledSet = new HashSet<string>(disabledTransforms);
			return t => !disabledSet.Contains(t.GetType().Name);
		}

		public SyntaxTree AstFor(TypeDefinition type)
		{
			var ast = Decompile(type);
			ApplyTransformationPipelineTo(ast);
			return ast;
		}

		public BlockStatement AstForBodyOf(MethodDefinition method)
		{
			var decompilerContext = NewDecompilerContext(method.DeclaringType);
			var block = AstMethodBodyBuilder.CreateMethodBody(method, decompilerContext, null);
			ApplyDecompilationPipelineTo(block, decompilerContext);
			ApplyTransformationPipelineTo(block);
			return block;
		}

		private SyntaxTree Decompile(TypeDefinition type)
		{
			var decompilerContext = NewDecompilerContext(type);
			var ast = Decompile(type, decompilerContext);
			ApplyDecompilationPipelineTo(ast, decompilerContext);
			return ast;
		}

		private SyntaxTree Decompile(TypeDefinition type, DecompilerContext decompilerContext)
		{
			var decompiledType = (TypeDeclaration) new AstBuilder(decompilerContext).CreateType(type);
			// Always false here. If true, a second AstBuilder would print the type as plain text
			// to the console; the returned tree still comes from the first builder.
			if (DumpDecompiledTypes)
			{
				var decompiler = new AstBuilder(decompilerContext);
				decompiler.AddType(type);
				decompiler.GenerateCode(new PlainTextOutput(Console.Out));
			}
			return AsCompilationUnit(PackageFor(type), decompiledType);
		}

		private static bool DumpDecompiledTypes
		{
			get { return false; }
		}

		/// <summary>
		/// Wraps the single type in a namespace named after its package, giving the ActionScript
		/// pipeline a full compilation unit.
		/// </summary>
		private static SyntaxTree AsCompilationUnit(string package, TypeDeclaration decompiledType)
		{
			var ast = new SyntaxTree();
			ast.AddChild(new NamespaceDeclaration
			             	{
			             		Name = package,
			             		Members = {decompiledType}
			             	}, SyntaxTree.MemberRole);
			return ast;
		}

		private string PackageFor(TypeDefinition type)
		{
			return _packageNameProvider.PackageFor(type);
		}

		private void ApplyDecompilationPipelineTo(AstNode node, DecompilerContext decompilerContext)
		{
			ApplyTransforms(node, CreateDecompilationPipeline(decompilerContext));
		}

		private void ApplyTransformationPipelineTo(AstNode node)
		{
			if (_cachedTransformationPipeline == null)
			{
				_cachedTransformationPipeline = ActivateTransformationPipeline();
			}

			ApplyTransforms(node, _cachedTransformationPipeline);
		}
		
		private void ApplyTransforms(AstNode node, IEnumerable<IAstTransform> pipeline)
		{
			foreach (IAstTransform transform in pipeline)
			{
				// Checked for each transform as it is reached, in pipeline order, for both
				// pipelines.
				if (IsEnabled(transform)) transform.Run(node);
			}
		}

		private bool IsEnabled(IAstTransform transform)
		{
			return _isEnabledTransform(transform);
		}

		private static DecompilerContext NewDecompilerContext(TypeDefinition currentType)
		{
			return new DecompilerContext(currentType.Module)
			       	{
			       		CurrentType = currentType,
			       		CancellationToken = default(System.Threading.CancellationToken),
			       		Settings =
			       			{
			       				AnonymousMethods = true,
			       				UsingDeclarations = false,
			       				AutomaticProperties = false,
			       				YieldReturn = false,
			       				ForEachStatement = false,
			       				UsingStatement = false,
			       				ObjectOrCollectionInitializers = false,
			       				SwitchStatementOnString = false,
			       				IntroduceIncrementAndDecrement = false,
			       				AutomaticEvents = false
			       			}
			       	};
		}

		private IAstTransform[] ActivateTransformationPipeline()
		{
			return _tranformationPipelineProvider.ActivateTransformationPipeline();
		}

		/// <summary>
		/// Lazily combined: the library pipeline is created here, but filtering and the swap happen
		/// only when ApplyTransforms enumerates it. The library's IntroduceExtensionMethods and
		/// AddCheckedBlocks are dropped, and ReplaceMethodCallsWithOperators is replaced by
		/// ReplaceSpecificMethodCallsWithOperators built from the same context.
		/// </summary>
		private IEnumerable<IAstTransform> CreateDecompilationPipeline(DecompilerContext decompilerContext)
		{
			return new IAstTransform[]
			       	{
			       		// make sure members marked for filtering are removed before any other transform
			       		// has a chance to process them
			       		Activate<RemoveFilteredOutMembers>(),
			       	}
			       		.Concat(
			       			TransformationPipeline.CreatePipeline(decompilerContext)
			       				.Where(t => !(t is IntroduceExtensionMethods || t is AddCheckedBlocks))
			       				.Select(t => t is ReplaceMethodCallsWithOperators ? new ReplaceSpecificMethodCallsWithOperators(decompilerContext) : t)
			       			);
		}
		
		private T Activate<T>()
		{
			return _serviceProvider.GetService<T>();
		}
	}
}
