/*
 * Exposes an arrow or line shape to the inspector by wrapping a ShapeInspectorModel built from the
 * shape and the history saver. Line properties map onto the inner model's border properties, and
 * arrowhead properties pass through unchanged. isLine just reports the flag given at construction.
 */
using markup;
using markup.create;
using System;

public class MPArrowInspectorModel : IArrowInspectorModel
{
    ShapeInspectorModel model;

    bool _isLine;

    public MPArrowInspectorModel(IEditableMarkup shape, IHistorySaver manager, bool isLine = false)
    {
        // Defaults to false, so callers must pass true for a plain line.
        _isLine = isLine;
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
    /// Handlers are added to and removed from the inner model's event directly, so they fire
    /// whenever the inner model raises it.
    /// </summary>
    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    #region IModelPrimitive

    #region IModelLine

    /// <summary>
    /// LineColor, LineType, LineWeight and ChangeLineWeight read and write the inner model's Border
    /// members.
    /// </summary>
    public ColorTypeEnum LineColor
    {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }
    public LineTypeEnum LineType
    {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }
    public int LineWeight
    {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }
    public void ChangeLineWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }

    #endregion

    #region IModelArrow

    public ArrowheadTypeEnum StartArrowheadType
    {
        get { return model.StartArrowheadType; }
        set { model.StartArrowheadType = value; }
    }
    public ArrowheadTypeEnum EndArrowheadType
    {
        get { return model.EndArrowheadType; }
        set { model.EndArrowheadType = value; }
    }
    public int ArrowheadSize
    {
        get { return model.ArrowheadSize; }
        set { model.ArrowheadSize = value; }
    }

    public bool isLine
    {
        get {
           return _isLine; 
        }
    }

    public void ChangeArrowheadSize(float modifier)
    {
        model.ChangeArrowheadSize(modifier);
    }

    #endregion

    #endregion

    #endregion

}
