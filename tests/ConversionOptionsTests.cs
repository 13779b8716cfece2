/*
 * Checks that ConversionOptions.Parse sorts mixed arguments: options may come anywhere, the last
 * positional argument is the output folder, --types is split on commas, and repeated --cherry-pick
 * values collect in order.
 */
using cil2as.Configuration;
using Xunit;

namespace cil2as.Tests
{
	public class ConversionOptionsTests
	{
		[Fact]
		public void LastPositionalArgumentIsTheOutputDirectoryAndTheOthersAreAssemblies()
		{
			var options = ConversionOptions.Parse("A.dll", "--libid:Game", "B.dll", "--types:X.Y,Z", "out", "--cherry-pick:T.M()", "--cherry-pick:T.N()");

			Assert.Equal(new[] { "A.dll", "B.dll" }, options.Assemblies);
			Assert.Equal("out", options.OutputDir);
			Assert.Equal("Game", options.LibId);
			Assert.Equal(new[] { "X.Y", "Z" }, options.SpecificTypes);
			Assert.Equal(new[] { "T.M()", "T.N()" }, options.CherryPickedMembers);
		}
	}
}
