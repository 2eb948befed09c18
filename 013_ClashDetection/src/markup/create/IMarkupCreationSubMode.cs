/*
 * Declares the input contract of one markup tool. It covers a per-frame Tick, Close, click, hover,
 * drag, press, wheel and zoom callbacks, paste and selection queries, and a hook for deletions
 * made through history.
 */
using UnityEngine;

namespace markup.create
{
  public interface IMarkupCreationSubMode
  {
    void HandleDeletingMarkupViaHistory( IEditableMarkup shape );

    void Tick();
    void Close();
    bool Click( Vector2  mouse );
    bool DoubleClick( Vector2 mouse );
    bool Hover( Vector2 mouse );
    /// <summary>
    /// DragStart returns a bool, while Drag and FinishDrag return nothing, so only the start of a
    /// drag reports a result.
    /// </summary>
    bool DragStart( Vector2 mouseFrom, Vector2 delta );
    void FinishDrag();
    void Drag( Vector2 mouseFrom, Vector2 delta );
    bool BlockMouseDown( Vector2 mouse );
    bool Press( Vector2 mouse );
    bool Wheel( Vector2 center, float value );
    bool ZoomGesture( Vector2 center, float value );
    IEditableMarkup PasteMarkup( IRawData clipboardMarkup );
    IEditableMarkup GetSelectedMarkup();
  }
}
