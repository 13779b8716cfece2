// Compiled by the tests with mcs, once with a .mdb symbol file and once without.
namespace Broken
{
	public class NotConvertedAttribute : System.Attribute
	{
	}

	[NotConverted]
	public static class ActionScript
	{
		public static void Statement(string code, params object[] args)
		{
		}
	}

	public class Rejected
	{
		public void Emit(string code)
		{
			var count = code.Length;
			ActionScript.Statement(code, count);
		}
	}

	public class Accepted
	{
		public int Twice(int value)
		{
			return value * 2;
		}
	}
}
