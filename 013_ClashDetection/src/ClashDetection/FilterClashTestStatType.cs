/*
 * Two-member enum for clash-test stats: NONE, value 0, and Labels.
 */
using Evvirel;

namespace ClashDetection
{
	public enum FilterClashTestStatType
	{
		NONE,
		Labels
	}
}
