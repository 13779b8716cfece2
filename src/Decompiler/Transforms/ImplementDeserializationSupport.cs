/*
 * For each type declaration that the serialization rules say should implement IDeserializable,
 * this depth-first AST transform adds generated Deserialize, Serialize and RemapPPtrs methods.
 * Nested children are visited first. The type's serializable fields are then walked, and each
 * field's type picks a reader or writer call, with an Align call after bool, byte and collections
 * of them. The current type, and whether its base type also qualifies, are stored in fields by
 * VisitTypeDeclaration and read by every builder, so the builders only work after those are set.
 * When the base qualifies, the interface is not added again, and each generated method overrides
 * and first calls the base version.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using Unity.SerializationLogic;

namespace cil2as.Decompiler.Transforms
{
	class ImplementDeserializationSupport : DepthFirstAstTransform
	{
		/// <summary>
		/// These parameter names appear both in the generated method signatures and in the
		/// identifier expressions inside the bodies, so each pair must match or the generated code
		/// will not bind.
		/// </summary>
		private const string ReaderParameter = "reader";
		private const string WriterParameterName = "writer";
		private const string RemapperParameterName = "remapper";
		/// <summary>
		/// This value is both the interface name added to base types and the reader/writer method
		/// suffix that IsDeserializableWriter tests for.
		/// </summary>
		private const string IDeserializableMethodSuffix = "IDeserializable";
		private const string RemapMethodName = "RemapPPtrs";

		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		/// <summary>
		/// Set per qualifying type in VisitTypeDeclaration and read by SerializableFields and
		/// RemappableFields.
		/// </summary>
		private TypeDeclaration _currentType;
		/// <summary>
		/// When true, NewSerializationMethodDeclaration makes each generated method an override
		/// that chains to the base.
		/// </summary>
		private bool _baseClassShouldImplementIDeserializable;

		public ImplementDeserializationSupport(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Children are visited before _currentType is set, so a nested type's processing
			// cannot overwrite it while this type's methods are being built.
			base.VisitTypeDeclaration(typeDeclaration, data);

			// A type that does not qualify is left unchanged, but its children have already been
			// transformed.
			if (!UnitySerializationLogic.ShouldImplementIDeserializable(typeDeclaration.Definition()))
				return null;

			_currentType = typeDeclaration;
			_baseClassShouldImplementIDeserializable = UnitySerializationLogic.ShouldImplementIDeserializable(typeDeclaration.Definition().BaseType);
			// The interface is only added at the top of a qualifying hierarchy; subclasses inherit
			// it.
			if (!_baseClassShouldImplementIDeserializable)
				_currentType.BaseTypes.Add(AstTypeFor("UnityEngine.Serialization", IDeserializableMethodSuffix, true));
			_currentType.Members.Add(DeserializeImplementation());
			_currentType.Members.Add(SerializeImplementation());
			_currentType.Members.Add(RemapPPtrsImplementation());
			return null;
		}

		/// <summary>
		/// Field order and Align placement must mirror SerializeImplementation exactly, because the
		/// stream is read back in the sequence it was written.
		/// </summary>
		private MethodDeclaration DeserializeImplementation()
		{
			var methodBody = new BlockStatement();
			foreach (var field in SerializableFields())
			{
				AddReadImplementationFor(field, methodBody);
				// Alignment is decided from the field's CLR type, not its AST type; for example, a
				// bool field gets reader.Align() right after its read.
				if (DoesSerializingTypeRequireAlign(TypeOf(field)))
					AddAlignInvocation(methodBody, ReaderParameter.ToIdentifier());
			}

			return NewSerializationMethodDeclaration("Deserialize", "SerializedStateReader", ReaderParameter, methodBody);
		}

		private static void AddAlignInvocation(BlockStatement methodBody, IdentifierExpression serializerExpression)
		{
			methodBody.Add(serializerExpression.Invoke("Align"));
		}

		/// <summary>
		/// Returns true for bool and byte, and for a supported collection whose element type is one
		/// of them, checked recursively. For example, List&lt;byte&gt; and bool[] return true,
		/// while int, string and List&lt;int&gt; return false.
		/// </summary>
		private static bool DoesSerializingTypeRequireAlign(TypeReference typeRef)
		{
			if (typeRef.MetadataType == MetadataType.Boolean)
				return true;

			if (typeRef.MetadataType == MetadataType.Byte)
				return true;

			return UnitySerializationLogic.IsSupportedCollection(typeRef)
				&& DoesSerializingTypeRequireAlign(typeRef.ElementTypeOfCollection());
		}

		/// <summary>
		/// The first matching case wins, so order matters. Arrays and generic lists come before
		/// primitives, GUIStyle and RectOffset before the ShouldHaveHadSerializableAttribute
		/// branch, UnityEngine objects before AnimationCurve and Gradient, and plain serializable
		/// types last. Any other field type throws NotSupported.
		/// </summary>
		private static void AddReadImplementationFor(FieldDeclaration field, BlockStatement methodBody)
		{
			var fieldRef = field.Reference();
			var readerRef = ReaderParameter.ToIdentifier();

			var composedType = field.ReturnType as ComposedType;
			if (composedType != null)
			{
				methodBody.AddAssignment(fieldRef, ReadArrayInvocation(composedType, readerRef));
				return;
			}

			if (IsGenericList(field.ReturnType))
			{
				methodBody.AddAssignment(fieldRef, ReadListInvocation(field.ReturnType, readerRef));
				return;
			}

			if (field.ReturnType is PrimitiveType)
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke(ReaderMethodNameFor(field.ReturnType)));
				return;
			}

			if (TypeOf(field).IsGUIStyle())
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadGUIStyle"));
				return;
			}

			if (TypeOf(field).IsRectOffset())
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadRectOffset"));
				return;
			}

			// The field is first given an empty value and then passed to ReadIDeserializable. The
			// call's result is not assigned, so the reader works on that existing instance.
			if (TypeOf(field).ShouldHaveHadSerializableAttribute())
			{
				methodBody.AddAssignment(fieldRef, EmptyValueOf(field.ReturnType));
				methodBody.Add(readerRef.Invoke("ReadIDeserializable", fieldRef.Clone()));
				return;
			}

			if (field.ReturnType.IsEnum())
			{
				// Enums are read as an int and converted back through
				// EnumMemberReferenceBuilder.ValueOf, matching the WriteInt used when serializing.
				methodBody.AddAssignment(fieldRef, EnumMemberReferenceBuilder.ValueOf(field.ReturnType.Clone(), readerRef.Invoke("ReadInt")));
				return;
			}

			if (IsUnityEngineObject(TypeOf(field)))
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadUnityEngineObject").CastTo(field.ReturnType.Clone()));
				return;
			}

			if (TypeOf(field).IsAnimationCurve())
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadAnimationCurve"));
				return;
			}

			if (TypeOf(field).IsGradient())
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadGradient"));
				return;
			}

			// The reader receives an empty instance, constructed when the type has a public
			// instance constructor. The result is cast back to the field type.
			if (TypeOf(field).CheckedResolve().IsSerializable)
			{
				methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadIDeserializable", EmptyValueOfWithConstructorIfNeeded(field.ReturnType)).CastTo(field.ReturnType.Clone()));
				return;
			}

			throw Errors.NotSupported(field, "Cannot serialize fieldtype of " + field.ReturnType);
		}

		/// <summary>
		/// Returns the type's empty value. When the type has a public instance constructor, the
		/// call to that constructor's mangled name is chained onto it.
		/// </summary>
		private static Expression EmptyValueOfWithConstructorIfNeeded(AstType fieldType)
		{
			var value = EmptyValueOf(fieldType.Clone());
			if (NeedsConstructorInvocation(fieldType))
				value = value.Invoke(DefaultConstructorNameFor(fieldType.Clone()));

			return value;
		}

		private static string DefaultConstructorNameFor(AstType type)
		{
			return MangleMethodNames.MangledNameFor(DefaultValueBuilder.EmptyConstructorFor(type.MandatoryTypeReference()));
		}

		private static bool NeedsConstructorInvocation(AstType fieldType)
		{
			return DefaultValueBuilder.HasPublicInstanceConstructor(fieldType);
		}

		private static Expression EmptyValueOf(AstType fieldType)
		{
			return DefaultValueBuilder.EmptyValueOf(fieldType.Clone());
		}

		/// <summary>
		/// The new list instance is inserted ahead of the element-reader argument. For example, a
		/// List&lt;int&gt; field becomes reader.ReadList(new List&lt;int&gt;(), reader.ReadInt).
		/// </summary>
		private static InvocationExpression ReadListInvocation(AstType listType, IdentifierExpression readerRef)
		{
			var invocation = ReadCollectionInvocation(GenericArgumentTypeOf(listType), readerRef, "List");
			invocation.Arguments.InsertBefore(invocation.Arguments.First(), NewGenericListOf(listType));
			return invocation;
		}

		/// <summary>
		/// The annotations attach the list type's resolved default constructor and type reference
		/// to the creation node.
		/// </summary>
		private static ObjectCreateExpression NewGenericListOf(AstType listType)
		{
			return new ObjectCreateExpression(listType.Clone())
				.WithAnnotation(listType.MandatoryTypeReference().MandatoryDefaultConstructor())
				.WithTypeInformation(listType.MandatoryTypeReference());
		}

		/// <summary>
		/// A byte array is wrapped by CLIByteArray.TakeOwnership. Any other array is wrapped by
		/// CLIArray.TakeOwnership, which also receives typeof of the element type.
		/// </summary>
		private static InvocationExpression ReadArrayInvocation(ComposedType arrayType, IdentifierExpression readerRef)
		{
			var invocation = ReadCollectionInvocation(arrayType.BaseType, readerRef, "Array");
			if (IsByteArray(arrayType.BaseType))
				return CLIByteArray().Invoke("TakeOwnership", invocation);

			return CLIArray().Invoke("TakeOwnership", new TypeOfExpression(arrayType.BaseType.Clone()), invocation);
		}

		private static AstType CLIByteArray()
		{
			return ActionScriptAstNodeBuilder.CLIByteArray();
		}

		private static bool IsByteArray(AstType elementType)
		{
			var typeRef = elementType.OptionalTypeReference();
			return typeRef != null && typeRef.MetadataType == MetadataType.Byte;
		}

		private static AstType CLIArray()
		{
			return ActionScriptAstNodeBuilder.CLIArray();
		}

		/// <summary>
		/// Checks are made in this order: enum elements, then IDeserializable element types, then
		/// byte arrays (arrays only, via ReadByteArray). Everything else calls Read plus the
		/// collection kind, passing the per-element reader method as a member reference. For
		/// example, List&lt;byte&gt; still goes through ReadList with the per-element byte reader.
		/// </summary>
		private static InvocationExpression ReadCollectionInvocation(AstType elementType, IdentifierExpression readerRef, string collectionType)
		{
			if (elementType.IsEnum())
				return ReadEnumCollectionInvocation(elementType, readerRef, collectionType);

			if (ShouldCollectionCodePathsUseIDeserializable(elementType))
				return ReadIdeserializableCollectionInvocation(elementType, readerRef, collectionType);

			if (collectionType == "Array" && IsByteArray(elementType))
				return ReadByteArrayInvocation(readerRef);

			return readerRef.Invoke("Read" + collectionType, readerRef.Clone().Member(ReaderMethodNameFor(elementType)));
		}

		private static InvocationExpression ReadByteArrayInvocation(IdentifierExpression readerRef)
		{
			return readerRef.Invoke("ReadByteArray");
		}

		private static InvocationExpression ReadIdeserializableCollectionInvocation(AstType elementType, Expression readerRef, string collectionType)
		{
			return readerRef.Invoke("ReadIDeserializable" + collectionType, DefaultValueBuilder.DefaultValueFunctionReferenceFor(elementType.Clone()));
		}

		private static InvocationExpression ReadEnumCollectionInvocation(AstType elementType, Expression readerRef, string collectionType)
		{
			return readerRef.Invoke("ReadEnum" + collectionType, EnumMemberReferenceBuilder.ValueOfFunction(elementType.Clone()));
		}

		/// <summary>
		/// UnityEngine objects, GUIStyle and RectOffset are excluded even when they qualify, so
		/// their collections fall through to the per-element reader or writer method.
		/// </summary>
		private static bool ShouldCollectionCodePathsUseIDeserializable(AstType elementType)
		{
			var elementTypeDef = elementType.MandatoryTypeReference();
			return UnitySerializationLogic.ShouldImplementIDeserializable(elementTypeDef) 
				&& !elementTypeDef.IsUnityEngineObject()
				&& !elementTypeDef.IsGUIStyle()
				&& !elementTypeDef.IsRectOffset();
		}

		/// <summary>
		/// Mirrors DeserializeImplementation field by field, so both sides produce and consume the
		/// same sequence, including the Align calls.
		/// </summary>
		private MethodDeclaration SerializeImplementation()
		{
			var methodBody = new BlockStatement();
			foreach (var field in SerializableFields())
			{
				methodBody.Add(WriteInvocationFor(field));
				if (DoesSerializingTypeRequireAlign(TypeOf(field)))
					AddAlignInvocation(methodBody, WriterParameterName.ToIdentifier());
			}

			return NewSerializationMethodDeclaration("Serialize", "SerializedStateWriter", WriterParameterName, methodBody);
		}

		/// <summary>
		/// Byte arrays are checked before other arrays, so they go to WriteByteArray instead of
		/// WriteArray. Arrays are unwrapped with ElementsOf before being written.
		/// </summary>
		private static Expression WriteInvocationFor(FieldDeclaration field)
		{
			var writerRef = WriterParameterName.ToIdentifier();
			var composedType = field.ReturnType as ComposedType;
			if (composedType != null && IsByteArray(composedType.BaseType))
				return writerRef.Invoke("WriteByteArray", CLIByteArray().Invoke("ElementsOf", field.Reference()));

			if (composedType != null)
				return WriteCollectionInvocation("Array", composedType.BaseType, writerRef, CLIArray().Invoke("ElementsOf", field.Reference()));

			if (IsGenericList(field.ReturnType))
				return WriteCollectionInvocation("List", GenericArgumentTypeOf(field.ReturnType), writerRef, field);

			if (field.ReturnType.IsEnum())
			    return writerRef.Invoke("WriteInt", EnumMemberReferenceBuilder.Value(field.Reference()));

			var writerMethodName = WriterMethodNameFor(field.ReturnType);
			return writerRef.Invoke(writerMethodName, WriterMethodArgumentsFor(writerMethodName, field));
		}

		/// <summary>
		/// The field reference is always the first argument. A struct-typed field then gets null as
		/// a second argument and stops there. Otherwise, a writer whose name ends in
		/// IDeserializable also gets typeof the field type; for example, a class T gives
		/// writer.WriteIDeserializable(field, typeof(T)).
		/// </summary>
		private static IEnumerable<Expression> WriterMethodArgumentsFor(string writerMethodName, FieldDeclaration field)
		{
			yield return field.Reference();
			if (TypeOf(field).IsStruct())
			{
				yield return new NullReferenceExpression();
				yield break;
			}

			if (IsDeserializableWriter(writerMethodName))
				yield return TypeExpressionFor(field);
		}

		private static Expression TypeExpressionFor(FieldDeclaration field)
		{
			return TypeExpressionFor(field.ReturnType);
		}

		private static Expression TypeExpressionFor(AstType returnType)
		{
			return new TypeOfExpression(returnType.Clone());
		}

		private static bool IsDeserializableWriter(string writerMethodName)
		{
			return writerMethodName.EndsWith(IDeserializableMethodSuffix);
		}

		private static Expression WriteCollectionInvocation(string writeMethodSuffix, AstType elementType, Expression writerRef, FieldDeclaration field)
		{
			return WriteCollectionInvocation(writeMethodSuffix, elementType, writerRef, field.Reference());
		}

		/// <summary>
		/// Uses the same element-type dispatch as ReadCollectionInvocation but has no byte-array
		/// case, because WriteInvocationFor handles byte arrays before reaching here.
		/// </summary>
		private static Expression WriteCollectionInvocation(string writeMethodSuffix, AstType elementType, Expression writerRef, Expression fieldRef)
		{
			if (elementType.IsEnum())
				return writerRef.Invoke("WriteEnum" + writeMethodSuffix, fieldRef);

			if (ShouldCollectionCodePathsUseIDeserializable(elementType))
			return writerRef.Invoke("WriteIDeserializable" + writeMethodSuffix, fieldRef, TypeExpressionFor(elementType));

			return writerRef.Invoke("Write" + writeMethodSuffix, fieldRef, writerRef.Clone().Member(WriterMethodNameFor(elementType)));
		}

		/// <summary>
		/// Builds a public void method that takes one UnityEngine.Serialization parameter, and tags
		/// it with ImplementDeserializationSupportAnnotation.
		/// </summary>
		private MethodDeclaration NewSerializationMethodDeclaration(string methodName, string simpleParameterTypeName, string parameterName,
		                                                            BlockStatement methodBody)
		{
			var method = ActionScriptAstNodeBuilder.NewPublicMethod(methodName, AstTypeFor("UnityEngine.Serialization", simpleParameterTypeName),
				parameterName, methodBody, _primitiveTypeBuilder.Void());

			if (_baseClassShouldImplementIDeserializable)
			{
				method.Modifiers |= Modifiers.Override;
				// The body is filled before this runs, and InsertFirst puts the base call ahead of
				// every field statement, so base fields are handled first.
				methodBody.InsertFirst(new BaseReferenceExpression().Invoke(methodName, parameterName.ToIdentifier()));
			}

			method.AddAnnotation(new ImplementDeserializationSupportAnnotation());
			return method;
		}

		/// <summary>
		/// The method is created before its body is filled because collection loops need it to
		/// obtain a unique loop-variable name. Statements added to body afterwards still end up in
		/// the method.
		/// </summary>
		private MethodDeclaration RemapPPtrsImplementation()
		{
			var body = new BlockStatement();
			var method = NewSerializationMethodDeclaration(RemapMethodName, "PPtrRemapper", RemapperParameterName, body);
			foreach (var field in RemappableFields())
			{
				var fieldType = field.Definition().FieldType;
				// A collection field gets a null-guarded loop over its elements; any other field
				// gets a single remap statement.
				body.Add(UnitySerializationLogic.IsSupportedCollection(fieldType)
					? RemappingStatementForCollectionField(field, method)
					: RemappingStatementForNonCollectionExpression(field.Reference(), fieldType, field.ReturnType));
			}

			return method;
		}

		/// <summary>
		/// An IDeserializable type that is not a UnityEngine object is remapped by calling its own
		/// RemapPPtrs behind a null check. Everything else is reassigned to the remapper's
		/// replacement instance, cast to the expected type.
		/// </summary>
		private Statement RemappingStatementForNonCollectionExpression(Expression targetExpression, TypeReference typeReference, AstType castTo)
		{
			if (UnitySerializationLogic.ShouldImplementIDeserializable(typeReference) && !IsUnityEngineObject(typeReference))
				return RemappingStatementForIDeserializable(targetExpression);

			return RemappingStatementForSimpleField(targetExpression, castTo);
		}

		private Statement RemappingStatementForIDeserializable(Expression targetExpression)
		{ 
				return new IfElseStatement(
					targetExpression.Clone().NotEqual(new NullReferenceExpression()),
					new BlockStatement { targetExpression.Invoke(RemapMethodName, RemapperIdentifier()).ToStatement() });
		}

		private static Statement RemappingStatementForSimpleField(Expression targetExpression, AstType castTo)
		{
			return Assignment(targetExpression.Clone(), RemapperInvocation(targetExpression.Clone().CastTo(castTo.Clone()), castTo));
		}

		/// <summary>
		/// Generates roughly: if (field != null) { for (int i = 0; i &lt; field.elements.length;
		/// i++) { remap field.elements[i] } }. The index name comes from method.UniqueName(), and
		/// each element is remapped using the collection's element type.
		/// </summary>
		private Statement RemappingStatementForCollectionField(FieldDeclaration field, MethodDeclaration method)
		{
			var indexerRef = method.UniqueName().ToIdentifier();
			return
				new IfElseStatement(
					field.Reference().NotEqual(new NullReferenceExpression()),
					new BlockStatement
						{
							Statements =
								{
									new ForStatement
										{
											Initializers = { new VariableDeclarationStatement(_primitiveTypeBuilder.Int(), indexerRef.Identifier, 0.ToExpression()) },
											Condition = indexerRef.LessThan(ElementsOfCollectionField(field).Member("length")),
											Iterators = { new UnaryOperatorExpression(UnaryOperatorType.Increment, indexerRef.Clone()).ToStatement() },
											EmbeddedStatement = new BlockStatement
												{
													Statements = 
														{
															RemappingStatementForNonCollectionExpression(
																ElementsOfCollectionField(field).Indexer(indexerRef.Clone()),
																field.Definition().FieldType.ElementTypeOfCollection(), 
																ActionScriptAstNodeBuilder.AstTypeFor(field.Definition().FieldType.ElementTypeOfCollection()))
														}
												}
										}
								}
						});
		}

		private static MemberReferenceExpression ElementsOfCollectionField(FieldDeclaration field)
		{
			return field.Reference().Member("elements");
		}

		/// <summary>
		/// A null expectedType yields the uncast call; the callers in this class always pass a
		/// type.
		/// </summary>
		private static Expression RemapperInvocation(Expression oldInstanceExpression, AstType expectedType)
		{
			var instance = RemapperIdentifier().Invoke("GetNewInstanceToReplaceOldInstance", oldInstanceExpression);
			return expectedType == null ? instance : instance.CastTo(expectedType.Clone());
		}

		private static IdentifierExpression RemapperIdentifier()
		{
			return RemapperParameterName.ToIdentifier();
		}

		/// <summary>
		/// A field without a definition is never remapped.
		/// </summary>
		private static bool IsRemappable(FieldDeclaration field)
		{
			var fieldDef = field.Definition();
			if (fieldDef == null)
				return false;

			return UnitySerializationLogic.ShouldFieldBePPtrRemapped(fieldDef);
		}

		private static bool IsUnityEngineObject(TypeReference fieldType)
		{
			return fieldType.IsUnityEngineObject();
		}

		private static string ReaderMethodNameFor(AstType astType)
		{
			return "Read" + MethodSuffixFor(astType);
		}

		private static string WriterMethodNameFor(AstType astType)
		{
			return "Write" + MethodSuffixFor(astType);
		}

		/// <summary>
		/// A primitive uses its keyword converted to Pascal case, giving ReadFloat and WriteFloat
		/// for float. Other types are resolved and tested in this order: UnityEngine object,
		/// GUIStyle, RectOffset, IDeserializable, AnimationCurve, Gradient. The first match wins,
		/// and an unmatched type throws.
		/// </summary>
		private static string MethodSuffixFor(AstType astType)
		{
			var primitiveType = astType as PrimitiveType;
			if (primitiveType != null)
				return primitiveType.Keyword.ToPascalCase();
			
			var typeRef = astType.MandatoryTypeReference();
			var definition = typeRef.CheckedResolve();
			if (IsUnityEngineObject(definition))
				return "UnityEngineObject";
			if (definition.IsGUIStyle())
				return "GUIStyle";
			if (definition.IsRectOffset())
				return "RectOffset";
			if (UnitySerializationLogic.ShouldImplementIDeserializable(definition))
				return IDeserializableMethodSuffix;
			if (definition.IsAnimationCurve())
				return "AnimationCurve";
			if (definition.IsGradient())
				return "Gradient";
			throw Errors.NotSupported(astType, "MethodSuffixFor " + astType + " not implemented");
		}

		private static Statement Assignment(Expression left, Expression right)
		{
			return left.Assign(right).ToStatement();
		}

		private IEnumerable<FieldDeclaration> SerializableFields()
		{
			return _currentType.Fields().Where(WillUnitySerialize);
		}

		private IEnumerable<FieldDeclaration> RemappableFields()
		{
			return _currentType.Fields().Where(IsRemappable);
		}

		private static AstType AstTypeFor(string @namespace, string typeName, bool isInterface = false)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, typeName, isInterface);
		}

		/// <summary>
		/// Expects a SimpleType with exactly one type argument; anything else throws from the cast
		/// or from Single.
		/// </summary>
		private static AstType GenericArgumentTypeOf(AstType type)
		{
			return ((SimpleType)type).TypeArguments.Single();
		}

		private static bool IsGenericList(AstType type)
		{
			var typeRef = type.OptionalTypeReference();
			return typeRef != null && typeRef.IsGenericList();
		}

		private static TypeReference TypeOf(FieldDeclaration field)
		{
			return field.Definition().FieldType;
		}

		/// <summary>
		/// Decides serializability from the field's CLR definition. Deserialize and Serialize both
		/// filter through it via SerializableFields, so they see the same fields.
		/// </summary>
		public static bool WillUnitySerialize(FieldDeclaration field)
		{
			return UnitySerializationLogic.WillUnitySerialize(field.Definition());
		}
	}
}
