/*
 * Issue sorting keys; CreationDate is 0 and the default.
 */
namespace issue.sorting
{
	public enum SortingType
	{
		CreationDate,
		Status,
		Deadline,
		Assignee,
		Priority,
		LastCommentDate,
		LastUpdateDate,
		Unread,
		Title,
		ClashCount
	}
}
