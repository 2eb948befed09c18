/*
 * Holds small shared history types. It pairs a value with a changed flag, lists texture-change
 * choices, and lets history add or delete markups.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using static markup.create.MarkupsHistory;

namespace markup.create
{
  public struct DataWithChange<T>
  {
    public T data;
    /// <summary>
    /// A default DataWithChange has changed set to false and data set to the default value of T.
    /// </summary>
    public bool changed;
  }

  public enum HistoryAction
  {
    ALLOW_MARKUPS_ON_NEW_TEXTURE = 0,
    SAVE_TEXTURE_CHANGE_WHITH_MARKUPS = 1,
  }

  public interface ISupportHistoryMode : IRefreshInspector
  {
    void HistoryDeleteMarkup( IEditableMarkup shape );
    void HistoryAddMarkup( RawVimMarkupData newMarkup, int markupIndex );
  }
}
