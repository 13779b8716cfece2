// Stands in for ICSharpCode.Decompiler.ILAst.ILRange of the old ICSharpCode.Decompiler API, which
// ICSharpCode.Decompiler 10.1 no longer has.
namespace ICSharpCode.Decompiler.ILAst
{
	/// <summary>
	/// IL offsets a node was decompiled from: From is the first, To the last byte of the range. A
	/// statement or expression carries a List of them.
	/// </summary>
	public class ILRange
	{
		private readonly int _from;
		private readonly int _to;

		public ILRange(int from, int to)
		{
			_from = from;
			_to = to;
		}

		public int From
		{
			get { return _from; }
		}

		public int To
		{
			get { return _to; }
		}
	}
}
