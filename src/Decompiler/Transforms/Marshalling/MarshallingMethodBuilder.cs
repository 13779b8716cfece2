/*
 * Generates the bodies of a MarshalTo and an UnmarshalFrom method for a struct. Each method takes
 * an int parameter named pointer and does one memory write or read per field, in field order. Both
 * methods share one UPPReplaceMemoryBuilder, whose running offset advances as each field's
 * statement is built, so a field's address depends on the fields before it. BuildMethod resets
 * that offset first. SizeOf reads the offset left by whichever method was built last, so it is
 * only meaningful after a build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using static cil2as.Decompiler.Transforms.ActionScriptAstNodeBuilder;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal class MarshallingMethodBuilder : MarshallingBuilderBase
	{
		public static class MethodNames
		{
			public const string MarshalTo = "MarshalTo";
			public const string UnmarshalFrom = "UnmarshalFrom";
		}

		private const string ParameterName = "pointer";

		private readonly FieldDeclaration[] _fields;
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		/// <summary>
		/// Set by BuildMethod and read by UniqueVariableName, so base-class helpers that need fresh
		/// variable names must only run while a method is being built.
		/// </summary>
		private MethodDeclaration _currentMethod;
		/// <summary>
		/// Holds the running offset for the method currently being built; every read or write
		/// helper below advances it as a side effect.
		/// </summary>
		private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ParameterName);

		public MarshallingMethodBuilder(IEnumerable<FieldDeclaration> fields, PrimitiveTypeBuilder primitiveTypeBuilder)
			: base(primitiveTypeBuilder)
		{
			_fields = fields.ToArray();
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public MethodDeclaration BuildMarshalTo()
		{
			return BuildMethod(MethodNames.MarshalTo, MemoryWriteForField);
		}

		public MethodDeclaration BuildUnmarshalFrom()
		{
			return BuildMethod(MethodNames.UnmarshalFrom, MemoryReadForField);
		}

		/// <summary>
		/// If any field produces a ThrowStatement, the body becomes only the first such throw and
		/// all other field statements are dropped. For example, fields int and long give a body
		/// that just throws, because long falls to the default case.
		/// </summary>
		private MethodDeclaration BuildMethod(string methodName, Func<FieldDeclaration, Statement> fieldMarshallingFor)
		{
			_uppReplaceMemoryBuilder.Reset();
			_currentMethod = NewPublicVoidMethod(methodName);

			// ToList runs each field's builder immediately and in declaration order, which the
			// shared offset depends on; a lazy sequence would defer or repeat the offset updates.
			var statements = _fields.Select(fieldMarshallingFor).ToList();
			var unsupportedFieldThrow = statements.OfType<ThrowStatement>().FirstOrDefault();
			if (unsupportedFieldThrow != null)
				_currentMethod.Body.Add(unsupportedFieldThrow);
			else
				_currentMethod.Body.AddRange(statements);
			
			return _currentMethod;
		}

		/// <summary>
		/// Picks a write by the field's metadata type. Char and Byte take 1 byte, Int16 and UInt16
		/// take 2, Int32, UInt32, IntPtr and Single take 4, and Double takes 8. Boolean is stored
		/// as the int 1 or 0, and a string is stored as the int that strToPtr returns. Enums and
		/// classes go through base-class helpers.
		/// </summary>
		private Statement MemoryWriteForField(FieldDeclaration field)
		{
			var fieldType = TypeOf(field);
			switch (fieldType.MetadataType)
			{
			  case MetadataType.Char:
				return _uppReplaceMemoryBuilder.ByteWrite(field.Reference());
			  case MetadataType.Boolean:
				return BlockFor(MemoryWriteComplexInt(field.Reference().Conditional(1.ToExpression(), 0.ToExpression())));
			  case MetadataType.Single:
				return _uppReplaceMemoryBuilder.FloatWrite(field.Reference());
			  case MetadataType.Double:
				return _uppReplaceMemoryBuilder.DoubleWrite(field.Reference());
			  case MetadataType.Int32:
			  case MetadataType.UInt32:
			  case MetadataType.IntPtr:
				return _uppReplaceMemoryBuilder.IntWrite(field.Reference());
			  case MetadataType.Int16:
			  case MetadataType.UInt16:
				return _uppReplaceMemoryBuilder.ShortWrite(field.Reference());
			  case MetadataType.Byte:
				return _uppReplaceMemoryBuilder.ByteWrite(field.Reference());
			  case MetadataType.ValueType:
				if (field.ReturnType.IsEnum())
					return BlockFor(MemoryWriteEnum(field.Reference()));
				// A nested struct writes itself through its own MarshalTo at the current address;
				// this builder only skips over its bytes afterwards.
				var fieldMarshalCall = field.Invoke(MethodNames.MarshalTo, _uppReplaceMemoryBuilder.PtrPlusOffset()).ToStatement();
				// The nested size is added as an expression, not a number, so every later address
				// and SizeOf become sums that include that struct's size.
				IncrementOffsetBySizeOf(field.ReturnType);
				return fieldMarshalCall;
			  case MetadataType.Class:
				return BlockFor(MemoryWriteReference(field.Reference(), fieldType));
			  case MetadataType.String:
				return BlockFor(MemoryWriteComplexInt(UnityNative("strToPtr").Invoke(field.Reference())));
			  default:
				// An unsupported type returns a throw statement instead of raising an exception,
				// which lets BuildMethod replace the whole body with it.
				return ThrowError(UnsupportedFieldMessageFor(field).ToExpression());
			}
		}

		/// <summary>
		/// Array fields need several statements, so they get a block built by the base class from
		/// an int read at the current offset; every other type becomes a single assignment or call.
		/// </summary>
		private Statement MemoryReadForField(FieldDeclaration field)
		{
			var fieldType = TypeOf(field);
			return fieldType.MetadataType == MetadataType.Array 
				? ArrayUnmarshallingFor(field, fieldType) 
				: MemoryReadExpressionFor(field, fieldType).ToStatement();
		}

		private static TypeReference TypeOf(FieldDeclaration field)
		{
			return field.Definition().FieldType;
		}

		private Statement ArrayUnmarshallingFor(FieldDeclaration field, TypeReference fieldType)
		{
			return BlockFor(ArrayUnmarshallingFor(_uppReplaceMemoryBuilder.IntRead(), field.Reference(), (ArrayType)fieldType));
		}

		/// <summary>
		/// Mirrors MemoryWriteForField type by type, so reads consume the same byte counts as the
		/// writes. Unlike the write side, an unsupported type raises NotSupported at build time,
		/// which aborts UnmarshalFrom generation.
		/// </summary>
		private Expression MemoryReadExpressionFor(FieldDeclaration field, TypeReference fieldType)
		{
			switch (fieldType.MetadataType)
			{
				case MetadataType.Char:
					return field.Assign(_uppReplaceMemoryBuilder.ByteRead());
				case MetadataType.Boolean:
					// Any nonzero int reads back as true, matching the 1 or 0 written for
					// booleans.
					return field.Assign(_uppReplaceMemoryBuilder.IntRead().NotEqual(0.ToExpression()));
				case MetadataType.Single:
					return field.Assign(_uppReplaceMemoryBuilder.FloatRead());
				case MetadataType.Double:
					return field.Assign(_uppReplaceMemoryBuilder.DoubleRead());
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
					return field.Assign(_uppReplaceMemoryBuilder.IntRead());
				case MetadataType.Int16:
				case MetadataType.UInt16:
					return field.Assign(_uppReplaceMemoryBuilder.ShortRead());
				case MetadataType.Byte:
					return field.Assign(_uppReplaceMemoryBuilder.ByteRead());
				case MetadataType.ValueType:
					if (field.ReturnType.IsEnum())
						return field.Assign(EnumMemberReferenceBuilder.ValueOf(field.ReturnType.Clone(), _uppReplaceMemoryBuilder.IntRead()));
					var fieldMarshalCall = field.Invoke(MethodNames.UnmarshalFrom, _uppReplaceMemoryBuilder.PtrPlusOffset());
					IncrementOffsetBySizeOf(field.ReturnType);
					return fieldMarshalCall;
				case MetadataType.Class:
					return field.Assign(MarshallMapGetOb(_uppReplaceMemoryBuilder.IntRead()));
				case MetadataType.String:
					return field.Assign(UnityNative("strFromPtr").Invoke(_uppReplaceMemoryBuilder.IntRead()));
				default:
					throw Errors.NotSupported(field, UnsupportedFieldMessageFor(field));
			}
		}

		private static string UnsupportedFieldMessageFor(FieldDeclaration field)
		{
			return string.Format("Marshalling for field of struct with type {0} is not supported ({1}.{2}).",
				TypeOf(field), field.DeclaringType().Name, field.FieldName());
		}

		private static Statement BlockFor(IEnumerable<Statement> statements)
		{
			return new BlockStatement().WithStatements(statements);
		}

		private MethodDeclaration NewPublicVoidMethod(string methodName)
		{
			// The parameter name is the same constant the memory builder was given, so every
			// generated read and write refers to this parameter.
			return NewPublicMethod(methodName, Int(), ParameterName, new BlockStatement(), Void());
		}

		protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
		{
			get { return _uppReplaceMemoryBuilder; }
		}

		protected override string UniqueVariableName()
		{
			return _currentMethod.UniqueName();
		}

		private void IncrementOffsetBySizeOf(AstType valueType)
		{
			_uppReplaceMemoryBuilder.IncrementOffsetBy(StructMarshallingNodeBuilder.SizeOf(valueType));
		}

		private AstType Void()
		{
			return _primitiveTypeBuilder.Void();
		}

		private AstType Int()
		{
			return _primitiveTypeBuilder.Int();
		}

		/// <summary>
		/// Emits a public const int whose value is the builder's current offset. For example, int,
		/// short and double fields give 4 + 2 + 8 = 14. With fields int, a nested struct and then
		/// byte, the value is the nested struct's size expression plus 5.
		/// </summary>
		public EntityDeclaration SizeOf()
		{
			return new FieldDeclaration
			{
				Variables = { new VariableInitializer("SizeOf", _uppReplaceMemoryBuilder.CurrentOffset) },
				ReturnType = Int(),
				Modifiers = Modifiers.Public | Modifiers.Const
			};
		}
	}
}
