// Compiled by the tests with mcs into two assemblies that define the same type.
namespace Twin
{
	public class Same
	{
	}
}
