/*
 * Filter decorator that refuses any type whose full name is not in the given list and otherwise
 * defers to the wrapped filter; non-type members go straight to the wrapped filter.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class WhitelistFilter : MemberDefinitionFilterDecorator
	{
		private readonly string[] _whiteList;

		public WhitelistFilter(IMemberDefinitionFilter @delegate, IEnumerable<string> whiteList) : base(@delegate)
		{
			// Reflection-style names separate nested types with '+', whereas Cecil full names use
			// '/', so "Ns.Outer+Inner" is stored as "Ns.Outer/Inner".
			_whiteList = (from reflectionName in whiteList select reflectionName.Replace('+', '/')).ToArray();
		}
		
		public override FilteringResult Filter(IMemberDefinition member)
		{
			var typeDefinition = member as TypeDefinition;
			if (typeDefinition != null)
			{
				if (!_whiteList.Contains(typeDefinition.FullName))
				{
					return FilteringResult.Refused("is not in the white list.");
				}
			}
			return base.Filter(member);
		}
	}
}
