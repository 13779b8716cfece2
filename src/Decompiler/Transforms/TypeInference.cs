using System;
using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.ILAst;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Tells the Cecil type of an expression from what the node carries: its type information,
	/// the variable, field, property or method it stands for, the type it names, its literal value,
	/// or the declaration of the variable or parameter it refers to. Null when none of these tells.
	/// </summary>
	internal class TypeInference
	{
		readonly ITypeSystemProvider _typeSystemProvider;

		public TypeInference(ITypeSystemProvider typeSystemProvider)
		{
			_typeSystemProvider = typeSystemProvider;
		}

		/// <summary>
		/// Type information comes first, so a type a transform recorded on a node wins over the
		/// one its annotations would give.
		/// </summary>
		public TypeReference TypeOf(Expression expression)
		{
			var typeInformation = expression.Annotation<TypeInformation>();
			if (typeInformation != null && typeInformation.InferredType != null)
				return typeInformation.InferredType;

			var variable = expression.Annotation<ILVariable>();
			if (variable != null)
				return variable.Type;

			var field = expression.Annotation<FieldReference>();
			if (field != null)
				return MemberTypeOf(field.FieldType, field);

			var method = expression.Annotation<MethodReference>();
			var property = expression.Annotation<PropertyDefinition>();
			if (property != null)
				return MemberTypeOf(property.PropertyType, method);

			var @event = expression.Annotation<EventDefinition>();
			if (@event != null)
				return MemberTypeOf(@event.EventType, method);

			var objectCreation = expression as ObjectCreateExpression;
			if (objectCreation != null)
				return method != null ? method.DeclaringType : objectCreation.Type.OptionalTypeReference();

			if (method != null)
				return MemberTypeOf(method.ReturnType, method);

			return TypeFromNodeOf(expression);
		}

		public bool IsPrimitiveNumber(AstType type)
		{
			var typeReference = type.OptionalTypeReference();
			return typeReference != null && typeReference.IsPrimitiveNumber();
		}

		TypeReference TypeFromNodeOf(Expression expression)
		{
			var primitive = expression as PrimitiveExpression;
			if (primitive != null)
				return LiteralTypeOf(primitive.Value);

			var identifier = expression as IdentifierExpression;
			if (identifier != null)
				return DeclaredTypeOf(identifier);

			var cast = expression as CastExpression;
			if (cast != null)
				return cast.Type.OptionalTypeReference();

			var defaultValue = expression as DefaultValueExpression;
			if (defaultValue != null)
				return defaultValue.Type.OptionalTypeReference();

			var assignment = expression as AssignmentExpression;
			if (assignment != null)
				return TypeOf(assignment.Left);

			if (expression is ThisReferenceExpression)
				return TypeOfThis(expression);

			return null;
		}

		TypeReference LiteralTypeOf(object value)
		{
			if (value == null)
				return null;

			var typeSystem = _typeSystemProvider.TypeSystem;
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Boolean: return typeSystem.Boolean;
				case TypeCode.Char: return typeSystem.Char;
				case TypeCode.SByte: return typeSystem.SByte;
				case TypeCode.Byte: return typeSystem.Byte;
				case TypeCode.Int16: return typeSystem.Int16;
				case TypeCode.UInt16: return typeSystem.UInt16;
				case TypeCode.Int32: return typeSystem.Int32;
				case TypeCode.UInt32: return typeSystem.UInt32;
				case TypeCode.Int64: return typeSystem.Int64;
				case TypeCode.UInt64: return typeSystem.UInt64;
				case TypeCode.Single: return typeSystem.Single;
				case TypeCode.Double: return typeSystem.Double;
				case TypeCode.String: return typeSystem.String;
			}
			return _typeSystemProvider.TypeReferenceFor(value.GetType());
		}

		/// <summary>
		/// An identifier without annotations is looked up by name among the parameters and local
		/// variables of the member it is in; the first declaration of that name is taken.
		/// </summary>
		static TypeReference DeclaredTypeOf(IdentifierExpression identifier)
		{
			var member = identifier.Ancestors.OfType<EntityDeclaration>().FirstOrDefault();
			if (member == null)
				return null;

			var name = identifier.Identifier;
			var parameter = member.Descendants.OfType<ParameterDeclaration>().FirstOrDefault(p => p.Name == name);
			if (parameter != null)
				return DeclaredTypeOf(parameter);

			var variableDeclaration = member.Descendants.OfType<VariableDeclarationStatement>().FirstOrDefault(v => v.Variables.Any(i => i.Name == name));
			return variableDeclaration != null ? variableDeclaration.Type.OptionalTypeReference() : null;
		}

		static TypeReference DeclaredTypeOf(ParameterDeclaration parameter)
		{
			var definition = parameter.Annotation<ParameterDefinition>();
			return definition != null ? definition.ParameterType : parameter.Type.OptionalTypeReference();
		}

		static TypeReference TypeOfThis(Expression expression)
		{
			var typeDeclaration = expression.EnclosingType();
			return typeDeclaration != null ? typeDeclaration.Definition() : null;
		}

		/// <summary>
		/// A member reached through a generic instance gets the instance's type arguments in place
		/// of its type's and its method's generic parameters: a field of type T reached through
		/// Foo&lt;int&gt; has type int.
		/// </summary>
		static TypeReference MemberTypeOf(TypeReference type, MemberReference member)
		{
			if (member == null || !type.ReferencesGenericParameter())
				return type;
			return Substitute(type, member);
		}

		static TypeReference Substitute(TypeReference type, MemberReference member)
		{
			var genericParameter = type as GenericParameter;
			if (genericParameter != null)
				return TypeArgumentFor(genericParameter, member) ?? type;

			var arrayType = type as ArrayType;
			if (arrayType != null)
				return new ArrayType(Substitute(arrayType.ElementType, member), arrayType.Rank);

			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
			{
				var instance = new GenericInstanceType(genericInstance.ElementType);
				foreach (var argument in genericInstance.GenericArguments)
					instance.GenericArguments.Add(Substitute(argument, member));
				return instance;
			}

			return type;
		}

		static TypeReference TypeArgumentFor(GenericParameter genericParameter, MemberReference member)
		{
			if (genericParameter.Type == GenericParameterType.Method)
			{
				var methodInstance = member as GenericInstanceMethod;
				return methodInstance != null ? methodInstance.GenericArguments[genericParameter.Position] : null;
			}
			var typeInstance = member.DeclaringType as GenericInstanceType;
			return typeInstance != null ? typeInstance.GenericArguments[genericParameter.Position] : null;
		}
	}
}
