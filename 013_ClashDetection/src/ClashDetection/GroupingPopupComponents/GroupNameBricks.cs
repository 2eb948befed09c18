// New in the build: written from its callers (the grouping rules and GroupingPopup, which build a group name from
// the rules' bricks).
namespace ClashDetection.GroupingPopupComponents
{
	/// <summary>
	/// The bricks a clash group name is made of in the grouping popup.
	/// </summary>
	public static class GroupNameBricks
	{
		/// <summary>
		/// A part of the group name: the text it stands as in the name format.
		/// </summary>
		public interface IBrick
		{
			string GetBrickName();
		}
	}
}
