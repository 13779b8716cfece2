/*
 * Small classes, each giving one pipeline step something to rewrite: event accessors with += and
 * -=, a lambda, and interface members supplied only by a base class. Others cover array casts,
 * integer, uint and double arithmetic, a static constructor with an early return, and ASOperators
 * calls. The rest cover checked code, a ?? field initializer, a generic static property, a runtime
 * operator call, a static generic class, and a field read from a class named as a storey.
 * PipelineStepTests converts the listed ones and checks their output.
 */
using System;
using System.Collections.Generic;

namespace Sample.Steps
{
	public class Publisher
	{
		public event EventHandler Changed
		{
			add { }
			remove { }
		}

		public Publisher Next()
		{
			return this;
		}

		public void Subscribe(EventHandler handler)
		{
			Changed += handler;
			// The event target here is a call result rather than this.
			Next().Changed -= handler;
		}
	}

	public class Lambdas
	{
		public int Twice(int x)
		{
			Func<int, int> twice = y => y * 2;
			return twice(x);
		}
	}

	public interface INamed2
	{
		string Name { get; }
		int Id();
	}

	public class BaseNamed
	{
		public string Name
		{
			get { return "b"; }
		}

		public int Id()
		{
			return 1;
		}
	}

	/// <summary>
	/// Named has no members of its own; both INamed2 members come from BaseNamed.
	/// </summary>
	public class Named : BaseNamed, INamed2
	{
	}

	public class Arrays
	{
		public int Count(object o)
		{
			var strings = (string[]) o;
			var jagged = new int[3][];
			// Sum takes IEnumerable<int>, so an int[] element is passed where a sequence is
			// expected.
			return strings.Length + jagged.Length + Sum(jagged[0]);
		}

		int Sum(IEnumerable<int> values)
		{
			return 0;
		}
	}

	public class IntegerMath
	{
		public int Divide(int a, int b)
		{
			return a / b + a;
		}

		public double Halve(double d)
		{
			return d / 2.0;
		}

		public uint Triple(uint u)
		{
			return u * 3u;
		}
	}

	public class Statics
	{
		public static int Seed = 7;
		public static int Ready;

		static Statics()
		{
			Ready = DateTime.Now.Second;
			// Example: if Ready starts at 2, it becomes 3 and the constructor returns, so Seed = 0
			// is skipped on that path.
			while (Ready < Seed)
			{
				if (Ready == 3)
					return;
				Ready++;
			}
			Seed = 0;
		}
	}

	public class Dynamic
	{
		public bool Remove(object o, string key)
		{
			return ASOperators.Delete(o, key);
		}

		public bool Has(object o, string key)
		{
			return !ASOperators.In(key, o);
		}
	}

	public class Checked
	{
		public int Sum(int a, int b)
		{
			return checked(a + b);
		}

		public int Product(int a, int b)
		{
			checked
			{
				var c = a * b;
				// An unchecked expression nested inside a checked block.
				var d = c * unchecked(a * b);
				return d * c;
			}
		}
	}

	public class Fallbacks
	{
		public string Home = Environment.GetEnvironmentVariable("HOME") ?? "none";
	}

	public class Counter<T>
	{
		public static int Count
		{
			get { return 1; }
			set { }
		}
	}

	public class Counting
	{
		int _last;

		public int Read()
		{
			_last = Counter<string>.Count;
			Counter<string>.Count = 2;
			return _last;
		}
	}

	public class Mappings
	{
		public object Xor(object a, object b)
		{
			// The operator is named by a string, so the converter must map the name to
			// ActionScript's ^.
			return Boo.Lang.Runtime.RuntimeServices.InvokeBinaryOperator("op_ExclusiveOr", a, b);
		}
	}

	public static class Cache<T>
	{
		public static string Name;
	}

	/// <summary>
	/// The __AnonStorey0 ending gives Storeys a field read from a storey-named class.
	/// </summary>
	public class Holder__AnonStorey0
	{
		public int Value;
	}

	public class Storeys
	{
		int _copy;

		public void Copy(Holder__AnonStorey0 storey)
		{
			_copy = storey.Value;
		}
	}

	public class Strings
	{
		public int Lookup(int[] table, string s)
		{
			return table[s[0]];
		}
	}
}

namespace Boo.Lang.Runtime
{
	public static class RuntimeServices
	{
		public static object InvokeBinaryOperator(string operatorName, object lhs, object rhs)
		{
			return null;
		}
	}
}
