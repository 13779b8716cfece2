using ICSharpCode.Decompiler.Ast.Transforms;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Decompiler.Transforms.Generics;

namespace cil2as.Decompiler
{
	internal class ActionScriptTransformationPipelineProvider :
		ITransformationPipelineProvider
	{
		/// <summary>
		/// Builds every transform instance; whether GetService hands back a fresh or a shared
		/// object is decided there, not here.
		/// </summary>
		private readonly ServiceProvider _serviceProvider;

		public ActionScriptTransformationPipelineProvider(ServiceProvider serviceProvider)
		{
			_serviceProvider = serviceProvider;
		}

		/// <summary>
		/// Names a rewrite only by its type and leaves its construction to the service provider.
		/// </summary>
		protected T Activate<T>()
		{
			return _serviceProvider.GetService<T>();
		}

		/// <summary>
		/// Builds a new array on each call; EcmaScriptAstBuilder calls it once and caches the
		/// result, so these same instances then process every later tree.
		/// </summary>
		public virtual IAstTransform[] ActivateTransformationPipeline()
		{
			// Order matters. Erasing generics, enums, delegates, constructors and arrays comes
			// before mangling field and method names, fixing identifiers and organizing imports,
			// and moving field initializers comes near the end. EraseNestedTypeReferences is
			// listed twice, so it runs after EraseNestedTypes and again after EraseConstructors,
			// and one entry in the disabled list turns off both runs.
			return new IAstTransform[]
                       	{
							Activate<EraseCompoundAssignmentOperators>(),

                       		Activate<EraseIncAndDecOperatorsOnEnums>(), 
                       		Activate<AnnotatePrimitiveTypes>(), 
                       		Activate<AnnotateGenericParameterReferences>(),
							Activate<NormalizeGenericInstanceTypeReferences>(),
				       		Activate<AnnotateIndexerExpressionsWithTypeInformation>(),
				       		Activate<IntroduceShortcutToDefaultConstructor>(),
				       		Activate<EraseLambdaExpressions>(),
                       		Activate<TypeAnonymousMethods>(),
				       		Activate<ReplaceOperatorsByMethods>(),
				       		Activate<ReplaceStringIndexer>(),
				       		Activate<IntroduceMissingInterfaceImplementations>(),
				       		Activate<ConvertPropertyAccessors>(),	// needs to come before erasing events
				       		Activate<EraseEvents>(),
				       		Activate<UniquifyLocalVariables>(),
				       		Activate<RenameReservedNames>(),
				       		Activate<RawActionScriptRewriter>(),
				       		Activate<AnnotateOriginalMethodReferences>(),
				       		Activate<AnnotatePropertyDispatcherWithMethodSemantic>(),
				       		Activate<MakePrivateMembersPublic>(),
				       		Activate<FixOverrideModifiers>(),
				       		Activate<PreserveByRefSemantics>(),
				       		Activate<EraseNullableTypes>(),
				       		Activate<EraseNestedTypes>(),
				       		Activate<EraseNestedTypeReferences>(),
				       		Activate<EraseNullCoalescingOperators>(),
				       		Activate<EraseGenerics>(),
				       		Activate<EraseStaticFieldsOfGenericTypeDefinitions>(),
				       		Activate<ImplementExternMethods>(),
				       		Activate<EraseEnums>(),
				       		Activate<IntroduceDefaultEnumValueCheck>(),
				       		Activate<EraseDecimalMethodInvocations>(),
				       		Activate<ApplyMemberMappings>(),
				       		Activate<IntroduceCastForArrayAssignment>(),	
				       		Activate<EraseAnonymousMethodStorey>(),
							Activate<PreserveValueTypeSemantics>(),
							Activate<ConvertStructs>(),
							Activate<ImplementDeserializationSupport>(),
				       		Activate<ImplementSequentialLayoutMarshalling>(),
							Activate<ReplaceRethrowWithExplicitThrow>(),
							Activate<EraseDelegates>(),
				       		Activate<EraseConstructors>(),
				       		Activate<EraseNestedTypeReferences>(),
				       		Activate<IntroduceValueTypePools>(),
				       		Activate<ReplaceValueTypeConstructorsWithPooledInstances>(),
				       		Activate<EraseArrays>(),
				       		Activate<ConvertStaticClasses>(),
				       		Activate<IntroduceCLIObjectBaseType>(),
				       		Activate<EraseGotos>(),
				       		Activate<EraseTypeOfExpressions>(),
				       		Activate<RecoverOperatorMethods>(),
				       		Activate<ApplyTypeMappings>(),
				       		Activate<PushNegation>(),
				       		Activate<PreserveIntegerMathSemantics>(),
				       		Activate<OptimizeCasts>(),
				       		Activate<EraseTypeAttributeSupport>(),
				       		Activate<EraseASOperatorsCalls>(),
				       		Activate<EraseAbstractMethods>(),
				       		Activate<EraseDuplicatedVariables>(),
				       		Activate<PreserveStaticConstructorSemantics>(),
				       		Activate<EraseCheckedExpressions>(),
				       		Activate<PreserveBitwiseOperatorSemantics>(),
				       		Activate<IntroduceMethodsInvocationsForGenericStaticProperties>(),
				       		Activate<MangleFieldNames>(),
				       		Activate<MangleMethodNames>(),
				       		Activate<FixIdentifiers>(),
				       		Activate<IntroduceReflectionType>(),
				       		Activate<EraseDelegateTypeReferences>(),
				       		Activate<RemoveEnclosingTypeReferences>(), 
				       		Activate<OrganizeImports>(),
				       		Activate<EnsureStackTracesForThrownExceptions>(),
				       		Activate<DeferStaticFieldInitializers>(),
				       		Activate<MoveFieldInitializersToActionScriptConstructor>(),
							Activate<RemoveThisAndSuperReferencesFromAnonymousMethodsAndLambdas>(),
                       	};
		}
	}
}
