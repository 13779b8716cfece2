namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Marks an invocation of a generated method that returns its own target rather than a copy,
	/// so a value passed as that target escapes through the call.
	/// </summary>
	class IntroducedMethodReturningNonCopiedThis
	{
	}
}
