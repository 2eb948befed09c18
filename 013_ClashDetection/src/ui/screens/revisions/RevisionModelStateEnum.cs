using System;

namespace ui.screens.revisions
{
	/// <summary>
	/// Marks of one revision in the history panel; a revision may be current, latest and selected
	/// at once. Written from its callers (RevisionsHistoryPanel, RevisionModel, RevisionView).
	/// </summary>
	[Flags]
	public enum RevisionModelStateEnum
	{
		None = 0,
		Current = 1,
		Latest = 2,
		Selected = 4
	}
}
