/*
 * Lists the undo and redo entry points for every kind of markup history record, plus two view
 * checks. There are 24 Undo_/Redo_ pairs, one pair per MarkupsHistory record type. Both methods of
 * a pair take the same record instance, so undoing and redoing one change read the same stored
 * data. The view checks take a HistoryOverView and return a bool, so callers learn whether the
 * view matched or could be set.
 */
namespace markup.create
{
  public interface IHistoryUndoRedoHandler
  {
    /// <summary>
    /// HistoryOverView is the same type that the IHistorySaver callback receives when a history
    /// element is built.
    /// </summary>
    bool IsOnTheView( HistoryOverView historyOverView );
    bool TrySetView( HistoryOverView historyOverView );

    /// <summary>
    /// Creation and deletion of whole markups come first, followed by movement and texture and 3D
    /// position changes.
    /// </summary>
    void Undo_MarkupCreated( MarkupsHistory.MarkupCreated markupCreated );
    void Redo_MarkupCreated( MarkupsHistory.MarkupCreated markupCreated );
    void Undo_MarkupDeleted( MarkupsHistory.MarkupDeleted markupDeleted );
    void Redo_MarkupDeleted( MarkupsHistory.MarkupDeleted markupDeleted );
    void Undo_MarkupMoved( MarkupsHistory.MarkupMoved markupMoved );
    void Redo_MarkupMoved( MarkupsHistory.MarkupMoved markupMoved );
    void Undo_TextureChanged( MarkupsHistory.TextureChanged textureChanged );
    void Redo_TextureChanged( MarkupsHistory.TextureChanged textureChanged );
    /// <summary>
    /// The record type is Position3DChanged, while the method names use the shorter Pos3d.
    /// </summary>
    void Undo_Pos3dChanged( MarkupsHistory.Position3DChanged position3DChanged );
    void Redo_Pos3dChanged( MarkupsHistory.Position3DChanged position3DChanged );
    /// <summary>
    /// The text content, size, color and alignment records each have their own pair, spread across
    /// this list rather than kept together.
    /// </summary>
    void Undo_MarkupTextChanged( MarkupsHistory.TextPropChanged textPropChanged );
    void Redo_MarkupTextChanged( MarkupsHistory.TextPropChanged textPropChanged );
    void Undo_MarkupTextSizeChanged( MarkupsHistory.TextSizePropChanged textSizePropChanged );
    void Redo_MarkupTextSizeChanged( MarkupsHistory.TextSizePropChanged textSizePropChanged );
    /// <summary>
    /// The stroke thickness, stroke type, stroke color and fill color pairs cover the outline and
    /// fill styling of shapes.
    /// </summary>
    void Undo_MarkupStrokeThicknessChanged( MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged );
    void Redo_MarkupStrokeThicknessChanged( MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged );
    /// <summary>
    /// The arrow size, start and end records each have their own pair.
    /// </summary>
    void Undo_MarkupArrowSizePropChanged( MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged );
    void Redo_MarkupArrowSizePropChanged( MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged );
    void Undo_MarkupStrokeTypePropChanged( MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged );
    void Redo_MarkupStrokeTypePropChanged( MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged );
    void Undo_MarkupTextColorPropChanged( MarkupsHistory.TextColorPropChanged textColorPropChanged );
    void Redo_MarkupTextColorPropChanged( MarkupsHistory.TextColorPropChanged textColorPropChanged );
    void Undo_MarkupTextAlignmentPropChanged( MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged );
    void Redo_MarkupTextAlignmentPropChanged( MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged );
    void Undo_MarkupStrokeColorPropChanged( MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged );
    void Redo_MarkupStrokeColorPropChanged( MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged );
    void Undo_MarkupFillColorPropChanged( MarkupsHistory.FillColorPropChanged fillColorPropChanged );
    void Redo_MarkupFillColorPropChanged( MarkupsHistory.FillColorPropChanged fillColorPropChanged );
    /// <summary>
    /// Opacity gets its own record type and pair.
    /// </summary>
    void Undo_MarkupOpacityPropChanged( MarkupsHistory.OpacityPropChanged opacityPropChanged );
    void Redo_MarkupOpacityPropChanged( MarkupsHistory.OpacityPropChanged opacityPropChanged );
    void Undo_MarkupArrowStartPropChanged( MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged );
    void Redo_MarkupArrowStartPropChanged( MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged );
    void Undo_MarkupArrowEndPropChanged( MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged );
    void Redo_MarkupArrowEndPropChanged( MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged );
    /// <summary>
    /// Stacking order changes are recorded as MarkupOrderChanged.
    /// </summary>
    void Undo_MarkupOrderChanged( MarkupsHistory.MarkupOrderChanged markupOrderChanged );
    void Redo_MarkupOrderChanged( MarkupsHistory.MarkupOrderChanged markupOrderChanged );
    /// <summary>
    /// The stamp records cover color, size and visibility.
    /// </summary>
    void Undo_StampColorPropChanged( MarkupsHistory.StampColorPropChanged stampColorPropChanged );
    void Redo_StampColorPropChanged( MarkupsHistory.StampColorPropChanged stampColorPropChanged );
    void Undo_StampSizePropChanged( MarkupsHistory.StampSizePropChanged stampSizePropChanged );
    void Redo_StampSizePropChanged( MarkupsHistory.StampSizePropChanged stampSizePropChanged );
    /// <summary>
    /// Callers pass a StampVisibilityPropChanged record here. The parameter name is the same one
    /// the regular-pin visibility pair uses.
    /// </summary>
    void Undo_StampVisibilityPropChanged( MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged );
    void Redo_StampVisibilityPropChanged( MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged );
    /// <summary>
    /// The regular pin records cover size and visibility only.
    /// </summary>
    void Undo_RegularPinSizePropChanged( MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged );
    void Redo_RegularPinSizePropChanged( MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged );
    void Undo_RegularPinVisibilityPropChanged( MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged );
    void Redo_RegularPinVisibilityPropChanged( MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged );
    /// <summary>
    /// Callout border visibility is the only callout-specific record in this list.
    /// </summary>
    void Undo_CalloutBorderVisibilityPropChanged( MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged );
    void Redo_CalloutBorderVisibilityPropChanged( MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged );
  }
}
