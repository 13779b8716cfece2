/*
 * Wraps another filter and accepts members automatically when their signatures and bodies use only
 * supported types. A method is checked by its return type, then its parameter types. An internal
 * call is then handed to ExternMethodBodyBuilder; any other method is checked through every member
 * definition its IL operands reference, recursively. Fields are checked by field type, and types
 * by their kind. An automatic acceptance is passed to the vetoer for the final word. A refusal is
 * offered to the wrapped filter, and the reasons are merged when both refuse. A stack of the
 * methods under check keeps reference cycles from recursing forever.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using MethodDefinition = Mono.Cecil.MethodDefinition;
namespace cil2as.Configuration
{

	internal class AutoMemberDefinitionFilter : MemberDefinitionFilterDecorator
	{
		/// <summary>
		/// Consulted only for members the automatic checks accepted; its verdict replaces that
		/// acceptance.
		/// </summary>
		private readonly IMemberDefinitionFilter _vetoer;
		private static readonly IMemberDefinition[] NoDefinitions = new IMemberDefinition[0];
		/// <summary>
		/// Holds the chain of methods whose references are being checked right now, shared across
		/// the recursive Filter calls.
		/// </summary>
		private readonly Stack<IMemberDefinition> _referencePath = new Stack<IMemberDefinition>();

		public AutoMemberDefinitionFilter(IMemberDefinitionFilter @delegate, IMemberDefinitionFilter vetoer)
			: base(@delegate)
		{
			_vetoer = vetoer;
		}

		public override FilteringResult Filter(IMemberDefinition member)
		{
			var method = member as Mono.Cecil.MethodDefinition;
			if (method != null)
				return ComposeResult(FilterMethodDefinition(method), member);

			var field = member as FieldDefinition;
			if (field != null)
				return ComposeResult(FilterFieldType(field.FieldType), member);
			
			var type = member as TypeDefinition;
			if (type != null)
				return ComposeResult(FilterTypeDefinition(type), member);
			
			// Other member kinds, such as properties and events, skip the automatic checks and go
			// straight to the wrapped filter.
			return base.Filter(member);
		}

		private FilteringResult FilterFieldType(TypeReference fieldType)
		{
			var result = FilterTypeReference(fieldType);
			if (result.HasBeenAccepted)
				return result;
			return FilteringResult.Refused("of field type ({0})", result.Reason);
		}

		private FilteringResult ComposeResult(FilteringResult result, IMemberDefinition member)
		{
			if (result.HasBeenAccepted)
				return GiveChanceToVeto(member);
			var @base = base.Filter(member);
			if (@base.HasBeenAccepted)
				return @base;
			// A refusal that came back through the recursive Filter call may already end with the
			// wrapped filter's reason. For example, "it references 'X' which has been refused
			// because it has been blacklisted" against "it has been blacklisted" is returned as
			// is; otherwise both reasons are joined with "and".
			if (result.Reason.EndsWith(@base.Reason))
				return result;
			return FilteringResult.Refused("{0} and {1}", result.Reason, @base.Reason);
		}

		private FilteringResult GiveChanceToVeto(IMemberDefinition member)
		{
			return _vetoer.Filter(member);
		}

		private FilteringResult FilterMethodDefinition(MethodDefinition method)
		{
			// Constructors are not checked by return type, so only their parameters and body
			// count.
			if (method.IsConstructor == false)
			{
				var result = FilterTypeReference(method.ReturnType);
				if (result.HasBeenAccepted == false)
					return FilteringResult.Refused("of its return type ({0})", result.Reason);
			}
			var byParameters = FilterByParameters(method);
			if (byParameters.HasBeenAccepted == false)
				return byParameters;
			// An internal call has no IL body to inspect, so ExternMethodBodyBuilder decides
			// instead of the reference check.
			if (method.IsInternalCall)
			{
				return ExternMethodBodyBuilder.Filter(method);
			}
			return FilterByReferences(method);
		}

		private FilteringResult FilterByReferences(MethodDefinition method)
		{
			_referencePath.Push(method);
			try
			{
				// Methods already on the path are excluded, so A calling B calling A stops rather
				// than looping. FirstOrDefault is lazy, so checking stops at the first refused
				// reference. Each reference goes through the public Filter, so it is also composed
				// with the wrapped filter and the vetoer.
				var badReference = (from referencedDefinition in DefinitionsReferencedBy(method).Except(_referencePath)
									let result = Filter(referencedDefinition)
									select new { Definition = referencedDefinition, Result = result })
					.FirstOrDefault(r => r.Result.HasBeenAccepted == false);

				if (badReference == null)
					return FilteringResult.Accepted;
				return FilteringResult.Refused("it references '{0}' which has been refused because {1}", badReference.Definition, badReference.Result.Reason);
			}
			finally
			{
				// Popping in finally keeps the path correct even when a nested check throws.
				_referencePath.Pop();
			}
		}

		private static IEnumerable<IMemberDefinition> DefinitionsReferencedBy(MethodDefinition method)
		{
			// OfType keeps only operands that are member definitions. Operands that are mere
			// references, constants or branch targets are dropped.
			return method.HasBody ? (from instruction in method.Body.Instructions
									 select instruction.Operand).OfType<IMemberDefinition>() : NoDefinitions;
		}

		private FilteringResult FilterByParameters(MethodDefinition method)
		{
			foreach (var parameter in method.Parameters)
			{
				var result = FilterTypeReference(parameter.ParameterType);
				if (result.HasBeenAccepted == false)
					return FilteringResult.Refused("of the type of parameter '{0}' ({1})", parameter.Name, result.Reason);
			}
			return FilteringResult.Accepted;
		}

		/// <summary>
		/// Enums, value types, interfaces and base-less types are accepted before the attribute
		/// test. Only reference classes deriving from System.Attribute are refused.
		/// </summary>
		private static FilteringResult FilterTypeDefinition(TypeDefinition type)
		{
			if (type.IsEnum)
				return FilteringResult.Accepted;
			if (type.IsValueType)
				return FilteringResult.Accepted;
			if (type.IsInterface)
				return FilteringResult.Accepted;
			if (type.BaseType == null)
				return FilteringResult.Accepted;//<Module> and <PrivateImplentationDetails>
			if (IsAttribute(type))
				return FilteringResult.Refused("it's an attribute type");

			return FilteringResult.Accepted;
		}

		private static bool IsAttribute(TypeDefinition type)
		{
			var baseType = type.BaseType;
			if (baseType == null)
				return false;
			if (baseType.FullName == "System.Attribute")
				return true;
			// Walks up the base chain by resolving each base type. The walk ends with false once a
			// type with no base is reached.
			return IsAttribute(baseType.CheckedResolve());
		}

		/// <summary>
		/// Generic parameters pass unchecked. Arrays and by-ref types are unwrapped to their
		/// element type, so Decimal[] is refused just as Decimal is. Primitives and anything in
		/// mscorlib are accepted without resolving. Every other type is resolved and goes through
		/// the full Filter, including the wrapped filter and the vetoer.
		/// </summary>
		private FilteringResult FilterTypeReference(TypeReference type)
		{
			if (type.IsGenericParameter)
				return FilteringResult.Accepted;
			if (type.IsArray)
				return FilterTypeReference(type.GetElementType());
			if (type.IsByReference)
				return FilterTypeReference(type.GetElementType());
			if (type.FullName == "System.Decimal")
				return FilteringResult.Refused("Decimal is unsupported");
			if (type.IsPointer)
				return FilteringResult.Refused("Pointers are unsupported");
			if (type.IsPrimitive || type.Scope.Name == "mscorlib")
				return FilteringResult.Accepted;

			return Filter(type.CheckedResolve());
		}
	}
}
