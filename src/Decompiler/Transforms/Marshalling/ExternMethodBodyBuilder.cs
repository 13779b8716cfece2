/*
 * Generates the body of an extern method as a syntax tree. Arguments are packed into native
 * memory, a native function named after the method's icall name is called with a pointer to them,
 * and its result is converted back. Filter decides from the parameter and return types whether a
 * method can be handled, and BodyFor builds either the marshalling body or a body that throws.
 * Statements are collected into five blocks: length declarations, data-block filling, argument
 * writes plus the call, post-call unmarshalling and release, and the return. ConsolidateBody joins
 * the blocks in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
namespace cil2as.Decompiler.Transforms.Marshalling
{
	/// <summary>
	/// slightly obsolete, merges together NRefactory method declarations to MethodDefinitions
	/// </summary>
	internal class ExternMethodBodyBuilder : MarshallingBuilderBase
	{
		/// <summary>
		/// Names of locals in the generated code: dataPtr is the start of the allocated data block,
		/// currentDataPtr walks through it as each value claims its space, and argsPtr is where the
		/// argument words are written.
		/// </summary>
		const string DataPtrVariableName = "dataPtr";
		const string CurrentDataPtrVariableName = "currentDataPtr";
		const string ArgsPtrVariableName = "argsPtr";

		private readonly MethodDeclaration _method;

		/// <summary>
		/// Shared by every argument write and read by SetArgsPtrInitializer for its accumulated
		/// offset, so all argument writes must be added before that call.
		/// </summary>
		private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ArgsPtrVariableName);

		/// <summary>
		/// Each segment is kept apart so later steps can still append to, or prepend to, an earlier
		/// segment; ConsolidateBody emits them in the order the fields are declared.
		/// </summary>
		private readonly BlockStatement _declarationSegment = new BlockStatement();
		private readonly BlockStatement _dataSegment = new BlockStatement();
		private readonly BlockStatement _invocationSegment = new BlockStatement();
		private readonly BlockStatement _postInvocationSegment = new BlockStatement();
		private readonly BlockStatement _returnSegment = new BlockStatement();
        private string _returnVariableName;

		/// <summary>
		/// Private: instances are only created by BodyFor, after the method has passed Filter.
		/// </summary>
		ExternMethodBodyBuilder(MethodDeclaration method, PrimitiveTypeBuilder primitiveTypeBuilder)
			: base(primitiveTypeBuilder)
		{
			_method = method;
		}

		protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
		{
			get { return _uppReplaceMemoryBuilder; }
		}

		protected override string UniqueVariableName()
		{
			return _method.UniqueName();
		}

        /// <summary>
        /// Created on first use and then cached, so the struct data pointer, the declaration and
        /// the final return all refer to the same generated name.
        /// </summary>
        private string ReturnValueVariableName
        {
            get { return _returnVariableName ?? (_returnVariableName = UniqueVariableName()); }
        }

		/// <summary>
		/// Result locations read after the native call: r_g0 for integer, pointer, boolean, string,
		/// array and reference results, f_g0 for single and d_g0 for double.
		/// </summary>
		static class Registers
		{
			public static MemberReferenceExpression r_g0
			{
				get { return UnityNative("r_g0"); }
			}

			public static MemberReferenceExpression f_g0
			{
				get { return UnityNative("f_g0"); }
			}

			public static MemberReferenceExpression d_g0
			{
				get { return UnityNative("d_g0"); }
			}
		}

		/// <summary>
		/// A method refused by Filter gets a body that only throws an error, instead of any
		/// marshalling code.
		/// </summary>
		public static BlockStatement BodyFor(MethodDeclaration method, PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			return IsSupportedMethod(method) ? new ExternMethodBodyBuilder(method, primitiveTypeBuilder).Build() : UnsupportedMethodBody();
		}

		static bool IsSupportedMethod(MethodDeclaration method)
		{
            return Filter(method.Definition()).HasBeenAccepted;
		}	
		
		public static BlockStatement UnsupportedMethodBody()
		{
			return new BlockStatement { ActionScriptAstNodeBuilder.ThrowError() };
		}

		/// <summary>
		/// Read from the annotation on the declaration; the return type and the native method name
		/// both come from it.
		/// </summary>
		MethodDefinition MethodDefinition
		{
			get { return _method.Annotation<MethodDefinition>(); }
		}

		BlockStatement Build()
		{
			// The segments must be complete before they are consolidated, because the data block
			// length and the argsPtr initializer are derived from what the segments already hold.
			BuildSegments();
			return ConsolidateBody();
		}

		void BuildSegments()
		{
			// Declared without an initializer because its value depends on the args builder's
			// final offset, which is known only after every argument has been written.
			var argsPtrDeclaration = IntVariableDeclaration(ArgsPtrVariableName, null);
			InvocationSegment(argsPtrDeclaration);

			// A struct return is passed as a pointer written as the first argument word. After the
			// call its variable is declared with a default value, and because it is marked out,
			// the struct path then appends UnmarshalFrom before the value is returned.
			if (ReturnTypeReference.IsStruct())
			{
				InvocationSegment(MemoryWriteInt(DataPtrVariableNameFor(ReturnValueVariableName).ToIdentifier()));
				PostInvocationSegment(ReturnValueDeclaration(DefaultValueBuilder.DefaultValueFor(ReturnTypeReference)));
				DeclarationAndDataForStruct(ReturnValueVariableName, ReturnType, isOut: true);
			}

            // Argument words go in this order: struct return pointer, then this for instance
            // methods, then each parameter in declaration order. DeclarationAndDataFor runs before
            // the matching write because that write may reference the data pointer it declares.
            if (!_method.IsStatic())
                InvocationSegment(MemoryWriteThis());

            foreach (var parameter in _method.Parameters)
            {
                DeclarationAndDataFor(parameter);
                InvocationSegment(MemoryWriteFor(parameter));
            }

			// The call follows all argument writes; UnmarshallReturnValue then adds the post-call
			// conversion and the return statement.
			InvocationSegment(ExternInvocation());
            UnmarshallReturnValue();

			// Length declarations are added only when some value needs data-block space, so
			// dataPtr and currentDataPtr are declared only then; argsPtr gets its initializer here
			// in both cases, after every write.
			if (_declarationSegment.IsEmpty())
				SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());
			
			else
			{
				SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());
				// DeclareDataPtr must follow every length declaration because the block size sums
				// them; DeclareCurrentDataPtr prepends, so currentDataPtr starts at dataPtr before
				// any data statement runs.
				DeclareDataPtr();	
				DeclareCurrentDataPtr();
			}
		}

		VariableDeclarationStatement ReturnValueDeclaration(Expression initializer)
		{
			return VariableDeclaration(ReturnType, ReturnValueVariableName, initializer);
		}

		AstType ReturnType
		{
			get { return AstTypeFor(ReturnTypeReference); }
		}

        /// <summary>
        /// Chooses how the call's result is read back by metadata type. Object and class results
        /// are returned from inside the post-invocation segment through the object map, so they
        /// never go through Return. Any metadata type not listed throws NotSupported.
        /// </summary>
        void UnmarshallReturnValue()
		{
			switch (ReturnTypeReference.MetadataType)
			{
				case MetadataType.Void:
					break;
				
				case MetadataType.Class:
				case MetadataType.Object:
					PostInvocationSegment(ReturnFromObMap());
					break;

                case MetadataType.UInt32:
                    Return(Registers.r_g0.CastTo(AstTypeFor(ReturnTypeReference)));
                    break;
				
				case MetadataType.Char:
				case MetadataType.Int32:
				case MetadataType.IntPtr:
					Return(Registers.r_g0);
					break;

				case MetadataType.Single:
					Return(Registers.f_g0);
					break;
				
				case MetadataType.Double:
					Return(Registers.d_g0);
					break;

				case MetadataType.Boolean:
					// Booleans come back as an integer, and any nonzero value becomes true; for
					// example 2 gives true and 0 gives false.
					Return(Registers.r_g0.NotEqual(0.ToExpression()));
					break;
				
				// Enums are rebuilt from the integer register. Other structs were already
				// unmarshalled after the call into the return variable, which is returned as is.
				case MetadataType.ValueType:
					Return(ReturnTypeReference.IsEnum() 
						? EnumMemberReferenceBuilder.ValueOf(ReturnTypeReference, Registers.r_g0) 
						: ReturnValueVariableName.ToIdentifier());
					break;

				case MetadataType.String:
					Return(GetStringFromPtr(Registers.r_g0));
					break;
				
				case MetadataType.Array:
					UnmarshallArrayReturnValue();
					break;
				
				default:
					throw Errors.NotSupported(_method, "return value unmarshalling for " + ReturnTypeReference);
			}
		}

		/// <summary>
		/// The register holds a pointer to the native array data. The result starts as null, and
		/// the unmarshalling statements fill it before the return.
		/// </summary>
		void UnmarshallArrayReturnValue()
		{
			var resultVariable = ReturnValueDeclaration(Null());
			PostInvocationSegment(resultVariable);
			PostInvocationSegment(ArrayUnmarshallingFor(Registers.r_g0, resultVariable.Reference(), (ArrayType)ReturnTypeReference));
			Return(resultVariable.Reference());
		}

		void Return(Expression reference)
		{
			// Only one return statement is allowed; a second call would mean two return paths were
			// chosen for the same method.
			if (_returnSegment.Children.Any())
				throw new InvalidOperationException();
			
            _returnSegment.Add(reference.Return());
		}

		TypeReference ReturnTypeReference
		{
			get { return MethodDefinition.ReturnType; }
		}

		void SetArgsPtrInitializer(VariableDeclarationStatement argsPtrDeclaration, Expression stackPtr)
		{
			// With an outstanding increment, the builder's offset is subtracted from the stack
			// pointer: a stack pointer of 1000 with offset 12 gives argsPtr 988. Otherwise argsPtr
			// is the stack pointer itself.
			argsPtrDeclaration.Variables.Single().Initializer = UppReplaceMemoryBuilder.HasOutstandingPtrIncrement ? stackPtr.Minus(UppReplaceMemoryBuilder.CurrentOffset) : stackPtr;
		}

		void DeclareCurrentDataPtr()
		{
			// Inserted at the front of the data segment so every data pointer declared after it
			// starts counting from dataPtr.
			_dataSegment.InsertFirst(IntVariableDeclaration(CurrentDataPtrVariableName, DataPtr()));
		}

		void DeclareDataPtr()
		{
			// The block size is evaluated before the dataPtr declaration is added, so it sums only
			// the length variables. The release is appended to the end of the post-invocation
			// segment, after the statements that read back from the block.
			DeclarationSegment(IntVariableDeclaration(DataPtrVariableName, UnityNative("GetStorageForDataBlock").Invoke(DataLength())));
			PostInvocationSegment(UnityNative("ReleaseStorageForDataBlock").Invoke(DataPtr()));
		}

		Expression DataLength()
		{
			// Adds up a reference to each declared length variable, so lengths a and b give a + b.
			// Every variable declaration in the declaration segment is counted, so only byte
			// lengths may be declared there.
			return _declarationSegment.OfType<VariableDeclarationStatement>().Select(delegate(VariableDeclarationStatement s) { return s.Reference(); }).Sum();
		}

		static Expression DataPtr()
		{
			return DataPtrVariableName.ToIdentifier();
		}

		/// <summary>
		/// Only these types need data-block space; other parameters go straight into argument
		/// words. By-ref non-primitives and MatchTargetWeightMask values take the struct path,
		/// where IsOut decides between marshalling before the call and unmarshalling after it.
		/// Other value types add nothing here.
		/// </summary>
		void DeclarationAndDataFor(ParameterDeclaration parameter)
		{
			var parameterType = TypeOf(parameter);

			switch (parameterType.MetadataType)
			{
				case MetadataType.String:
					DeclarationAndDataForString(parameter);
					break;

				case MetadataType.ByReference:
					if (ElementType.For(parameterType).IsPrimitive)
						DeclarationAndDataForByRefPrimitive(parameter);
	            	else	
		            	DeclarationAndDataForStruct(parameter);
					break;
				
				case MetadataType.ValueType:
					if (IsTypeMatchTargetWeightMask(parameterType))
						DeclarationAndDataForStruct(parameter);
			        break;
				
				case MetadataType.Array:
					DeclarationAndDataForArray(parameter);
					break;
			}
		}

		static bool SupportsIMarshallable(TypeReference parameterType)
		{
			return MarshallingSupport.IsSupported(parameterType.CheckedResolve());
		}

		void DeclarationAndDataForArray(ParameterDeclaration parameter)
		{
			var parameterType = (ArrayType)TypeOf(parameter);
			// A null array takes 0 bytes. Otherwise the size is Length times the element size,
			// plus 4 for the leading count; an int[] of 3 needs 3*4+4 = 16.
			var arrayMarshalledLengthVariable = LengthInBytesVariableDeclarationFor(parameter, 
				parameter.Reference().Equal(Null()).Conditional(0.ToExpression(), MarshalledArrayLengthFor(parameterType, parameter.Reference())));
			
			DeclarationSegment(arrayMarshalledLengthVariable);
			// String arrays get a second region, placed before the array's own region, holding the
			// string contents; the array slots hold pointers into that region.
			var isArrayOfStrings = parameterType.ElementType.MetadataType == MetadataType.String;
			if (isArrayOfStrings)
			{
				var stringsLengthVariable = UniqueVariableName();
				DeclarationSegment(LengthInBytesVariableDeclarationFor(stringsLengthVariable, MarshallerMembers.SizeOfStrings(parameter.Reference())));
			
				var stringDataPtrVariable = DataPtrDeclarationFor(stringsLengthVariable, CurrentDataPtr());
				DataSegment(stringDataPtrVariable);
				DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(stringsLengthVariable)));
				
				// The annotation hands the string data pointer declaration to
				// StringArrayElementMarshalling, which advances it as each string is placed.
				parameter.AddAnnotation(stringDataPtrVariable);    
			}

		    // A null array gets data pointer 0, and that 0 is also the argument word written for
		    // it.
		    DataSegment(DataPtrDeclarationFor(parameter.Name, parameter.Reference().Equal(Null()).Conditional(0.ToExpression(), CurrentDataPtr())));
			DataSegment(ArrayMarshallingOf(parameter, arrayMarshalledLengthVariable.Reference()));
			DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(parameter)));
		}
		
		static Expression MarshalledArrayLengthFor(ArrayType arrayType, Expression arrayReference)
		{
			return arrayReference.Member("Length").Times(SizeOfArrayElementIn(arrayType)).Plus(4);
		}

		static Expression SizeOfArrayElementIn(ArrayType arrayType)
		{
			return SizeOf(arrayType.ElementType);
		}

		/// <summary>
		/// Byte sizes of element values in the data block. References and the listed primitives
		/// take 4 bytes, and structs and marshallable classes take their marshalled struct size;
		/// any other type throws.
		/// </summary>
		static Expression SizeOf(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Byte:
					return 1.ToExpression();
				
				case MetadataType.Class:
					return SupportsIMarshallable(type.CheckedResolve()) ? StructMarshallingNodeBuilder.SizeOf(type) : 4.ToExpression();

				case MetadataType.String:
				case MetadataType.Int32:
				case MetadataType.Single:
				case MetadataType.IntPtr:
					return 4.ToExpression();
			
				case MetadataType.ValueType:
					return StructMarshallingNodeBuilder.SizeOf(type);
													
				default:
					throw new InvalidOperationException();
			}
		}

		Statement ArrayMarshallingOf(ParameterDeclaration parameter, Expression arrayLength)
		{
			var arrayExpression = parameter.Reference();
			// A separate pointer and memory builder walk the array region, so element writes never
			// change the argument builder's offset.
			var arrayPtr = UniqueIntVariableInitializedTo(DataPtrFor(parameter.Name));
			var builder = new UPPReplaceMemoryBuilder(arrayPtr.VariableName());
			var arrayType = (ArrayType)TypeOf(parameter);

			var isByteArray = arrayType.IsByteArray();

			var marshalledLength = UniqueIntVariableInitializedTo(parameter.Reference().Member("Length"));
			var variables = new List<Statement> { arrayPtr, marshalledLength};
			var sizeOfElementVariable = SizeOfElementVariable(arrayType, variables);

		    // Emitted only for a non-null array: writes the element count, moves the builder's
		    // pointer, then either copies bytes in bulk for byte arrays or marshals each element
		    // in a loop.
		    return new IfElseStatement(
				arrayExpression.NotEqual(Null()),
				Block(variables
				  .Concat(new Statement[]
				   {
						builder.IntWrite(marshalledLength.Reference()),

						builder.PtrVariableIncrement().ToStatement(),

						isByteArray 
							? WriteBytesToHeap(arrayExpression.Clone(), arrayPtr.Reference(), marshalledLength.Reference())
							: ArrayMarshallingLoop(builder, arrayExpression.Clone(), marshalledLength.Reference(), 
								loopVariable => ArrayElementMarshalling(builder, loopVariable, parameter, parameter.Reference(), arrayType, sizeOfElementVariable))
				   })));
		}

		/// <summary>
		/// Picks the per-element write by element type; class elements are written as their id from
		/// the marshalling map rather than by their contents.
		/// </summary>
		IEnumerable<Statement> ArrayElementMarshalling(UPPReplaceMemoryBuilder builder, Expression loopVariable, ParameterDeclaration parameter, Expression array, TypeReference arrayType, Expression sizeOfElementVariable)
		{
			var indexer = array.Indexer(loopVariable);
			var elementType = ElementType.For(arrayType);
			switch (elementType.MetadataType)
			{
				case MetadataType.Byte:
					return MemoryWriteComplexByteUsing(builder, indexer);

				case MetadataType.Int32:
				case MetadataType.IntPtr:
					return MemoryWriteComplexIntUsing(builder, indexer);
										
				case MetadataType.Single:
					return MemoryWriteComplexFloatUsing(builder, indexer);

				case MetadataType.Class:
					return MemoryWriteComplexIntUsing(builder, MarshallMapGetId(indexer, elementType));
				
				case MetadataType.String:
					return StringArrayElementMarshalling(builder, indexer, parameter, elementType);
				
				case MetadataType.ValueType:
					return StructArrayElementMarshalling(builder, elementType, indexer, sizeOfElementVariable);
				
				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Both branches write the same pointer-sized slot without advancing the offset, so the
		/// single increment after the if covers either case. A non-null string stores the current
		/// string data pointer, is copied there, and advances that pointer by its marshalled
		/// length; a null string stores 0. Needs the parameter annotation set by
		/// DeclarationAndDataForArray.
		/// </summary>
		IEnumerable<Statement> StringArrayElementMarshalling(UPPReplaceMemoryBuilder builder, Expression arrayElement, ParameterDeclaration parameter, TypeReference arrayElementType)
		{
			var elementVar = UniqueVariableDeclarationOf(AstTypeFor(arrayElementType), arrayElement);
			yield return elementVar;
	
			var stringDataPtrDeclaration = parameter.Annotation<VariableDeclarationStatement>();
												
			var condition = elementVar.Reference().NotEqual(Null());
			var then = new BlockStatement
				{
					builder.IntWriteWithoutOffsetIncrement(stringDataPtrDeclaration.Reference()),
					PlaceStringAtPointer(elementVar.Reference(), stringDataPtrDeclaration.Reference()),
					stringDataPtrDeclaration.Reference().PlusAssign(StringMarshallingLengthFor(elementVar.Reference()))
				};

			yield return new IfElseStatement(condition, then, new BlockStatement {builder.IntWriteWithoutOffsetIncrement(0.ToExpression())});
			// Being inside an iterator, this runs only when the caller enumerates past the if,
			// which keeps the builder's state in step with the emitted statements.
			builder.IncrementOffsetByPointerSize();
			yield return builder.PtrVariableIncrement().ToStatement();
		}

		/// <summary>
		/// Marshals the struct at the builder's pointer, then advances by the element size held in
		/// the given variable. The variable is cloned because a syntax node can have only one
		/// parent.
		/// </summary>
		static IEnumerable<Statement> StructArrayElementMarshalling(UPPReplaceMemoryBuilder builder, TypeReference arrayElementType, IndexerExpression arrayElement, Expression sizeOfVariable)
		{
			yield return StructMarshallingOf(arrayElement, builder).ToStatement();
			yield return PtrIncrementByExpression(builder, sizeOfVariable.Clone());
		}

		static InvocationExpression StructMarshallingOf(Expression expression, UPPReplaceMemoryBuilder builder)
		{
			return StructMarshallingInvocation(expression, "MarshalTo", builder);
		}

		static TypeReference TypeOf(ParameterDeclaration parameter)
		{
			return parameter.MandatoryDefinition().ParameterType;
		}

		static NullReferenceExpression Null()
		{
			return new NullReferenceExpression();
		}

		/// <summary>
		/// The current value is copied into the data block before the call and read back into the
		/// reference after it, so the native side can both read and update it.
		/// </summary>
		void DeclarationAndDataForByRefPrimitive(ParameterDeclaration parameter)
		{
			var parameterType = TypeOf(parameter);
			var parameterName = parameter.Name;

			DeclarationSegment(LengthInBytesVariableDeclarationFor(parameterName, SizeOf(ElementType.For(parameterType))));
			
			DataSegment(DataPtrDeclarationFor(parameterName));
			DataSegment(ByRefPrimitiveMarshallingOf(parameter));
			
			PostInvocationSegment(ByRefPrimitiveUnmarshallingOf(parameter));
			
			DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(parameterName)));
		}

		static Expression ByRefPrimitiveUnmarshallingOf(ParameterDeclaration parameter)
		{
			return ByRefMemberReferenceBuilder.Value(parameter.Reference()).Assign(ByRefMemoryReadFor(parameter));
		}

		static Expression ByRefMemoryReadFor(ParameterDeclaration parameter)
		{
			// Reads through the parameter's own data pointer; only int and float elements are
			// handled, and anything else throws.
			var memoryBuilder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
			
			var elementType = ElementTypeOf(parameter);
			switch (elementType.MetadataType)
			{
				case MetadataType.Int32:
					return memoryBuilder.IntRead();
				
				case MetadataType.Single:
					return memoryBuilder.FloatRead();
				
				default:
					throw Errors.NotSupported(parameter, null);
			}
		}

		static TypeReference ElementTypeOf(ParameterDeclaration parameter)
		{
			return ElementType.For(TypeOf(parameter));
		}

		IEnumerable<Statement> ByRefPrimitiveMarshallingOf(ParameterDeclaration parameter)
		{
			var memoryBuilder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
			var elementType = ElementTypeOf(parameter);
			// The by-ref value is cast to its element type before being written; only Int32 and
			// Single elements are handled.
			var castExpression = ByRefMemberReferenceBuilder.Value(parameter.Reference()).CastTo(AstTypeFor(elementType));
			switch (elementType.MetadataType)
			{
				case MetadataType.Int32:
					return MemoryWriteComplexIntUsing(memoryBuilder, castExpression);
				
				case MetadataType.Single:
					return MemoryWriteComplexFloatUsing(memoryBuilder, castExpression);
				
				default:
					throw Errors.NotSupported(parameter, null);
			}
		}

		void DeclarationAndDataForStruct(ParameterDeclaration parameter)
		{
			DeclarationAndDataForStruct(parameter.Name, parameter.Type, parameter.IsOut());
		}

		/// <summary>
		/// Input structs are marshalled into their slot before the call, while out structs only
		/// reserve the slot and are unmarshalled after it. In both cases currentDataPtr moves past
		/// the struct's size.
		/// </summary>
		void DeclarationAndDataForStruct(string identifier, AstType type, bool isOut)
		{
			DeclarationSegment(LengthInBytesVariableDeclarationFor(identifier, StructMarshallingNodeBuilder.SizeOf(type)));
			
			DataSegment(DataPtrDeclarationFor(identifier));
			
			if (!isOut)	
				DataSegment(StructMarshallingOf(identifier));
			else
			    PostInvocationSegment(StructUnmarshallingOf(identifier));

			DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(identifier)));
		}

		void DeclarationAndDataForString(ParameterDeclaration parameter)
		{
			// The length is declared whether or not the string is null. The string is copied only
			// when it is not null, and MemoryWriteFor then passes 0 in place of its pointer.
			DeclarationSegment(LengthInBytesVariableDeclarationFor(parameter, StringMarshallingLengthFor(parameter.Reference())));
			DataSegment(DataPtrDeclarationFor(parameter.Name));
			DataSegment(PlaceStringOnStackIfNotNull(parameter));
			
			DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(parameter)));
		}

		static Statement StructMarshallingOf(string identifier)
		{
			return MarshallingInvocationFor(identifier, "MarshalTo").ToStatement();
		}

		static InvocationExpression StructUnmarshallingOf(string identifier)
		{
			return MarshallingInvocationFor(identifier, "UnmarshalFrom");
		}

		static InvocationExpression MarshallingInvocationFor(string identifier, string methodName)
		{
			return identifier.ToIdentifier().Invoke(methodName, DataPtrFor(identifier));
		}

		static Expression LengthInBytesVariableFor(ParameterDeclaration parameter)
		{
			return LengthInBytesVariableFor(parameter.Name);
		}

		static Expression LengthInBytesVariableFor(string identifier)
		{
			return LengthInBytesVariableNameFor(identifier).ToIdentifier();
		}

		static Statement IncrementCurrentDataPtrBy(Expression expression)
		{
			return CurrentDataPtr().PlusAssign(expression).ToStatement();
		}

		Statement DataPtrDeclarationFor(string parameterName)
		{
			return DataPtrDeclarationFor(parameterName, CurrentDataPtr());
		}

		VariableDeclarationStatement DataPtrDeclarationFor(string parameterName, Expression initializer)
		{
			return IntVariableDeclaration(DataPtrVariableNameFor(parameterName), initializer);
		}

		static Expression CurrentDataPtr()
		{
			return CurrentDataPtrVariableName.ToIdentifier();
		}

		static Statement PlaceStringOnStackIfNotNull(ParameterDeclaration parameter)
		{
			return new IfElseStatement(parameter.Reference().NotEqual(new NullReferenceExpression()),
			                    		new BlockStatement {Statements = {PlaceStringAtPointer(parameter.Reference(), DataPtrFor(parameter.Name))}});
		}

		static Statement PlaceStringAtPointer(Expression stringRef, Expression dataPtr)
		{
			return UnityNative("placeStringAtPtr").Invoke(stringRef, dataPtr).ToStatement();
		}

		static Expression StringMarshallingLengthFor(Expression stringExpression)
		{
			return UnityNative("getStringMarshallingLength").Invoke(stringExpression);
		}
		
		void DeclarationSegment(Statement statement)
		{
			_declarationSegment.Add(statement);
		}

		void DataSegment(Statement statement)
		{
			_dataSegment.Add(statement);
		}

		void DataSegment(IEnumerable<Statement> statements)
		{
			foreach (var statement in statements)
				DataSegment(statement);
		}

		void InvocationSegment(IEnumerable<Statement> statements)
		{
			foreach (var statement in statements)
				InvocationSegment(statement);
		}

		void InvocationSegment(Statement statement)
		{
			_invocationSegment.Add(statement);
		}

		void PostInvocationSegment(Expression expression)
		{
			_postInvocationSegment.Add(expression);
		}

		void PostInvocationSegment(Statement statement)
		{
			_postInvocationSegment.Add(statement);
		}

        void PostInvocationSegment(IEnumerable<AstNode> nodes)
        {
            // Expressions are wrapped as statements; a node that is neither a statement nor an
            // expression fails the cast.
            _postInvocationSegment.AddRange(nodes.Select(n => (n as Statement) ?? ((Expression)n).ToStatement()));
        }

        /// <summary>
        /// Nodes are detached from their segment blocks before being added again, because a syntax
        /// node can belong to only one parent.
        /// </summary>
        BlockStatement ConsolidateBody()
        {
            var result = new BlockStatement();
            result.AddRange(_declarationSegment
                                .Concat(OptimizedDataSegment())
                                .Concat(_invocationSegment)
                                .Concat(_postInvocationSegment)
                                .Concat(_returnSegment)
                                .DetachAll());
            return result;
        }

		IEnumerable<Statement> OptimizedDataSegment()
		{
			// Every data group ends by advancing currentDataPtr, so the last statement is an
			// advance that nothing reads, and it is dropped. With an empty segment the count is -1
			// and Take yields nothing.
			return _dataSegment.Take(_dataSegment.Statements.Count - 1);	
		}

		IEnumerable<Statement> MemoryWriteThis()
		{
			// The receiver is written as a reference of the declaring type, the same way a
			// class-typed parameter is.
			return MemoryWriteReference(new ThisReferenceExpression(), _method.DeclaringType().Definition());
		}


		static Statement ReturnFromObMap()
		{
			return new ReturnStatement(MarshallMapGetOb(Registers.r_g0));	
		}

		/// <summary>
		/// Produces the argument words for one parameter. Strings, arrays, by-refs and
		/// MatchTargetWeightMask pass the data pointer set up by DeclarationAndDataFor, and strings
		/// pass 0 when null. Booleans become 1 or 0, enums go through the enum writer, and
		/// references go through MemoryWriteReference.
		/// </summary>
		IEnumerable<Statement> MemoryWriteFor(ParameterDeclaration parameter)
		{
			var type = TypeOf(parameter);
			
			switch (type.MetadataType)
			{
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
					return Cons(MemoryWriteInt(parameter.Reference()));
			
				case MetadataType.String:
					return MemoryWriteComplexInt(parameter.Reference().NotEqual(Null()).Conditional(DataPtrFor(parameter.Name), 0.ToExpression()));

				case MetadataType.Int64:
				case MetadataType.UInt64:
					return MemoryWriteInt64();
				
				case MetadataType.Char:
					return Cons(MemoryWriteInt(parameter.Reference()));
				
				case MetadataType.Boolean:
					return MemoryWriteComplexInt(parameter.Reference().Conditional(1.ToExpression(), 0.ToExpression()));
				
				case MetadataType.Single:
					return Cons(MemoryWriteFloat(parameter.Reference()));
			
				case MetadataType.ValueType:
					if (type.IsEnum())
						return MemoryWriteEnum(parameter.Reference());

					if (IsTypeMatchTargetWeightMask(type))
						return MemoryWriteDataPtrFor(parameter);

					return null;
				
				case MetadataType.Object:
				case MetadataType.Class:
					return MemoryWriteReference(parameter.Reference(), type);

				case MetadataType.Array:
				case MetadataType.ByReference:
					return MemoryWriteDataPtrFor(parameter);
							
				default:
					throw Errors.NotSupported(parameter, "Marshalling for " + type.MetadataType);
			}
		}

		IEnumerable<Statement> MemoryWriteDataPtrFor(ParameterDeclaration parameter)
		{
			return Cons(MemoryWriteInt(DataPtrFor(parameter.Name)));
		}

		Statement MemoryWriteFloat(Expression expression)
		{
			return UppReplaceMemoryBuilder.FloatWrite(expression);
		}

		Statement MemoryWriteInt(Expression expression)
		{
			return UppReplaceMemoryBuilder.IntWrite(expression);
		}

		IEnumerable<Statement> MemoryWriteInt64()
		{
			yield return MemoryWriteInt(0.ToExpression());
			yield return MemoryWriteInt(0.ToExpression());
		}

		/// <summary>
		/// The native function is found on UnityNative by the method's icall name and receives only
		/// argsPtr; its result is read back from the registers.
		/// </summary>
		Statement ExternInvocation()
		{
			return UnityNative(NativeMethodName())
				.Invoke(ArgsPtrVariableName.ToIdentifier())
				.ToStatement();
		}

		string NativeMethodName()
		{
			return ICallNamingConventions.ICallNameFor(MethodDefinition);
		}

		public static FilteringResult Filter(MethodDefinition method)
		{
            // Refuses instance methods of structs first, then accepts Animator's MatchTarget and
            // INTERNAL_CALL_MatchTarget without checking their parameters or return type.
            if (method.DeclaringType.IsValueType && !method.IsStatic)
                return FilteringResult.Refused("it's an extern instance method of a struct");

		    if (method.DeclaringType.FullName == "UnityEngine.Animator")
		    {
                if (method.Name == "MatchTarget" || method.Name == "INTERNAL_CALL_MatchTarget")
                    return FilteringResult.Accepted;
		    }

		    // Parameters are checked in declaration order, and the first refused result stops the
		    // filter; the return type is checked only after the parameters.
		    var filteringResult = method.Parameters.Select(FilterParameter).FirstOrDefault(r => !r.HasBeenAccepted);

			if (!filteringResult.HasBeenAccepted)
				return filteringResult;

			return FilterReturnType(method);
		}

		static FilteringResult FilterReturnType(MethodDefinition method)
		{
			return IsSupportedReturnType(method.ReturnType);
		}

		/// <summary>
		/// Enums are accepted directly, while other structs and arrays are left to
		/// MarshallingSupport; any type not listed is refused.
		/// </summary>
		static FilteringResult IsSupportedReturnType(TypeReference returnType)
		{
			switch (returnType.MetadataType)
			{
				case MetadataType.Void:
				/* Boolean */
				case MetadataType.Boolean:
				/* Integers */
				case MetadataType.Char:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
				/* Floats */
				case MetadataType.Single:
				case MetadataType.Double:
				/* Strings */
				case MetadataType.String:
				case MetadataType.Object:
				case MetadataType.Class:
					return FilteringResult.Accepted;

				case MetadataType.ValueType:
					return returnType.IsEnum() ? FilteringResult.Accepted : MarshallingSupport.Filter(returnType);
				
				case MetadataType.Array:
                    return MarshallingSupport.FilterArrayType((ArrayType)returnType);
				}
			
			return FilteringResult.Refused("of its return type");
		}

		/// <summary>
		/// Structs passed by value are refused unless they are enums or MatchTargetWeightMask.
		/// By-ref parameters are judged by their element type, and arrays by MarshallingSupport.
		/// </summary>
		static FilteringResult FilterParameter(ParameterDefinition parameter)
		{
			var type = parameter.ParameterType;

			switch (type.MetadataType)
			{
				/* Boolean */
				case MetadataType.Boolean:
				/* Integers */
				case MetadataType.Char:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.IntPtr:
				/* Floats */
				case MetadataType.Single:
				/* Strings */
				case MetadataType.String:					
				case MetadataType.Object:
				case MetadataType.Class:
					return FilteringResult.Accepted;

				case MetadataType.ValueType:
					return type.IsEnum() || IsTypeMatchTargetWeightMask(type) ? FilteringResult.Accepted :
						FilteringResult.Refused("of icall parameter {0} (it's a struct passed by value)", parameter.Name);
								
				/* Byrefs */
				case MetadataType.ByReference:
					return MarshallingSupport.Filter(ElementType.For(type));
			
				case MetadataType.Array:
                    return MarshallingSupport.FilterArrayType((ArrayType)type);
			}

			return FilteringResult.Refused("of icall parameter type '{0}'", type);
		}

		/// <summary>
		/// Matched by full name. This is the only non-enum struct accepted by value, and it is
		/// passed as a pointer to its marshalled copy.
		/// </summary>
		static bool IsTypeMatchTargetWeightMask(TypeReference parameterType)
		{
			return parameterType.FullName == "UnityEngine.MatchTargetWeightMask";
		}
				
	}
}
