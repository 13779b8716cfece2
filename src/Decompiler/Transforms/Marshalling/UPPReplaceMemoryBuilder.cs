/*
 * Builds ActionScript AST calls to read and write methods on upp.UPPReplace, each addressed as the
 * pointer variable plus a running offset. The offset has two parts: an int that each call advances
 * by its fixed byte size, and a list of expressions for sizes known only as expressions. Each call
 * captures the offset as it is when the call is built and then advances it, so the order of calls
 * fixes the memory layout. Reset clears both parts, and PtrVariableIncrement folds the offset into
 * the pointer and then resets.
 */
using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal class UPPReplaceMemoryBuilder
	{
		private int _currentOffset;
		private readonly string _ptrVariableName;
		private readonly List<Expression> _incrementExpressions = new List<Expression>();

		public UPPReplaceMemoryBuilder(string ptrVariableName)
		{
			_ptrVariableName = ptrVariableName;
		}

		public void Reset()
		{
			_currentOffset = 0;
			_incrementExpressions.Clear();
		}

		public Expression CurrentOffset
		{
			get 
			{
				// The stored expressions are cloned on each use so the same size node can appear
				// in many generated addresses. For example, with one stored expression e and
				// offset 6, the result is e + 6.
				return _incrementExpressions.Count > 0
					? _incrementExpressions.CloneAll().Sum().Plus(_currentOffset)
					: _currentOffset.ToExpression();
			}
		}

		public bool HasOutstandingPtrIncrement
		{
			// When nothing has been added, PtrPlusOffset emits the bare pointer instead of pointer
			// + 0.
			get { return _incrementExpressions.Count > 0 || _currentOffset > 0; }
		}

		public Statement ByteWrite(Expression value)
		{
			return InvocationOf("writeByte", value, 1);
		}

		public Statement IntWrite(Expression value)
		{
			return InvocationOf("writeInt", value, 4);
		}

		public Statement ShortWrite(Expression value)
		{
			return InvocationOf("writeShort", value, 2);
		}

		/// <summary>
		/// Passes a size of 0, so the next access reuses the same address.
		/// </summary>
		public Statement IntWriteWithoutOffsetIncrement(Expression value)
		{
			return InvocationOf("writeInt", value, 0);
		}

		public Statement FloatWrite(Expression value)
		{
			return InvocationOf("writeFloat", value, 4);
		}

		public Statement DoubleWrite(Expression value)
		{
			return InvocationOf("writeDouble", value, 8);
		}

		public Expression ByteRead()
		{
			return InvocationOf("readByte", 1);
		}

		public Expression ShortRead()
		{
			return InvocationOf("readShort", 2);
		}

		public Expression IntRead()
		{
			return InvocationOf("readInt", 4);
		}

		public Expression FloatRead()
		{
			return InvocationOf("readFloat", 4);
		}

		
		public Expression DoubleRead()
		{
			return InvocationOf("readDouble", 8);
		}

		/// <summary>
		/// The address is taken before the advance. For example, writeInt at offset 0 targets the
		/// bare pointer and leaves the offset at 4.
		/// </summary>
		private Statement InvocationOf(string methodName, Expression arg, int argSize)
		{
			var upReplaceMethodCall = UPPReplaceType().Invoke(methodName, arg, PtrPlusOffset());
			_currentOffset += argSize;
			return upReplaceMethodCall.ToStatement();
		}

		private InvocationExpression InvocationOf(string methodName, int argSize)
		{
			var upReplaceMethodCall = UPPReplaceType().Invoke(methodName, PtrPlusOffset());
			_currentOffset += argSize;
			return upReplaceMethodCall;
		}

		private static AstType UPPReplaceType()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("upp", "UPPReplace", false);
		}

		public Expression PtrPlusOffset()
		{
			return HasOutstandingPtrIncrement ? Ptr().Plus(CurrentOffset) : Ptr();
		}

		public IdentifierExpression Ptr()
		{
			return _ptrVariableName.ToIdentifier();
		}

		/// <summary>
		/// For example, after 12 bytes of writes this emits pointer += 12, and later addresses
		/// start again from the bare pointer.
		/// </summary>
		public Expression PtrVariableIncrement()
		{
			var expression = Ptr().PlusAssign(CurrentOffset);
			Reset();
			return expression;
		}

		public void IncrementOffsetBy(Expression expression)
		{
			_incrementExpressions.Add(expression);
		}

		public void IncrementOffsetBy(int offset)
		{
			_currentOffset += offset;
		}

		public void IncrementOffsetByPointerSize()
		{
			IncrementOffsetBy(4);
		}
	}
}
