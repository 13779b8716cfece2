/*
 * Generates ActionScript syntax-tree statements that move values between managed objects and a
 * native heap, writing through a memory builder and reading arrays back from a pointer. Subclasses
 * supply the default memory builder and a source of unique variable names, and every temporary
 * declared here draws a fresh name from that source. Object references cross as integer ids from
 * UnityNative.marshallmap, strings as pointers, and structs through their own UnmarshalFrom call.
 * ArrayUnmarshallingFor is the main read path: it reads a count header, creates the array, fills
 * it, then stores the original pointer at a stack slot and frees that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using cil2as.Decompiler.Services;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using cil2as.Extensions;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal abstract class MarshallingBuilderBase
	{
		/// <summary>
		/// Supplies the int and single AST types used for every temporary this class declares.
		/// </summary>
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		/// <summary>
		/// Builder used by the plain write helpers such as MemoryWriteComplexInt; the *Using
		/// variants take one explicitly instead.
		/// </summary>
		protected abstract UPPReplaceMemoryBuilder UppReplaceMemoryBuilder { get; }
		/// <summary>
		/// Must return a distinct name on each call, since counters, pointers and size temporaries
		/// all rely on it to avoid clashing declarations.
		/// </summary>
		protected abstract string UniqueVariableName();

		protected MarshallingBuilderBase(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		protected VariableDeclarationStatement IntVariableDeclaration(string name, Expression initializer = null)
		{
			return VariableDeclaration(_primitiveTypeBuilder.Int(), name, initializer);
		}

		protected static VariableDeclarationStatement VariableDeclaration(AstType type, string name, Expression initializer = null)
		{
			return new VariableDeclarationStatement(type, name, initializer);
		}

		/// <summary>
		/// Writes an object reference as its marshall-map id, so the native side receives an int
		/// rather than the object.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteReference(Expression reference, TypeReference referenceType)
		{
			return MemoryWriteComplexInt(MarshallMapGetId(reference, referenceType));
		}

		/// <summary>
		/// For a corlib system type the id is taken for the result of GetClass on the expression,
		/// not for the expression itself.
		/// </summary>
		protected static Expression MarshallMapGetId(Expression expression, TypeReference expressionType)
		{
			var target = Corlib.IsSystemType(expressionType) ? expression.Invoke("GetClass") : expression;
			return UnityNativeMarshallMap("getIdForObject", target);
		}

		protected IEnumerable<Statement> MemoryWriteComplexInt(Expression expression)
		{
			return MemoryWriteComplexIntUsing(UppReplaceMemoryBuilder, expression);
		}

		protected IEnumerable<Statement> MemoryWriteComplexFloatUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Single(), builder.FloatWrite);
		}

		protected IEnumerable<Statement> MemoryWriteComplexIntUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.IntWrite);
		}

		protected IEnumerable<Statement> MemoryWriteComplexByteUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			// Bytes are held in an int-typed temporary; only the write call differs from the int
			// case.
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.ByteWrite);
		}

		/// <summary>
		/// Yields two statements: a temporary of the given type initialised to the value, then the
		/// write of that temporary's reference, so the expression is evaluated once, before the
		/// write.
		/// </summary>
		private IEnumerable<Statement> MemoryComplexWrite(Expression expression, AstType type, Func<Expression, Statement> write)
		{
			var idVar = UniqueVariableDeclarationOf(type, expression);

			yield return idVar;

			yield return write(idVar.Reference());
		}

		protected VariableDeclarationStatement UniqueIntVariableInitializedTo(Expression initializer)
		{
			return IntVariableDeclaration(UniqueVariableName(), initializer);
		}

		protected VariableDeclarationStatement UniqueVariableDeclarationOf(AstType type, Expression initializer)
		{
			return VariableDeclaration(type, UniqueVariableName(), initializer);
		}

		protected static InvocationExpression MarshallMapGetOb(Expression expression)
		{
			return UnityNativeMarshallMap("getObjectWithId", expression);
		}

		private static InvocationExpression UnityNativeMarshallMap(string methodName, Expression reference)
		{
			return UnityNative("marshallmap").Invoke(methodName, reference);
		}

		/// <summary>
		/// Every native facility used here (heap, free, marshallmap, currentSP,
		/// get_string_from_ptr) is reached as a member of this class.
		/// </summary>
		public static MemberReferenceExpression UnityNative(string memberName)
		{
			return AstTypeFor("com.unity", "UnityNative").Member(memberName);
		}

		private static AstType AstTypeFor(string @namespace, string name)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, name, false);
		}

		protected static InvocationExpression UnityNativeFree(Expression e)
		{
			return UnityNative("free").Invoke(e);
		}

		/// <summary>
		/// Parameter data gives the identifier data_ptr.
		/// </summary>
		protected static Expression DataPtrFor(string parameterName)
		{
			return DataPtrVariableNameFor(parameterName).ToIdentifier();
		}

		protected static string DataPtrVariableNameFor(string parameterName)
		{
			return parameterName + "_ptr";
		}

		protected VariableDeclarationStatement LengthInBytesVariableDeclarationFor(ParameterDeclaration parameter, Expression initializer)
		{
			return LengthInBytesVariableDeclarationFor(parameter.Name, initializer);
		}

		protected VariableDeclarationStatement LengthInBytesVariableDeclarationFor(string parameterName, Expression initializer)
		{
			return IntVariableDeclaration(LengthInBytesVariableNameFor(parameterName), initializer);
		}

		/// <summary>
		/// Parameter data gives data_lengthInBytes.
		/// </summary>
		protected static string LengthInBytesVariableNameFor(string name)
		{
			return name + "_lengthInBytes";
		}

		protected static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		protected static Expression GetStringFromPtr(Expression ptr)
		{
			return UnityNative("get_string_from_ptr").Invoke(ptr);
		}

		/// <summary>
		/// Emits the read of array[loopVariable] by element type: bytes, ints and floats read raw;
		/// classes read an id and look the object up in the marshall map with a cast; strings read
		/// a pointer and convert it; structs unmarshal themselves. Any other element type throws
		/// InvalidOperationException during generation.
		/// </summary>
		protected IEnumerable<Statement> ArrayElementUnmarshalling(UPPReplaceMemoryBuilder memoryBuilder, Expression array, Expression loopVariable, TypeReference arrayType, Expression sizeOfElementVariable)
		{
			var arrayElement = array.Indexer(loopVariable);
			var elementType = ElementType.For(arrayType);
			switch (elementType.MetadataType)
			{
				case MetadataType.Byte:
					yield return Assignment(arrayElement, memoryBuilder.ByteRead());
					break;
				case MetadataType.Int32:
					yield return Assignment(arrayElement, memoryBuilder.IntRead());
					break;
				case MetadataType.Single:
					yield return Assignment(arrayElement, memoryBuilder.FloatRead());
					break;
				case MetadataType.Class:
					yield return Assignment(arrayElement, MarshallMapGetOb(memoryBuilder.IntRead()).CastTo(elementType));
					break;
				case MetadataType.ValueType:
					// Structs advance the pointer themselves by sizeOfElementVariable, which
					// SizeOfElementVariable provides only for value-type elements.
					foreach (var stmt in ValueTypeArrayElementUnmarshalling(memoryBuilder, arrayElement, sizeOfElementVariable))
						yield return stmt;
					break;
				case MetadataType.String:
					yield return Assignment(arrayElement, GetStringFromPtr(memoryBuilder.IntRead()));
					break;
				default:
					throw new InvalidOperationException();
			}
		}

		private IEnumerable<Statement> ValueTypeArrayElementUnmarshalling(
			UPPReplaceMemoryBuilder memoryBuilder,
			IndexerExpression arrayElement,
			Expression sizeOfElementVariable
		)
		{
			yield return StructMarshallingInvocation(arrayElement, "UnmarshalFrom", memoryBuilder).ToStatement();
			yield return PtrIncrementByExpression(memoryBuilder, sizeOfElementVariable);
		}

		private static Statement Assignment(Expression lhs, Expression rhs)
		{
			return lhs.Assign(rhs).ToStatement();
		}

		protected static Statement PtrIncrementByExpression(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			// The size expression is shared across calls and a syntax node can have only one
			// parent, so each use gets a clone.
			return builder.Ptr().PlusAssign(expression.Clone()).ToStatement();
		}

		protected static InvocationExpression StructMarshallingInvocation(Expression expression, string methodName, UPPReplaceMemoryBuilder builder)
		{
			return expression.Invoke(methodName, builder.Ptr());
		}

		/// <summary>
		/// Builds for (i = 0; i &lt; arrayLength; i++) with a freshly named counter;
		/// elementMarshalling turns the counter reference into the body statements for one element.
		/// </summary>
		protected ForStatement ArrayMarshallingLoop(UPPReplaceMemoryBuilder builder, Expression array, Expression arrayLength, Func<Expression, IEnumerable<Statement>> elementMarshalling)
		{
			var counterVar = UniqueIntVariableInitializedTo(0.ToExpression());

			var loopBody = new BlockStatement();
			loopBody.AddRange(elementMarshalling(counterVar.Reference()));

			// If the element reads left a pointer advance pending in the builder, the increment is
			// appended so each iteration steps past its element.
			if (builder.HasOutstandingPtrIncrement)
			{
				loopBody.Add(builder.PtrVariableIncrement());
			}

			return new ForStatement
			{
				Initializers = { counterVar },
				Condition = counterVar.Reference().LessThan(arrayLength),
				Iterators = { counterVar.Reference().PostIncrement().ToStatement() },
				EmbeddedStatement = loopBody
			};
		}

		/// <summary>
		/// The source pointer is copied into a second, running variable that the reads advance, so
		/// the original value stays available for the final write to the stack slot. If the pointer
		/// is 0, nothing inside the if runs and array is not assigned.
		/// </summary>
		protected Statement[] ArrayUnmarshallingFor(Expression arrayPtrSource, Expression array, ArrayType arrayType)
		{
			var arrayPtr = UniqueIntVariableInitializedTo(arrayPtrSource);

			var arrayPtrVariable = UniqueIntVariableInitializedTo(arrayPtr.Reference());

			var memoryBuilder = new UPPReplaceMemoryBuilder(arrayPtrVariable.VariableName());

			// The first int at the pointer is the element count; the PtrVariableIncrement that
			// opens the statements moves past it before element reads begin. Its name derives from
			// the running pointer's unique name.
			var countVar = IntVariableDeclaration(arrayPtrVariable.VariableName() + "_elementCount", memoryBuilder.IntRead());

			// Scratch slot four bytes below the current stack pointer; the original array pointer
			// is written there and that address is then passed to UnityNative.free.
			var sourceVar = UniqueIntVariableInitializedTo(CurrentStackPointer().Minus(4));

			var variableInitializers = new List<Statement> { countVar };

			// For struct elements this appends a size temporary to variableInitializers and
			// returns its reference; otherwise it returns null.
			var sizeOfElementVariable = SizeOfElementVariable(arrayType, variableInitializers);

			// Order matters: skip the count, create an array of count elements, fill it, then
			// write and free the stack slot. Byte arrays are copied in one call from the heap
			// instead of an element loop.
			var statements = new[]
			{
				memoryBuilder.PtrVariableIncrement().ToStatement(),
				
				Assignment(
					array, 
					new ArrayCreateExpression
					{
						Type = AstTypeFor(arrayType.ElementType),
						Arguments = { countVar.Reference() } 
					}.WithTypeInformation(arrayType)
				),
				
				arrayType.IsByteArray() 
				? ReadBytesFromHeap(array.Clone(), arrayPtrVariable.Reference(), countVar.Reference())
				: ArrayMarshallingLoop(
					memoryBuilder, 
					array.Clone(), 
					countVar.Reference(),
					(loopVariable) => ArrayElementUnmarshalling(memoryBuilder, array.Clone(), loopVariable, arrayType, sizeOfElementVariable)),
				
				sourceVar,

				new UPPReplaceMemoryBuilder(sourceVar.VariableName()).IntWrite(arrayPtr.Reference()),

				UnityNativeFree(sourceVar.Reference()).ToStatement()
			};

			// Both pointer declarations stay outside the zero check, while the count and size
			// initializers run inside it, ahead of the statements, so the count is read only from
			// a non-zero pointer.
			return new Statement[]
			{
				arrayPtr,
				arrayPtrVariable,
				new IfElseStatement
				{
					Condition = arrayPtrVariable.Reference().NotEqual(0.ToExpression()),
					TrueStatement = Block(variableInitializers.Concat(statements))
				}
			};
		}

		protected Expression SizeOfElementVariable(ArrayType arrayType, List<Statement> variableInitializers)
		{
			Expression sizeOfElementVariable = null;
			// Only a ValueType element gets a size temporary, taken from
			// StructMarshallingNodeBuilder.SizeOf.
			if (arrayType.ElementType.MetadataType == MetadataType.ValueType)
			{
				var sizeOfElementInitializer = UniqueIntVariableInitializedTo(StructMarshallingNodeBuilder.SizeOf(arrayType.ElementType));
				variableInitializers.Add(sizeOfElementInitializer);
				sizeOfElementVariable = sizeOfElementInitializer.Reference();
			}
			return sizeOfElementVariable;
		}

		/// <summary>
		/// Sets the heap position to the running pointer, then copies length bytes from the array's
		/// element storage starting at offset 0.
		/// </summary>
		protected Statement WriteBytesToHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			return new BlockStatement
			{
				UnityNative("heap").Member("position").Assign(arrayRunningPtr),
				UnityNative("heap").Invoke("writeBytes", array.Member("elements"), 0.ToExpression(), lengthVariable)
			};
		}

		/// <summary>
		/// Mirror of WriteBytesToHeap: the array's element storage takes length bytes from the heap
		/// starting at arrayRunningPtr.
		/// </summary>
		private Statement ReadBytesFromHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			return array.Member("elements").Invoke("writeBytes", UnityNative("heap"), arrayRunningPtr, lengthVariable).ToStatement();
		}

		/// <summary>
		/// Enums are written as their int value through a temporary.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteEnum(Expression enumExpression)
		{
			return MemoryWriteComplexInt(EnumMemberReferenceBuilder.Value(enumExpression));
		}

		protected static MemberReferenceExpression CurrentStackPointer()
		{
			return UnityNative("currentSP");
		}

		/// <summary>
		/// Accepts a mix of expressions, statements and statement sequences, turning expressions
		/// into expression statements; any other object, null included, throws ArgumentException.
		/// </summary>
		protected static Statement Block(params object[] objs)
		{
			var block = new BlockStatement();
			block.AddRange(objs.SelectMany(StatementsFrom));
			return block;
		}

		private static IEnumerable<Statement> StatementsFrom(object o)
		{
			var expr = o as Expression;
			if (expr != null)
				return Cons(expr.ToStatement());

			var stmt = o as Statement;
			if (stmt != null)
				return Cons(stmt);

			var stmts = o as IEnumerable<Statement>;
			if (stmts != null)
				return stmts;

			throw new ArgumentException(string.Format("Unsupported type {0}", o), "o");
		}

		/// <summary>
		/// Wraps one element as a lazily yielded single-item sequence.
		/// </summary>
		protected static IEnumerable<T> Cons<T>(T element)
		{
			yield return element;
		}
	}
}
