/*
 * Declares the filter contract, plus two fixed filters that accept every definition or refuse
 * every definition. Each is exposed through a shared Default instance.
 */
using Mono.Cecil;
namespace cil2as.Configuration
{
	public interface IMemberDefinitionFilter
	{
		FilteringResult Filter(IMemberDefinition member);
	}

	public class AnyMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new AnyMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Accepted;
		}
	}

	public class NoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new NoMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Refused("all definitions are refused by default");
		}
	}
}
