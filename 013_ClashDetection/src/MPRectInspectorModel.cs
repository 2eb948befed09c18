/*
 * Exposes a rectangle-like shape to the inspector with background and border properties only, each
 * forwarded to a ShapeInspectorModel built from the shape and the history saver.
 */
using markup;
using markup.create;
using System;

public class MPRectInspectorModel : IPrimitiveInspectorModel
{
    ShapeInspectorModel model;

    public MPRectInspectorModel(IEditableMarkup shape, IHistorySaver manager)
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
    /// Handlers go straight onto the inner model's event.
    /// </summary>
    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    #region IModelPrimitive

    #region IModelRect
    /// <summary>
    /// Only background colour and opacity are exposed here, with no text or arrowhead members.
    /// </summary>
    public ColorTypeEnum BackgroundColor { get { return model.BackgroundColor; } set { model.BackgroundColor = value; } }
    public OpacityTypeEnum BackgroundOpacity { get { return model.BackgroundOpacity; } set { model.BackgroundOpacity = value; } }
    #endregion
    #region IModelLine
    public ColorTypeEnum BorderColor { get { return model.BorderColor; } set { model.BorderColor = value; } }
    public LineTypeEnum BorderLineType { get { return model.BorderLineType;} set { model.BorderLineType = value; } }
    public int BorderWeight { get { return model.BorderWeight; } set { model.BorderWeight = value; } }
    /// <summary>
    /// How speed changes the weight is decided by the inner model.
    /// </summary>
    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
    #endregion

    #endregion

    #endregion
}
