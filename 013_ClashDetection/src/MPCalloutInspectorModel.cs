/*
 * Exposes a callout shape to the inspector through a ShapeInspectorModel built from the shape and
 * the history saver. It combines line, arrow, text and callout-background properties, each
 * forwarding to the inner model. Only the line group is renamed, onto the inner Border members,
 * and isLine is fixed at false.
 */
using markup;
using markup.create;
using System;

public class MPCalloutInspectorModel : ICalloutInspectorModel
{
    ShapeInspectorModel model;

    public MPCalloutInspectorModel(IEditableMarkup shape, IHistorySaver manager)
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
    /// Subscriptions go straight onto the inner model's event, so handlers run whenever the inner
    /// model raises it.
    /// </summary>
    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    #region IModelPrimitive

    #region IModelLine

    /// <summary>
    /// Line properties map to the inner model's border colour, line type and weight.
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

    /// <summary>
    /// Arrowhead settings pass through unchanged, as in MPArrowInspectorModel.
    /// </summary>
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
    public void ChangeArrowheadSize(float modifier)
    {
        model.ChangeArrowheadSize(modifier);
    }

    #endregion

    #region IModelText

    /// <summary>
    /// Text colour, size and alignment are forwarded as they are, and ChangeTextSize leaves the
    /// adjustment rule to the inner model.
    /// </summary>
    public ColorTypeEnum TextColor
    {
        get { return model.TextColor; }
        set { model.TextColor = value; }
    }
    public int TextSize
    {
        get { return model.TextSize; }
        set { model.TextSize = value; }
    }
    public TextAlignmentEnum TextAlignment
    {
        get { return model.TextAlignment; }
        set { model.TextAlignment = value; }
    }
    public void ChangeTextSize(float modifier)
    {
        model.ChangeTextSize(modifier);
    }

    #endregion
    #region IModelCallout

    /// <summary>
    /// Background colour, opacity and the callout border flag are kept by the inner model.
    /// </summary>
    public ColorTypeEnum BackgroundColor
    {
        get { return model.BackgroundColor; }
        set { model.BackgroundColor = value; }
    }
    public OpacityTypeEnum BackgroundOpacity
    {
        get { return model.BackgroundOpacity; }
        set { model.BackgroundOpacity = value; }
    }

    public bool HasCalloutBorder
    {
        get { return model.HasCalloutBorder; }
        set { model.HasCalloutBorder = value; }
    }

    public bool isLine
    {
        get
        {
            // A callout never reports itself as a line, unlike MPArrowInspectorModel, where the
            // flag comes from the constructor.
            return false;
        }
    }

    #endregion

    #endregion

    #endregion
}
