/*
 * Saves a history element for a markup, built by a callback from a HistoryOverView and an int.
 */
namespace markup.create
{
  public interface IHistorySaver
  {
    void SaveMarkupHistoryElem( IEditableMarkup markup, System.Func<HistoryOverView, int, MarkupsHistory.MarkupHistoryElem> act );
  }
}
