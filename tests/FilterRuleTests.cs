/*
 * Tests the member filters directly on types read with Cecil from the sample assembly, without
 * running the program. Each filter returns a result whose Reason is null when the member is
 * accepted and a sentence otherwise. The auto filter joins its own reason with the reason of the
 * filter it wraps, and the program prints these exact sentences after "because".
 */
using System;
using System.IO;
using System.Linq;
using cil2as.Configuration;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The rules the selection options rest on, on the sample's types in Selection.cs.
	/// </summary>
	public class FilterRuleTests
	{
		/// <summary>
		/// Static fields are initialized in textual order, so Module must come before the fields
		/// that read it.
		/// </summary>
		static readonly ModuleDefinition Module = ReadSample();
		static readonly TypeDefinition Picked = Module.GetType("Selection.Picked");
		static readonly TypeDefinition Listing = Module.GetType("Selection.Listing");
		static readonly TypeDefinition Money = Module.GetType("Selection.Money");
		static readonly AttributeFilter ConvertFilter = new AttributeFilter(Module.GetType("Selection.ConvertAttribute"));

		static ModuleDefinition ReadSample()
		{
			// The resolver searches the reference folder, so that base library types resolve when
			// the filters inspect field and return types.
			var resolver = new DefaultAssemblyResolver();
			resolver.AddSearchDirectory(Converter.ReferenceFolder);
			return ModuleDefinition.ReadModule(Converter.SampleAssembly, new ReaderParameters { AssemblyResolver = resolver });
		}

		static IMemberDefinition Member(TypeDefinition type, string name, string parameterType = null)
		{
			// A field wins over a method of the same name. For methods, the optional parameter
			// type name picks an overload by its first parameter, and Single throws when no method
			// or more than one matches.
			return (IMemberDefinition) type.Fields.SingleOrDefault(f => f.Name == name)
			       ?? type.Methods.Single(m => m.Name == name && (parameterType == null || m.Parameters[0].ParameterType.Name == parameterType));
		}

		static string Reason(IMemberDefinitionFilter filter, IMemberDefinition member)
		{
			return filter.Filter(member).Reason;
		}

		[Fact]
		public void AttributeFilterAcceptsAnnotatedMembersAccessorsByTheirPropertyAndNamesListedOnTheType()
		{
			Assert.Null(Reason(ConvertFilter, Member(Picked, "Kept")));
			Assert.Equal("it hasn't been annotated with Selection.ConvertAttribute", Reason(ConvertFilter, Member(Picked, "Dropped")));
			// The accessor set_Size is judged through its property rather than through attributes
			// of its own.
			Assert.Null(Reason(ConvertFilter, Member(Picked, "set_Size")));
			Assert.NotNull(Reason(ConvertFilter, Member(Picked, "Twice", "String")));
			Assert.Null(Reason(ConvertFilter, Member(Listing, "Listed")));
			Assert.NotNull(Reason(ConvertFilter, Member(Listing, "Unlisted")));
			// The name listed on Listing tells overloads apart: the Int32 Half is accepted and the
			// Double one is not.
			Assert.Null(Reason(ConvertFilter, Member(Listing, "Half", "Int32")));
			Assert.NotNull(Reason(ConvertFilter, Member(Listing, "Half", "Double")));
		}

		[Fact]
		public void AutoRefusesDecimalAttributeTypesAndWhatReferencesThem()
		{
			// The wrapped filter refuses everything, and its reason, "all definitions are refused
			// by default", ends each refusal below; the second argument takes the place that the
			// blacklist has in the next test.
			var auto = new AutoMemberDefinitionFilter(NoMemberDefinitionFilter.Default, AnyMemberDefinitionFilter.Default);

			Assert.Equal("of field type (Decimal is unsupported) and all definitions are refused by default", Reason(auto, Member(Money, "Amount")));
			Assert.Equal("of its return type (Decimal is unsupported) and all definitions are refused by default", Reason(auto, Member(Money, "Total")));
			// A refusal spreads: a method that uses a refused member is refused, with the callee's
			// whole reason nested in its own.
			Assert.Equal("it references 'System.Decimal Selection.Money::Total()' which has been refused because of its return type (Decimal is unsupported) and all definitions are refused by default", Reason(auto, Member(Money, "Rounded")));
			Assert.Equal("it's an attribute type and all definitions are refused by default", Reason(auto, Module.GetType("Selection.Tag")));
			Assert.Null(Reason(auto, Member(Money, "Doubled")));
			// The type is accepted even though some of its members are refused.
			Assert.Null(Reason(auto, Money));
		}

		[Fact]
		public void AutoLetsTheWrappedFilterRescueAndTheBlacklistVeto()
		{
			var blacklist = BlacklistMemberDefinitionFilter.FromFile(Path.GetFullPath(Path.Combine(Converter.SampleAssembly, "../../../../../blacklist.txt")));
			var auto = new AutoMemberDefinitionFilter(ConvertFilter, blacklist);

			// Here the wrapped attribute filter accepts Fee, so no refusal is given.
			Assert.Null(Reason(auto, Member(Money, "Fee")));
			Assert.Equal("of field type (Decimal is unsupported) and it hasn't been annotated with Selection.ConvertAttribute", Reason(auto, Member(Money, "Amount")));
			// The blacklist refuses Doubled and Listing even where the other rules would accept
			// them.
			Assert.Equal("it has been blacklisted", Reason(auto, Member(Money, "Doubled")));
			Assert.Equal("it has been blacklisted", Reason(auto, Listing));
			Assert.Equal("it has been blacklisted", Reason(blacklist, Member(Picked, "Dropped")));
			Assert.Null(Reason(blacklist, Member(Picked, "Kept")));
		}

		[Fact]
		public void WhitelistNamesTypesByReflectionNameAndLeavesMembersToTheWrappedFilter()
		{
			// Type names are given in reflection form, with + before a nested type.
			var whitelist = new WhitelistFilter(AnyMemberDefinitionFilter.Default, new[] { "Selection.Picked+Inner", "Loose" });

			Assert.Null(Reason(whitelist, Picked.NestedTypes.Single()));
			Assert.Equal("is not in the white list.", Reason(whitelist, Picked));
			// Members are not checked against the list; the wrapped filter, which accepts
			// everything, decides for them.
			Assert.Null(Reason(whitelist, Member(Picked, "Dropped")));
			// A listed type still goes through the wrapped filter, here the attribute filter,
			// which refuses Loose.
			Assert.Equal("it hasn't been annotated with Selection.ConvertAttribute", Reason(new WhitelistFilter(ConvertFilter, new[] { "Loose" }), Module.GetType("Loose")));
		}

		[Fact]
		public void CherryPickProvidesTheTypesNamedAndOnlyTheMembersWhoseSignatureMatches()
		{
			// An entry containing :: names a member by its signature, and an entry without it
			// names a whole type.
			var provider = new CherryPickedMemberDefinitionProvider(new[] { Module }, AnyMemberDefinitionFilter.Default, new[] { "Selection.Picked::Twice(System.Int32)", "Loose" });

			// Types come out in the order of the entries.
			Assert.Equal(new[] { "Selection.Picked", "Loose" }, provider.Types.Select(t => t.FullName));
			Assert.True(provider.IsProvided(Member(Picked, "Twice", "Int32")).HasBeenAccepted);
			Assert.True(provider.IsProvided(Module.GetType("Loose")).HasBeenAccepted);
			Assert.Equal("hasn't been cherry picked", provider.IsProvided(Member(Picked, "Twice", "String")).Reason);
			// Naming the type alone does not pick its members, so Loose's field Value is still
			// refused.
			Assert.Equal("hasn't been cherry picked", provider.IsProvided(Member(Module.GetType("Loose"), "Value")).Reason);
			// A member entry written with a dot instead of :: is rejected at construction with
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => new CherryPickedMemberDefinitionProvider(new[] { Module }, AnyMemberDefinitionFilter.Default, new[] { "Selection.Picked.Twice(System.Int32)" }));
		}
	}
}
