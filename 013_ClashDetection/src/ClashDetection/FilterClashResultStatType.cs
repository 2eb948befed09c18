/*
 * Enum of clash-result stat kinds; NONE is 0 and the other twenty follow in declaration order.
 */
using Evvirel;

namespace ClashDetection
{
	public enum FilterClashResultStatType
	{
		NONE,
		Clashing,
		New,
		Status,
		Selection,
		SearchSets,
		Grid,
		Level,
		ApprovedBy,
		Area,
		Assignee,
		Deadline,
		Grouping,
		IssueLink,
		Priority,
		Room,
		Space,
		Stamp,
		Tags,
		Zone,
		AdvancedAutomation,
	}
}
