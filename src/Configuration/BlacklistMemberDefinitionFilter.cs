/*
 * Refuses a member whose ToString() text equals a line of a blacklist file, and accepts everything
 * else.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
namespace cil2as.Configuration
{
	public class BlacklistMemberDefinitionFilter : IMemberDefinitionFilter
	{
		private readonly HashSet<string> _blacklist;

		private BlacklistMemberDefinitionFilter(IEnumerable<string> blacklist)
		{
			_blacklist = new HashSet<string>(blacklist);
		}

		public static BlacklistMemberDefinitionFilter FromFile(string blacklistFile)
		{
			// Blank and whitespace-only lines are skipped, but each kept entry is the untrimmed
			// line. Surrounding spaces therefore stay part of the entry and must match the member
			// text exactly.
			var blacklistItems = from l in File.ReadAllLines(blacklistFile)
								 let trimmedLine = l.Trim()
								 where trimmedLine.Length > 0
								 select l;
			return new BlacklistMemberDefinitionFilter(blacklistItems);
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			if (_blacklist.Contains(member.ToString()))
				return FilteringResult.Refused("it has been blacklisted");
			return FilteringResult.Accepted;
		}
	}
}
