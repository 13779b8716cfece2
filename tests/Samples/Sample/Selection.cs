/*
 * Declares types with different amounts of ConvertAttribute marking, for the selection options to
 * choose among. Picked marks the class and some members, Listing names its members by signature in
 * the attribute, Money marks only one field, and Loose sits outside any namespace.
 */
using System;

// Input for the selection options (--filter-by-attribute, --auto, --blacklist, --types,
// --cherry-pick, --with-global-package, --with-class-index).
namespace Selection
{
	public class ConvertAttribute : Attribute
	{
		public ConvertAttribute()
		{
		}

		public ConvertAttribute(string[] members)
		{
		}
	}

	[Convert]
	public class Picked
	{
		[Convert] public int Kept;
		public int Dropped;

		[Convert]
		public int Twice(int x)
		{
			return x * 2;
		}

		public int Twice(string s)
		{
			return s.Length * 2;
		}

		[Convert]
		public int Size { get; set; }

		public class Inner
		{
			public int Depth;
		}
	}

	/// <summary>
	/// The signature string Half(System.Int32) picks the int overload and leaves Half(double)
	/// unlisted.
	/// </summary>
	[Convert(new[] { "Listed", "Half(System.Int32)" })]
	public class Listing
	{
		public int Listed;
		public int Unlisted;

		public int Half(int x)
		{
			return x / 2;
		}

		public int Half(double x)
		{
			return (int) x / 2;
		}
	}

	public class Money
	{
		public decimal Amount;
		[Convert] public decimal Fee;
		public int Count;

		public decimal Total()
		{
			return Amount * Count;
		}

		public int Rounded()
		{
			return (int) Total();
		}

		public int Doubled()
		{
			return Count * 2;
		}
	}

	public class Tag : Attribute
	{
	}
}

public class Loose
{
	public int Value;
}
