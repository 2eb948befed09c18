/*
 * Declares a markup layer: its type, its MarkupManager and gesture handler, a per-frame Tick, and
 * loading, clearing, fitting and rendering of markups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
  public interface IMarkupLayer : IRectProvider, IZoomButtonsHandler
  {
    MarkupLayerType layerType { get; }
    void Tick();
    MarkupManager markups { get; }
    IGestureHandler handler { get; }
    /// <summary>
    /// Because rawMarkups defaults to null, SetMarkups() can be called without any list.
    /// </summary>
    void SetMarkups( List<IRawData> rawMarkups = null );
    void ClearMarkups();

    /// <summary>
    /// The nullable Vector2 result lets this return null instead of a position.
    /// </summary>
    Vector2? FitMarkupsOnFinish();
    void RefreshMarkupsRect();
    IUIData GetAuxData();
    void RefreshRender();
  }
}
