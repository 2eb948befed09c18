/*
 * History entry that reopens itself through an opener and compares itself with others.
 */
namespace cde.navhistory
{
    public interface INavHistoryElement
    {
        void OpenIn(INavHistoryElementOpener opener);

        bool IsSame(INavHistoryElement otherElement);
    }
}
