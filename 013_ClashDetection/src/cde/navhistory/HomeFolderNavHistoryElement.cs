/*
 * History entry for the home folder. Any two such entries count as the same, so consecutive visits
 * collapse into one, and reopening shows home with fresh open data.
 */
using cde.homefolder;

namespace cde.navhistory
{
	public class HomeFolderNavHistoryElement : INavHistoryElement
	{
		public bool IsSame(INavHistoryElement otherElement)
		{
			return otherElement is HomeFolderNavHistoryElement;
		}

		public void OpenIn(INavHistoryElementOpener opener)
		{
            opener.ShowHomeFolder(new HomeOpenData());
        }
	}
}
