namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// How long a copy of a struct value must live: not at all, only for the expression it is
	/// used in (a pooled copy will do), or as long as whatever keeps it.
	/// </summary>
	internal enum CopyRequirement
	{
		None,
		Temporary,
		LongTerm,
	}
}
