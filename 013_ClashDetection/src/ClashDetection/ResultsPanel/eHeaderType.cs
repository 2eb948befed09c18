/*
 * Results-panel column kinds; EnumLength is last, so its value, 20, equals the column count.
 */
namespace ClashDetection.ResultsPanel
{
	public enum eHeaderType
	{
		Group,
		Viewpoint,
		Number,
		Clashes,
		Clashing,
		New,
		Status,
		Stamp,
		Priority,
		Level,
		Grid,
		Room,
		Area,
		Zone,
		Space,
		ApprovedBy,
		ApprovedAt,
		FoundAt,
		Assignee,
		Deadline,
		EnumLength
	}
}
