/*
 * Integer ordering keys for applying info fields.
 */
namespace info {
	public enum InfoFieldsApplyOrder{
		СOLOR,
		/// <summary>
		/// Shares value 0 with the first member, so WATCHERS_ADD is 1 and VISIBILITY is 12.
		/// </summary>
		ABBREVIATION = 0, //diferent name for translation reasons 
		WATCHERS_ADD,
		WATCHERS_REMOVE,
		ASSIGNEE,
		REPORTER,
		TITLE,
		STATUS,
		PRIORITY,
		TAGS_ADD,
		TAGS_REMOVE,
		DEADLINE,
		MYWATCH,
		VISIBILITY
	}
}
