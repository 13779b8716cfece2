/*
 * Runs the program once per selection option on the sample's Selection types and checks which
 * files are written, what they contain and which "Ignoring ..." notes reach stderr. Each note
 * names the type or member and adds the filter's reason after "because", so these strings follow
 * the reasons checked in FilterRuleTests. Options combine: --types narrows whichever filter is
 * chosen, and --blacklist can veto what --auto would otherwise accept.
 */
using System.IO;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// One run a selection option, on the sample's own types in tests/Samples/Sample/Selection.cs.
	/// </summary>
	public class OptionsJobTests
	{
		/// <summary>
		/// The blacklist file is found by climbing from the sample assembly to the samples folder,
		/// the same way Compile finds the Broken sources.
		/// </summary>
		static readonly string Blacklist = Path.GetFullPath(Path.Combine(Converter.SampleAssembly, "../../../../../blacklist.txt"));

		[Fact]
		public void ClassIndexListsTheConvertedTypesByTheirActionScriptNames()
		{
			// With --libid the class index is named after the id; without it, as in the last
			// check, it takes the name of the sample assembly.
			var run = Converter.RunOnSample("--types:Selection.Picked,Loose", "--with-class-index", "--libid:Game");

			var index = run.File("GameClassIndex.as");
			Assert.Contains("public class GameClassIndex {", index);
			Assert.Contains("import Selection.Picked;", index);
			Assert.Contains("c = Loose;", index);
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("import Loose;", Converter.RunOnSample("--types:Loose", "--with-class-index").File("SampleClassIndex.as"));
		}

		[Fact]
		public void WhitelistHoldsTheConvertedTypesAndTheirNestedTypes()
		{
			var run = Converter.RunOnSample("--types:Selection.Picked", "--generate-whitelist:{out}/whitelist.txt");

			var whitelist = run.File("whitelist.txt");
			// Each whitelist entry shows the return type, then :: and the member name, with
			// parameter types for methods; a nested type is written with / as in Cecil names.
			Assert.Contains("Selection.Picked {\n\tSystem.Int32 ::Kept\n", whitelist);
			Assert.Contains("\tSystem.Int32 ::Twice(System.Int32)\n", whitelist);
			Assert.Contains("Selection.Picked/Inner {\n\tSystem.Int32 ::Depth\n", whitelist);
		}

		[Fact]
		public void FilterByAttributeConvertsOnlyWhatCarriesIt()
		{
			var run = Converter.RunOnSample("-f:Selection.ConvertAttribute");

			// Only Listing and Picked are accepted by the attribute filter, so only they are
			// written.
			Assert.Equal(new[] { "Selection/Listing.as", "Selection/Picked.as" }, run.Files());
			var picked = run.File("Selection/Picked.as");
			Assert.Contains("public var Picked$Kept$: int;", picked);
			Assert.DoesNotContain("Dropped", picked);
			Assert.DoesNotContain("(s: String)", picked);
			Assert.Contains("Ignoring type 'Loose' because it hasn't been annotated with Selection.ConvertAttribute.", run.Errors);
		}

		[Fact]
		public void FilterByAnAttributeNoInputDefinesStopsTheRun()
		{
			var run = Converter.RunOnSample("--filter-by-attribute:Selection.Missing");

			Assert.Equal(1, run.ExitCode);
			Assert.Contains("Attribute 'Selection.Missing' not found in 'Sample'!", run.Errors);
			// The run stops before it creates the output folder.
			Assert.False(Directory.Exists(run.OutputDir));
		}

		[Fact]
		public void AutoLeavesOutWhatItRefusesAndWhatIsBlacklisted()
		{
			var run = Converter.RunOnSample("--auto", "--blacklist:" + Blacklist, "--types:Selection.Money,Selection.Listing,Selection.Tag");

			// Listing is blacklisted and Tag is an attribute type, so only Money is written.
			Assert.Equal(new[] { "Selection/Money.as" }, run.Files());
			var money = run.File("Selection/Money.as");
			Assert.Contains("public var Money$Count$: int;", money);
			Assert.DoesNotContain("Amount", money);
			Assert.DoesNotContain("Rounded", money);
			Assert.DoesNotContain("Doubled", money);
			Assert.Contains("Ignoring field 'System.Decimal Selection.Money::Amount' because of field type (Decimal is unsupported) and all definitions are refused by default.", run.Errors);
			Assert.Contains("Ignoring method 'System.Int32 Selection.Money::Doubled()' because it has been blacklisted.", run.Errors);
			Assert.Contains("Ignoring type 'Selection.Tag' because it's an attribute type and all definitions are refused by default.", run.Errors);
			// Without the blacklist Doubled is converted again, which shows that the blacklist
			// alone removed it.
			Assert.Contains("public function Money_Doubled", Converter.RunOnSample("--auto", "--types:Selection.Money").File("Selection/Money.as"));
		}

		[Fact]
		public void TypesNarrowTheChosenFilter()
		{
			var run = Converter.RunOnSample("--types:Selection.Picked,Loose", "-f:Selection.ConvertAttribute");

			Assert.Equal(new[] { "Selection/Picked.as" }, run.Files());
			// Listing passes the attribute filter but is outside --types, and the white list
			// refuses it first.
			Assert.Contains("Ignoring type 'Selection.Listing' because is not in the white list.", run.Errors);
		}

		[Fact]
		public void CherryPickConvertsOnlyThePickedMembers()
		{
			var run = Converter.RunOnSample("--cherry-pick:Selection.Picked::Twice(System.Int32)", "--cherry-pick:Selection.Money::Doubled()");

			// A type with at least one picked member is written with only those members.
			Assert.Equal(new[] { "Selection/Money.as", "Selection/Picked.as" }, run.Files());
			var picked = run.File("Selection/Picked.as");
			Assert.Contains("(x: int): int {", picked);
			Assert.DoesNotContain("(s: String)", picked);
			Assert.DoesNotContain("Kept", picked);
			Assert.Contains("Ignoring method 'System.Int32 Selection.Picked::Twice(System.String)' because hasn't been cherry picked.", run.Errors);
		}

		[Fact]
		public void DisabledTransformsAreLeftOutOfThePipeline()
		{
			var run = Converter.RunOnSample("--types:Selection.Picked", "--disable-transforms:MakePrivateMembersPublic,RenameReservedNames");

			// With these two transforms disabled, the backing field stays private.
			Assert.Contains("private var Picked$_Size_k__BackingField$: int;", run.File("Selection/Picked.as"));
		}

		[Fact]
		public void TypesWithoutNamespaceGoToTheGlobalPackage()
		{
			var run = Converter.RunOnSample("--types:Loose", "--with-global-package");

			// --with-global-package puts a type without a namespace into package global and a
			// folder of that name, instead of at the top of the output folder as the next test
			// shows.
			Assert.Contains("package global {", run.File("global/Loose.as"));
		}

		[Fact]
		public void BaseClassLibrariesResolveFromTheGivenDirectory()
		{
			// Without --baseclasslibraries-directory the run ends with exit code 1; with it, the
			// same type converts.
			Assert.Equal(1, Converter.Run(Converter.SampleAssembly, "{out}", "--types:Loose").ExitCode);
			Assert.Contains("public var Loose$Value$: int;", Converter.RunOnSample("--types:Loose").File("Loose.as"));
		}
	}
}
