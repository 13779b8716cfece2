using System;

/// <summary>
/// Markers for ActionScript operators: the converter writes a call as the operator, so the
/// methods never run in .NET.
/// </summary>
public static class ASOperators
{
	/// <summary>delete o[key]</summary>
	public static bool Delete(object o, object key)
	{
		throw new NotSupportedException();
	}

	/// <summary>key in o</summary>
	public static bool In(object key, object o)
	{
		throw new NotSupportedException();
	}
}
