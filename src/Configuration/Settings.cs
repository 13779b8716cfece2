/*
 * Typed wrappers around single configuration values, so the container, which matches by type, can
 * tell apart settings that share an underlying type such as string. Each keeps its value in a
 * readonly field set at construction.
 */
using System.IO;

namespace cil2as.Configuration
{
	public class OutputDir : Setting<string>
	{
		public OutputDir(string value) : base(value) {}

		public string Combine(string fileName)
		{
			return Path.Combine(Value, fileName);
		}
	}
	
	public class LibId : Setting<string>
	{
		public LibId(string value) : base(value)	{}
	}

	public class GenerateClassIndex : Setting<bool>
	{
		public GenerateClassIndex(bool value) : base(value) {}
	}

	public class DisabledTransforms : Setting<string[]>
	{
		public DisabledTransforms(params string[] value) : base(value) {}
	}

	public class GlobalPackage : Setting<string>
	{
		public GlobalPackage(string value) : base(value) {}
	}

	public abstract class Setting<T>
	{
		public readonly T Value;

		protected Setting(T value)
		{
			Value = value;
		}
	}
}
