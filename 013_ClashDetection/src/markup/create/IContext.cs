/*
 * Describes the shared context that markup editing code works through. It combines edit-mode
 * management, front-markup lookup, hover, mouse transforms, inspectors and history saving. It also
 * exposes the toolbar, the click strategy, and the sheet, markups and current layers.
 */
using UnityEngine;

namespace markup.create
{
  public interface IContext : IManagerEditMode<IEditableMarkup>, IGetFrontMarkup<IEditableMarkup>, IHoverable, IMarkupMouseTransformer,
    IHasInspectors, IRefreshInspector, IHistorySaver
  {
    EditMarkupsToolbar toolbar { get; }
    float pixelWidth { get; }
    ClickStrategy<IEditableMarkup> clickStrategy { get; }
    SheetLayer sheetLayer { get; }
    IMarkupLayer markupsLayer { get; }
    IMarkupLayer currentLayer { get; }

    IUIData GetAuxData();
    void RefreshCurrentLayer( IMarkupLayer layer );
    void AddMarkup( IEditableMarkup shape );
    void RemoveMarkup( IEditableMarkup shape );
    Vector2 TryScrollOnScreenBorder( Vector2 mouse );
  }
}
