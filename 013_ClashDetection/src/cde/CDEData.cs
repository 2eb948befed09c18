/*
 * Keeps the issues found for one named file together with each issue's marker data, in two sets
 * that use custom comparers and change together.
 */
using System.Collections.Generic;
using vim;

namespace cde
{
	using Marker = vim.Marker;
	public sealed class CDEData
	{
		public readonly string cdeFileName;
		public readonly HashSet<MarkerComponent> issues = new HashSet<MarkerComponent>(MarkerComponentComparer.Instance);
		public readonly HashSet<Marker> markers = new HashSet<Marker>(MarkerComparer.Instance);

		public CDEData(string cdeFileName)
		{
			this.cdeFileName = cdeFileName;
		}

		public bool Add(MarkerComponent issue)
		{
			// Uses the non-short-circuit | so both sets are always updated. Returns true if either
			// set changed.
			return issues.Add(issue) | markers.Add(issue.data);
		}

		public bool Remove(MarkerComponent issue)
		{
			return issues.Remove(issue) | markers.Remove(issue.data);
		}
	}
}
