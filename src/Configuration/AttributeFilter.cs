/*
 * Accepts a member when it carries a given attribute itself, or when its declaring type carries
 * that attribute with one array constructor argument whose strings list the member's name or
 * method signature. Property getters and setters are judged by their owning property rather than
 * by the accessor method. Each type's list of names is computed once and cached, including null
 * for types without a usable attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;
namespace cil2as.Configuration
{
	public class AttributeFilter : IMemberDefinitionFilter
	{
		private readonly TypeReference _attribute;
		private readonly FilteringResult _refusedResult;
		/// <summary>
		/// Null entries are cached too, so a type with no usable attribute is scanned only once.
		/// TryGetValue still returns true for them and hands back null.
		/// </summary>
		private readonly Dictionary<TypeDefinition, string[]> _attributeArgsCache = new Dictionary<TypeDefinition, string[]>();

		public AttributeFilter(TypeReference attribute)
		{
			_attribute = attribute;
			// The refusal text never varies for a given attribute, so it is formatted once and
			// reused.
			_refusedResult = FilteringResult.Refused("it hasn't been annotated with {0}", attribute);
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			var method = member as MethodDefinition;
			if (method != null)
				return FilterMethodDefinition(method);

			return FilterByAttribute(member);
		}

		private FilteringResult FilterMethodDefinition(MethodDefinition method)
		{
			// An accessor has no attribute of its own here; the property whose getter or setter is
			// this method is checked instead. First throws if no property of the declaring type
			// owns the accessor.
			if (method.IsGetter)
				return FilterByAttribute(method.DeclaringType.Properties.Where(a => a.GetMethod == method).First());
			if (method.IsSetter)
				return FilterByAttribute(method.DeclaringType.Properties.Where(a => a.SetMethod == method).First());
			return FilterByAttribute(method);
		}

		private FilteringResult FilterByAttribute(IMemberDefinition member)
		{
			if (ContainsAttribute(member) || IsContainedInDeclaringTypeAttribute(member))
				return FilteringResult.Accepted;
			return _refusedResult;
		}

		private bool IsContainedInDeclaringTypeAttribute(IMemberDefinition member)
		{
			var declaringType = member.DeclaringType;
			if (declaringType == null)
				return false;

			var args = AttributeArgsFor(declaringType);
			if (args == null)
				return false;
			// A plain name match covers every overload at once. For example, listing "Bar" on the
			// type accepts both Bar(int) and Bar(string).
			if (Array.IndexOf(args, member.Name) != -1)
				return true;

			var method = member as MethodDefinition;
			// Only methods get the second chance of matching by the full signature string.
			return method != null && args.Contains(method.Signature());
		}

		private string[] AttributeArgsFor(TypeDefinition type)
		{
			string[] value;
			if (_attributeArgsCache.TryGetValue(type, out value))
				return value;

			var args = ExtractAttributeArgsFrom(type);
			_attributeArgsCache.Add(type, args);
			return args;
		}

		private string[] ExtractAttributeArgsFrom(TypeDefinition type)
		{
			var attr = type.CustomAttributes.FirstOrDefault(a => a.AttributeType == _attribute);
			if (attr == null)
				return null;

			// Only the form with exactly one constructor argument holding an array is understood.
			// Any other form yields null, which means no member is listed.
			if (attr.ConstructorArguments.Count != 1)
				return null;

			var args = attr.ConstructorArguments[0].Value as CustomAttributeArgument[];
			if (args == null)
				return null;

			// Array elements that are not strings are dropped silently.
			return args.Select(a => a.Value)
				.OfType<string>()
				.ToArray();
		}

		private bool ContainsAttribute(IMemberDefinition member)
		{
			return member.CustomAttributes.Any(a => a.AttributeType == _attribute);
		}
	}
}
