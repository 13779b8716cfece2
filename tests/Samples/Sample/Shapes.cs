/*
 * Sample input covering common C# forms: an abstract base with a protected constructor and a
 * static counter, and a class that implements two interfaces, one explicitly. The class also has
 * chained and static constructors, overloads, an indexer and a nested class. Everyday adds loops
 * with break, a switch with shared labels, try/catch/finally with rethrow, closures and an
 * iterator.
 */
using System;
using System.Collections.Generic;

namespace Sample
{
	public interface IShape
	{
		string Name { get; }
		double Area();
	}

	public interface INamed
	{
		string Describe();
	}

	public abstract class Base
	{
		public static int Count;
		protected int _id;

		protected Base(int id)
		{
			_id = id;
			Count++;
		}

		public abstract double Area();

		public virtual string Describe()
		{
			return "Base " + _id;
		}
	}

	public class Shape : Base, IShape, INamed
	{
		public static readonly string DefaultName = "shape";
		private static int _created;
		private string _name;
		private double _width = 1.5;
		private int[] _sides = new int[4];

		static Shape()
		{
			_created = 100;
		}

		/// <summary>
		/// new Shape() passes DefaultName to Shape(string), which calls base(42). The result is _id
		/// = 42, Count up by one and _created up by one.
		/// </summary>
		public Shape() : this(DefaultName)
		{
		}

		public Shape(string name) : base(42)
		{
			_name = name;
			_created++;
		}

		public string Name
		{
			get { return _name; }
			// Assigning null stores DefaultName instead.
			set { _name = value ?? DefaultName; }
		}

		public int this[int index]
		{
			get { return _sides[index]; }
			set { _sides[index] = value; }
		}

		public override double Area()
		{
			return _width * _width;
		}

		public override string Describe()
		{
			return string.Format("{0}: {1}", _name, base.Describe());
		}

		/// <summary>
		/// The explicit implementation and the override share the name Describe, so the two methods
		/// can only be told apart by the interface.
		/// </summary>
		string INamed.Describe()
		{
			return "named " + _name;
		}

		public double Scale(double factor)
		{
			return Area() * factor;
		}

		public double Scale(int times)
		{
			// The cast picks the double overload; without it, the call would choose this method
			// again and recurse.
			return Scale((double) times);
		}

		public class Corner
		{
			public int X;

			public Corner(int x)
			{
				X = x;
			}
		}
	}

	public class Square : Shape
	{
		public Square() : base("square")
		{
		}
	}

	public class Everyday
	{
		private int _total;

		public int SumOf(List<int> values)
		{
			var sum = 0;
			// Example with values [600, 600]: the foreach gives 1200, the for loop adds 1200 again
			// to reach 2400, and the while loop halves twice to 600.
			foreach (var value in values)
				sum += value;
			for (var i = 0; i < values.Count; i++)
				sum = sum + values[i];
			while (sum > 1000)
				sum /= 2;
			return sum;
		}

		public string Classify(int n)
		{
			switch (n)
			{
				case 0:
					return "zero";
				case 1:
				case 2:
					return "small";
				default:
					if (n < 0)
						return "negative";
					else
						return "large";
			}
		}

		public int FirstPairAbove(int[][] grid, int limit)
		{
			var found = -1;
			for (var i = 0; i < grid.Length; i++)
			{
				var row = grid[i];
				var j = 0;
				while (j < row.Length)
				{
					if (row[j] > limit)
					{
						// The position is encoded as row * 100 + column. found stays -1 when no
						// value exceeds limit.
						found = i * 100 + j;
						break;
					}
					j++;
				}
				// A break only leaves the innermost loop, so the outer loop needs its own test.
				if (found >= 0)
					break;
			}
			var k = 0;
			do
			{
				k++;
			} while (k < 3);
			// The do-while always runs exactly three times, so the result is found + 3, for
			// example 2 when nothing was found.
			return found + k;
		}

		public string Guard(object o)
		{
			try
			{
				if (o == null)
					throw new ArgumentNullException("o");
				var text = o as string;
				if (text != null)
					return text.Substring(1) + text[0];
				if (o is Shape)
					return ((Shape) o).Name;
				// A non-IShape yields a null Name, and ?? then falls back to "Shape".
				return (o as IShape)?.Name ?? typeof(Shape).Name;
			}
			catch (ArgumentException)
			{
				// The ArgumentNullException from the null check is an ArgumentException, so it is
				// rethrown rather than caught by the next clause. The finally block still
				// increments _total.
				throw;
			}
			catch (Exception e)
			{
				return e.Message;
			}
			finally
			{
				_total++;
			}
		}

		public Func<int, int> Adder(int step)
		{
			// The lambda captures both the parameter step and this for _total.
			Func<int, int> add = x => x + step + _total;
			Func<int, int> twice = delegate(int y) { return add(add(y)); };
			return twice;
		}

		/// <summary>
		/// Yields from down to 1, and nothing when from is zero or negative.
		/// </summary>
		public IEnumerable<int> Countdown(int from)
		{
			for (var i = from; i > 0; i--)
				yield return i;
		}
	}
}
