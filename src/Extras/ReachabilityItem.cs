/*
 * Holds the condition names one route step requires, rejects, declares or clears.
 */
using System.Collections.Generic;

namespace SimpleCore.Extras
{
	public class ReachabilityItem
	{
		public List<string> require = new List<string>();
		public List<string> reject = new List<string>();
		public List<string> declare = new List<string>();
		public List<string> clear = new List<string>();
	}
}
