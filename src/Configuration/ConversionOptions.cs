/*
 * Holds the converter's command-line settings and fills them from arguments with Mono.Options.
 * Every positional argument but the last is an assembly path, and the last is the output
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Configuration
{
	class ConversionOptions
	{
		public string[] Assemblies;
		public string OutputDir;
		public string LibId;
		public string FilterAttributeName;
		/// <summary>
		/// Collects each --cherry-pick occurrence, since the option can be given many times.
		/// </summary>
		public List<string> CherryPickedMembers = new List<string>();
		public bool AutoFiltering;
		public string BlacklistFile;
		public string OutputWhitelistFile;
		public bool GenerateClassIndex;
		public bool WithGlobalPackage;
		public string[] SpecificTypes;
		public string[] DisabledTransforms;
		public string BaseClassLibarariesDirectory;
		public bool Javascript;

		public static ConversionOptions Parse(params string[] args)
		{
			var result = new ConversionOptions();
			// Names without ':' are flags that set a bool. A trailing ':' lets an option take an
			// optional value. The types and disable-transforms values are split on commas with no
			// trimming.
			var options = new Mono.Options.OptionSet()
			{
				{ "javascript", v => result.Javascript = true },
				{ "f:|filter-by-attribute:", v => result.FilterAttributeName = v },
				{ "auto", v => result.AutoFiltering = true },
				{ "blacklist:", v => result.BlacklistFile = v },
				{ "generate-whitelist:", v => result.OutputWhitelistFile = v },
				{ "with-class-index", v => result.GenerateClassIndex = true },
				{ "libid:", v => result.LibId = v },
				{ "with-global-package", v => result.WithGlobalPackage = true },
				{ "types:", v => result.SpecificTypes = v.Split(',') },
				{ "disable-transforms:", v => result.DisabledTransforms = v.Split(',') },
				{ "cherry-pick:", v => result.CherryPickedMembers.Add(v) },
				{ "baseclasslibraries-directory:", v => result.BaseClassLibarariesDirectory = v },
			};
			var rest = options.Parse(args);
			// Only the output directory is required, so a run with zero assemblies passes this
			// check.
			if (rest.Count < 1)
				throw new ArgumentException("Usage:\n\tcil2as [assemblies] <output directory> [--libid:LibId] [--types:type1,type2] [--with-class-index] [--baseclasslibraries-directory] [--filter-by-attribute:AttributeTypeName] [--auto] [--blacklist:/path/to/blacklist] [--disable-transforms:<simpleTypeName1>,<simpleTypeName2>] [--cherry-pick:Foo::Bar(System.Int32) --cherry-pick:Foo::Bar(Baz)] [--generate-whitelist:/path/to/whitelist]");

			// For example, "a.dll b.dll out" gives Assemblies [a.dll, b.dll] and OutputDir "out".
			var lastIndex = rest.Count - 1;
			result.Assemblies = rest.Take(lastIndex).ToArray();
			result.OutputDir = rest[lastIndex];
			return result;
		}
	}
}
