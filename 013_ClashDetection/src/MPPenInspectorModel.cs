/*
 * Exposes a pen shape to the inspector with only border colour, line type and weight, all
 * forwarded to a ShapeInspectorModel built from the shape and the history saver.
 */
using markup;
using markup.create;
using System;

public class MPPenInspectorModel : IInspectorModel
{
    ShapeInspectorModel model;

    public string ShapeName { get; private set; }

    public MPPenInspectorModel(IEditableMarkup shape, IHistorySaver manager, string shapeName)
    {
        ShapeName = shapeName;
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
    /// Subscribing here subscribes directly to the inner model's event.
    /// </summary>
    public event Action OnModelWasChanged { add { model.OnModelWasChanged += value; } remove { model.OnModelWasChanged -= value; } }

    #region IModelPrimitive

    #region IModelLine

    /// <summary>
    /// Unlike the arrow and callout models, these keep the inner model's Border names.
    /// </summary>
    public ColorTypeEnum BorderColor { get { return model.BorderColor; } set { model.BorderColor = value; } }
    public LineTypeEnum BorderLineType { get { return  model.BorderLineType; } set { model.BorderLineType = value; } }
    public int BorderWeight { get { return model.BorderWeight; } set { model.BorderWeight = value; } }
    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
    #endregion

    #endregion
    #endregion
}
