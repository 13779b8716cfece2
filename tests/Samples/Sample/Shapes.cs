namespace Sample
{
	public class Shape
	{
		public string Name;

		public Shape(string name)
		{
			Name = name;
		}
	}
}
