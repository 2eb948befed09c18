/*
 * Clash state: Clashing, Approved, or Resolved; Clashing is the default, 0.
 */
using System.Diagnostics.Contracts;

namespace ClashDetection.ResultsPanel
{
	public enum eClashState
	{
		Clashing,
		Approved,
		Resolved
	}
}
