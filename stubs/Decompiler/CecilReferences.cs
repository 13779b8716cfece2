// Part of the stand-in for the old ICSharpCode.Decompiler API (DecompilerContext, Ast, ILAst), which
// ICSharpCode.Decompiler 10.1 no longer has: turns 10.1's types, entities and IL instructions into
// the Mono.Cecil references the old decompiler annotated its syntax tree with.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.TypeSystem.Implementation;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ArrayType = Mono.Cecil.ArrayType;
using ByReferenceType = Mono.Cecil.ByReferenceType;
using PointerType = Mono.Cecil.PointerType;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Everything is taken from the module as it is: definitions by their metadata token, member
	/// references from the operand of the IL instruction that 10.1 decompiled, and types from the
	/// module's own type references where it has one.
	/// </summary>
	internal class CecilReferences
	{
		private readonly ModuleDefinition _module;
		private readonly Dictionary<string, ModuleDefinition> _modules = new Dictionary<string, ModuleDefinition>();
		private readonly Dictionary<IType, TypeReference> _types = new Dictionary<IType, TypeReference>();
		private readonly Dictionary<MethodDefinition, Dictionary<int, Instruction>> _instructions = new Dictionary<MethodDefinition, Dictionary<int, Instruction>>();
		private Dictionary<string, TypeReference> _moduleTypeReferences;

		public CecilReferences(ModuleDefinition module)
		{
			_module = module;
		}

		/// <summary>
		/// The Cecil definition of a type or member, looked up by its token in the module that
		/// defines it; null where that module cannot be found.
		/// </summary>
		public IMetadataTokenProvider DefinitionFor(IEntity entity)
		{
			var module = entity != null ? ModuleFor(entity.ParentModule) : null;
			if (module == null)
				return null;
			if (entity is IProperty || entity is IEvent)
				return PropertyOrEventFor(entity);
			return module.LookupToken(MetadataTokens.GetToken(entity.MetadataToken));
		}

		/// <summary>
		/// Cecil looks up no property or event by its token; their declaring type has them.
		/// </summary>
		private IMetadataTokenProvider PropertyOrEventFor(IEntity entity)
		{
			var type = DefinitionFor(entity.DeclaringTypeDefinition) as TypeDefinition;
			if (type == null)
				return null;
			var token = (uint) MetadataTokens.GetToken(entity.MetadataToken);
			var members = entity is IProperty ? type.Properties.Cast<IMetadataTokenProvider>() : type.Events;
			return members.FirstOrDefault(m => m.MetadataToken.ToUInt32() == token);
		}

		/// <summary>
		/// A method of this module as it is defined; a method of another module imported into this
		/// one.
		/// </summary>
		public MethodReference MethodReferenceFor(IMethod method)
		{
			var definition = DefinitionFor(method) as MethodDefinition;
			return definition == null || definition.Module == _module ? definition : _module.Import(definition);
		}

		/// <summary>
		/// The operand of the first IL instruction, within the ranges of the given decompiled
		/// instructions, that is a T named <paramref name="name"/> (or, being an explicit interface
		/// implementation, named after the interface and <paramref name="name"/>).
		/// </summary>
		public T OperandFor<T>(IEnumerable<ILInstruction> instructions, string name) where T : MemberReference
		{
			return instructions
				.SelectMany(CecilInstructionsOf)
				.Select(instruction => instruction.Operand as T)
				.FirstOrDefault(operand => operand != null && (operand.Name == name || operand.Name.EndsWith("." + name)));
		}

		public TypeReference TypeReferenceFor(IType type)
		{
			TypeReference reference;
			if (!_types.TryGetValue(type, out reference))
			{
				reference = NewTypeReferenceFor(type);
				_types.Add(type, reference);
			}
			return reference;
		}

		private TypeReference NewTypeReferenceFor(IType type)
		{
			switch (type.Kind)
			{
				case TypeKind.Array:
					var arrayType = (ICSharpCode.Decompiler.TypeSystem.ArrayType) type;
					return WithElementType(arrayType.ElementType, element => new ArrayType(element, arrayType.Dimensions));
				case TypeKind.ByReference:
					return WithElementType(((TypeWithElementType) type).ElementType, element => new ByReferenceType(element));
				case TypeKind.Pointer:
					return WithElementType(((TypeWithElementType) type).ElementType, element => new PointerType(element));
				case TypeKind.ModOpt:
				case TypeKind.ModReq:
					return TypeReferenceFor(((TypeWithElementType) type).ElementType);
				case TypeKind.TypeParameter:
					return GenericParameterFor((ITypeParameter) type);
				case TypeKind.Dynamic:
					return _module.TypeSystem.Object;
			}
			var parameterizedType = type as ParameterizedType;
			if (parameterizedType != null)
				return GenericInstanceTypeFor(parameterizedType);
			var definition = type.GetDefinition();
			return definition != null ? TypeReferenceFor(definition) : null;
		}

		private TypeReference WithElementType(IType elementType, System.Func<TypeReference, TypeReference> compose)
		{
			var element = TypeReferenceFor(elementType);
			return element != null ? compose(element) : null;
		}

		private TypeReference GenericInstanceTypeFor(ParameterizedType type)
		{
			var genericType = TypeReferenceFor(type.GenericType);
			var arguments = type.TypeArguments.Select(TypeReferenceFor).ToList();
			if (genericType == null || arguments.Contains(null))
				return null;

			var instance = new GenericInstanceType(genericType);
			foreach (var argument in arguments)
				instance.GenericArguments.Add(argument);
			return instance;
		}

		private TypeReference GenericParameterFor(ITypeParameter typeParameter)
		{
			var owner = DefinitionFor(typeParameter.Owner) as IGenericParameterProvider;
			return owner != null && typeParameter.Index < owner.GenericParameters.Count ? owner.GenericParameters[typeParameter.Index] : null;
		}

		/// <summary>
		/// Built-in types are the module's type system; a type of this module is its definition; any
		/// other type is the module's own reference to it, or else an imported one.
		/// </summary>
		private TypeReference TypeReferenceFor(ITypeDefinition definition)
		{
			var builtIn = BuiltInTypeFor(definition.KnownTypeCode);
			if (builtIn != null)
				return builtIn;

			var cecilDefinition = DefinitionFor(definition) as TypeDefinition;
			if (cecilDefinition == null || cecilDefinition.Module == _module)
				return cecilDefinition;

			TypeReference reference;
			if (!ModuleTypeReferences.TryGetValue(cecilDefinition.FullName, out reference))
				return _module.Import(cecilDefinition);

			reference.IsValueType = cecilDefinition.IsValueType;
			return reference;
		}

		private Dictionary<string, TypeReference> ModuleTypeReferences
		{
			get
			{
				if (_moduleTypeReferences == null)
				{
					_moduleTypeReferences = new Dictionary<string, TypeReference>();
					foreach (var reference in _module.GetTypeReferences())
						_moduleTypeReferences[reference.FullName] = reference;
				}
				return _moduleTypeReferences;
			}
		}

		private TypeReference BuiltInTypeFor(KnownTypeCode code)
		{
			var typeSystem = _module.TypeSystem;
			switch (code)
			{
				case KnownTypeCode.Object: return typeSystem.Object;
				case KnownTypeCode.Void: return typeSystem.Void;
				case KnownTypeCode.Boolean: return typeSystem.Boolean;
				case KnownTypeCode.Char: return typeSystem.Char;
				case KnownTypeCode.SByte: return typeSystem.SByte;
				case KnownTypeCode.Byte: return typeSystem.Byte;
				case KnownTypeCode.Int16: return typeSystem.Int16;
				case KnownTypeCode.UInt16: return typeSystem.UInt16;
				case KnownTypeCode.Int32: return typeSystem.Int32;
				case KnownTypeCode.UInt32: return typeSystem.UInt32;
				case KnownTypeCode.Int64: return typeSystem.Int64;
				case KnownTypeCode.UInt64: return typeSystem.UInt64;
				case KnownTypeCode.Single: return typeSystem.Single;
				case KnownTypeCode.Double: return typeSystem.Double;
				case KnownTypeCode.String: return typeSystem.String;
				case KnownTypeCode.IntPtr: return typeSystem.IntPtr;
				case KnownTypeCode.UIntPtr: return typeSystem.UIntPtr;
				case KnownTypeCode.TypedReference: return typeSystem.TypedReference;
				default: return null;
			}
		}

		/// <summary>
		/// Modules other than this one come from the Cecil module's own resolver.
		/// </summary>
		private ModuleDefinition ModuleFor(IModule module)
		{
			if (module == null)
				return null;
			if (module.AssemblyName == _module.Assembly.Name.Name)
				return _module;

			ModuleDefinition resolved;
			if (!_modules.TryGetValue(module.FullAssemblyName, out resolved))
			{
				resolved = ResolvedModuleFor(module.FullAssemblyName);
				_modules.Add(module.FullAssemblyName, resolved);
			}
			return resolved;
		}

		private ModuleDefinition ResolvedModuleFor(string fullAssemblyName)
		{
			try
			{
				return _module.AssemblyResolver.Resolve(AssemblyNameReference.Parse(fullAssemblyName)).MainModule;
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}

		/// <summary>
		/// The Cecil instructions covered by a decompiled instruction, in the body of the method it
		/// was decompiled from (a lambda's own method, for instance).
		/// </summary>
		private IEnumerable<Instruction> CecilInstructionsOf(ILInstruction instruction)
		{
			var function = FunctionOf(instruction);
			var method = function != null ? DefinitionFor(function.Method) as MethodDefinition : null;
			if (method == null || !method.HasBody)
				yield break;

			var instructionsByOffset = InstructionsByOffsetOf(method);
			foreach (var range in instruction.ILRanges)
			{
				for (var offset = range.Start; offset < range.End; offset++)
				{
					Instruction cecilInstruction;
					if (instructionsByOffset.TryGetValue(offset, out cecilInstruction))
						yield return cecilInstruction;
				}
			}
		}

		private static ILFunction FunctionOf(ILInstruction instruction)
		{
			var parent = instruction.Parent;
			while (parent != null && !(parent is ILFunction))
				parent = parent.Parent;
			return (ILFunction) parent;
		}

		private Dictionary<int, Instruction> InstructionsByOffsetOf(MethodDefinition method)
		{
			Dictionary<int, Instruction> instructions;
			if (!_instructions.TryGetValue(method, out instructions))
			{
				instructions = method.Body.Instructions.ToDictionary(i => i.Offset);
				_instructions.Add(method, instructions);
			}
			return instructions;
		}
	}
}
