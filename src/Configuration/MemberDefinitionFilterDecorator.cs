/*
 * Base for filters that wrap another filter. Filter forwards to the wrapped one unless a subclass
 * overrides it to add checks.
 */
using Mono.Cecil;
namespace cil2as.Configuration
{
	public class MemberDefinitionFilterDecorator : IMemberDefinitionFilter
	{
		private readonly IMemberDefinitionFilter _delegate;

		protected MemberDefinitionFilterDecorator(IMemberDefinitionFilter @delegate)
		{
			_delegate = @delegate;
		}

		public virtual FilteringResult Filter(IMemberDefinition member)
		{
			return _delegate.Filter(member);
		}
	}
}
