/*
 * Exposes a shape with text, background and border to the inspector. Each property is a direct
 * pass-through to a ShapeInspectorModel built from the shape and the history saver.
 */
using markup;
using markup.create;
using System;

public class MPRTextInspectorModel : ITextInspectorModel
{
    ShapeInspectorModel model;

    public MPRTextInspectorModel(IEditableMarkup shape, IHistorySaver manager)
    {
        model = new ShapeInspectorModel(shape, manager);
    }

    public void SaveShapeProps()
    {
        if (model != null)
        {
            model.SaveShapeProps();
        }
    }

    #region IInspectorModel

    /// <summary>
    /// Handlers are attached to the inner model's event, so they fire on any change it reports.
    /// </summary>
    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    #region IModelPrimitive

    #region IModelText
    /// <summary>
    /// Text members keep the inner model's names, and ChangeTextSize leaves the step rule to the
    /// inner model.
    /// </summary>
    public ColorTypeEnum TextColor { get { return model.TextColor; } set { model.TextColor = value; } }
    public int TextSize { get { return model.TextSize; } set { model.TextSize = value; } }
    public TextAlignmentEnum TextAlignment { get { return model.TextAlignment; } set { model.TextAlignment = value; } }
    public void ChangeTextSize(float modifier)
    {
        model.ChangeTextSize(modifier);
    }
    #endregion
    #region IModelRect
    /// <summary>
    /// Background colour and opacity come from the inner model, as in MPRectInspectorModel.
    /// </summary>
    public ColorTypeEnum BackgroundColor { get { return model.BackgroundColor; } set { model.BackgroundColor = value; } }
    public OpacityTypeEnum BackgroundOpacity { get { return model.BackgroundOpacity; } set { model.BackgroundOpacity = value; } }
    #endregion
    #region IModelLine
    /// <summary>
    /// Border members are forwarded under the inner model's own names.
    /// </summary>
    public ColorTypeEnum BorderColor { get { return model.BorderColor; } set { model.BorderColor = value; } }
    public LineTypeEnum BorderLineType { get { return model.BorderLineType; } set { model.BorderLineType = value; } }
    public int BorderWeight { get { return model.BorderWeight; } set { model.BorderWeight = value; } }
    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
    #endregion

    #endregion

    #endregion
}
