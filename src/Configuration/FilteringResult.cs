/*
 * Carries a filter verdict as a single reason string: null means accepted, and any text means
 * refused with that reason.
 */
using System;

namespace cil2as.Configuration
{
	public struct FilteringResult
	{
		public readonly string Reason;

		private FilteringResult(string reason)
		{
			Reason = reason;
		}

		public static readonly FilteringResult Accepted = new FilteringResult(null);

		public static FilteringResult Refused(string reason, params object[] args)
		{
			if (reason == null)
				throw new ArgumentNullException("reason");
			// The reason is a composite format string. For example, Refused("of field type ({0})",
			// "x") gives "of field type (x)".
			return new FilteringResult(string.Format(reason, args));
		}

		public bool HasBeenAccepted { get { return Reason == null; } }
	}
}
