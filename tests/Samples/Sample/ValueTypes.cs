/*
 * Sample input for value types and less common features. Point has a user-defined + and an
 * implicit conversion to int, Color is a flags enum, and Box has a static field and a generic
 * method. There are layout and serialization attributes, an ActionScript class marked
 * NotConverted, ref and out parameters, goto, decimal arithmetic, events and a native import.
 * Machine uses most of these together, and the small classes after it each add one case: a generic
 * inference, an array of structs, a byte list, a negated enum cast and default parameter values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Sample
{
	public struct Point
	{
		public int X;
		public int Y;

		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int Length()
		{
			return X + Y;
		}

		public static Point operator +(Point a, Point b)
		{
			return new Point(a.X + b.X, a.Y + b.Y);
		}

		public static implicit operator int(Point p)
		{
			return p.Length();
		}
	}

	[Flags]
	public enum Color
	{
		Red = 1,
		Green = 2,
		Blue = 4,
		White = Red | Green | Blue
	}

	public delegate void Changed(int value);

	public class Box<T> where T : class
	{
		public static int Instances;
		public T Value;

		/// <summary>
		/// Returns second when the two compare equal.
		/// </summary>
		public static U Pick<U>(U first, U second) where U : IComparable
		{
			return first.CompareTo(second) > 0 ? first : second;
		}
	}

	public class Titles : Box<string>
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct Native
	{
		public int Handle;
		public float Weight;
	}

	[Serializable]
	public class Settings
	{
		public int Level;
		public string Title;
		public List<int> Scores;
		public Entry Main;
		private int _hidden;

		[Serializable]
		public class Entry
		{
			public float Amount;
		}
	}

	[NotConverted]
	public static class ActionScript
	{
		public static void Statement(string code, params object[] args) { }
		public static T Expression<T>(string code, params object[] args) { return default(T); }
		public static void Import(string package) { }
	}

	public class NotConvertedAttribute : Attribute
	{
	}

	public class Machine
	{
		public event Changed OnChanged;
		public Func<int, int> Transform;
		public Action Done;
		private Point _origin;

		public Point Move(Point p, int dx)
		{
			// copy is a separate struct value, so changing its X leaves p unchanged. Setting p.Y
			// only changes the method's own copy of the argument.
			var copy = p;
			copy.X += dx;
			_origin = copy;
			p.Y = 0;
			return copy + _origin;
		}

		public int Measure(Point p)
		{
			// The implicit conversion to int returns X + Y.
			return p;
		}

		public void Swap(ref int a, out int b, ref Point p)
		{
			b = a;
			a = 0;
			p.X = b;
		}

		public string Paint(Color color)
		{
			// Red (1) incremented gives 2, which is Green, so it reaches the default branch. White
			// is 7.
			color++;
			switch (color)
			{
				case Color.Red:
					return "red";
				case Color.White:
					return (color & Color.Green).ToString();
				default:
					return color.ToString();
			}
		}

		public int Math(int a, int b, uint u)
		{
			var q = a / b;
			var r = a % b;
			// Example: with a * b = 2, shifting left by 3 gives 16 and shifting right by 1 gives
			// 8.
			var w = (a * b) << 3 >> 1;
			// >> binds tighter than &, and & tighter than |, so this is (u >> 2) | ((uint)(a ^ b)
			// & ~u).
			var x = u >> 2 | (uint) (a ^ b) & ~u;
			checked
			{
				q = q + r * 2;
			}
			// maybe is null when a <= 0, and the sum then uses -1.
			int? maybe = a > 0 ? (int?) a : null;
			return q + w + (int) x + (maybe ?? -1);
		}

		public int Settle(int a, int b)
		{
			var r = 0;
			if (a > 0)
			{
				// Example: a = 1, b = 2 jumps to both; r goes from 0 to 2 and 2 is returned. With
				// a = 1, b = 0, r = 1, then r += a returns 2.
				if (b > 0)
					goto both;
				r = 1;
			}
			else
			{
				if (b < 0)
					goto both;
				r = 2;
			}
			r += a;
			return r;
		both:
			while (r < a)
				r += b;
			return r;
		}

		public decimal Price(decimal unit, int count)
		{
			return unit * count + 0.5m;
		}

		public void Raise(int value)
		{
			// Subscribing a handler before the null check makes OnChanged non-null at that check.
			Changed handler = v => { };
			OnChanged += handler;
			if (OnChanged != null)
				OnChanged(value);
			OnChanged -= handler;
			Done();
		}

		public void Raw()
		{
			ActionScript.Import("flash.utils.getTimer");
			ActionScript.Statement("trace({0})", 1);
			var t = ActionScript.Expression<int>("getTimer()");
		}

		public Type Kind()
		{
			return GetType();
		}

		public void Run()
		{
			// U is inferred as int, and Pick returns 2 because 1.CompareTo(2) is negative.
			var n = Box<string>.Pick(1, 2);
			Box<string>.Instances = n;
			var b = new Box<string>();
			b.Value = "v";
			var h = 0;
			var native = new Native();
			// b = a sets n to 0, and p.X = b writes 0 into the field _origin through the ref.
			Swap(ref h, out n, ref _origin);
			Write(ref native);
		}

		[DllImport("native")]
		private static extern void Write(ref Native data);
	}

	public class Ranking
	{
		public static U Rank<U>(IComparable key, U value)
		{
			return value;
		}

		public int Score<T>(T item) where T : IComparable
		{
			// U is inferred from the literal 1 as int, and the item is passed as IComparable.
			return Rank(item, 1);
		}
	}

	public class Corners
	{
		private Point[] _points = new Point[4];

		public Point First()
		{
			return _points[0];
		}
	}

	[Serializable]
	public class Packet
	{
		public List<byte> Bytes;
	}

	public class Shades
	{
		public Color Negated(int n)
		{
			// Negating produces a value with no named member, for example -1 when n is 1.
			return (Color)(-n);
		}
	}

	public interface IPainter
	{
		/// <summary>
		/// The default value is declared on both the interface method and its implementation.
		/// </summary>
		void Fill(Color color = Color.Red);
	}

	public class Painter : IPainter
	{
		public int Strokes;

		public void Fill(Color color = Color.Red)
		{
			Strokes++;
		}
	}
}
