/*
 * Binds inspector controls to one editable markup shape and records each edit in the history
 * saver. Each enum and bool setter compares the new value with the shape's current value and
 * returns if they are equal. Otherwise it saves the old and new values to history, writes the
 * value to the shape, and raises OnModelWasChanged. Stroke thickness, arrow size and text size are
 * shown as scaled integers. They can also be changed by a speed value, and in both cases the value
 * is clamped and approximately equal values are ignored.
 */
using System;
using UnityEngine;
using aux;
using markup;
using markup.create;

public class ShapeInspectorModel
{
    public event Action OnModelWasChanged;

    /// <summary>
    /// Neither argument is checked for null here. Only SaveShapeProps guards against a null shape.
    /// </summary>
    public ShapeInspectorModel(IEditableMarkup shape, IHistorySaver manager)
    {
        this.shape = shape;
        this.manager = manager;
    }

    IEditableMarkup shape;
    IHistorySaver manager;

    /// <summary>
    /// Logs an error and returns when there is no shape, instead of throwing.
    /// </summary>
    public void SaveShapeProps()
    {
        if (this.shape == null)
        {
            Debug.LogError("SaveShapeProps shape == null");
            return;
        }
        shape.SaveProps();

    }

    public ColorTypeEnum BackgroundColor
    {
        set
        {
            var prev = shape.eFillColor;
            // Setting the same value returns before any history entry or event, so choosing the
            // current colour again adds no undo step.
            if (prev == value)
                return;

            manager.SaveMarkupFillColorPropChanged(shape, prev, value);
            shape.eFillColor = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eFillColor; }
    }

    public OpacityTypeEnum BackgroundOpacity
    {
        set
        {
            var prev = shape.eOpacity;
            if (prev == value)
                return;

            manager.SaveMarkupOpacityPropChanged(shape, prev, value);
            shape.eOpacity = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eOpacity; }
    }

    public bool HasCalloutBorder
    {
        set
        {
            var prev = shape.hasCalloutBorder;
            if (prev == value)
                return;

            manager.SaveCalloutBorderVisibilityPropChanged(shape, prev, value);
            shape.hasCalloutBorder = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.hasCalloutBorder; }
    }

    public ColorTypeEnum BorderColor
    {
        set
        {
            var prev = shape.eStrokeColor;
            if (prev == value)
                return;

            manager.SaveMarkupStrokeColorPropChanged(shape, prev, value);
            shape.eStrokeColor = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eStrokeColor; }
    }

    public LineTypeEnum BorderLineType
    {
        set
        {
            var prev = shape.eStrokeType;
            if (prev == value)
                return;

            manager.SaveMarkupStrokeTypePropChanged(shape, prev, value);
            shape.eStrokeType = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eStrokeType; }
    }

    private void ChangeThickness(float val)
    {
        // The value is clamped to the shape's own limits. A value approximately equal to the
        // current one makes no history entry.
        float newStrokeThickness = Mathf.Clamp(val, shape.minThickness, shape.maxThickness);
        if (Mathf.Approximately(shape.strokeThickness, newStrokeThickness))
            return;

        // Position data is snapshotted before the thickness is written. GetChangePositionData then
        // yields the change this causes. If it returns null, the thickness still changes but no
        // history entry is saved.
        shape.SavePositionData();
        float from = shape.strokeThickness;
        shape.strokeThickness = newStrokeThickness;

        var change = shape.GetChangePositionData();
        if (change != null)
        {
            manager.SaveMarkupStrokeSizeHistoryChanged(shape, change, from, newStrokeThickness);
        }
    }

    public int BorderWeight
    {
        set
        {
            // Converts the integer back through thiknessToInt, and the getter reverses that
            // conversion with rounding. The event fires even when ChangeThickness made no change.
            float val = value / shape.thiknessToInt;
            ChangeThickness(val);

            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return Mathf.RoundToInt(shape.strokeThickness* shape.thiknessToInt); }
    }

    /// <summary>
    /// A speed near zero returns with no event. Otherwise the new thickness comes from
    /// MarkupHelper.ChangeThickness using this frame's Time.deltaTime.
    /// </summary>
    public void ChangeBorderWeight(float speed)
    {
        if (Mathf.Approximately(speed, 0))
            return;

        float val = MarkupHelper.ChangeThickness(shape.strokeThickness, speed, Time.deltaTime);
        ChangeThickness(val);

        if (OnModelWasChanged != null)
            OnModelWasChanged();
    }
    //-------------------------

    public ArrowheadTypeEnum StartArrowheadType
    {
        set
        {
            var prev = shape.eArrowStart;
            if (prev == value)
                return;

            manager.SaveMarkupArrowStartPropChanged(shape, prev, value);
            shape.eArrowStart = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eArrowStart; }
    }

    public ArrowheadTypeEnum EndArrowheadType
    {
        set
        {
            var prev = shape.eArrowEnd;
            if (prev == value)
                return;

            manager.SaveMarkupArrowEndPropChanged(shape, prev, value);
            shape.eArrowEnd = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eArrowEnd; }
    }

    private void ChangeArrowSize(float val)
    {
        // Arrow size is held between 0.1 and 5. Unlike thickness and text size, no position
        // snapshot is taken, so history records only the old and new sizes.
        float newValue = Mathf.Clamp(val, 0.1f, 5);
        if (Mathf.Approximately(shape.arrowSize, newValue))
            return;

        manager.SaveMarkupArrowSizePropChanged(shape, shape.arrowSize, newValue);
        shape.arrowSize = newValue;
    }

    public int ArrowheadSize
    {
        set
        {
            // The integer is a percentage. 250 gives 2.5, and 1000 gives 10, which clamps to 5, so
            // the getter then reads 500.
            float val = value / 100f;
            ChangeArrowSize(val);
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return Mathf.RoundToInt(shape.arrowSize * 100f); }
    }

    public void ChangeArrowheadSize(float speed)
    {
        if (Mathf.Approximately(speed, 0))
            return;

        float val = MarkupHelper.ChangeArrowSize(shape.arrowSize, speed, Time.deltaTime);
        ChangeArrowSize(val);

        if (OnModelWasChanged != null)
            OnModelWasChanged();
    }

    //-------------------------
    public ColorTypeEnum TextColor
    {
        set
        {
            var prev = shape.eTextColor;
            if (prev == value)
                return;

            manager.SaveMarkupTextColorPropChanged(shape, prev, value);
            shape.eTextColor = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.eTextColor; }
    }

    public TextAlignmentEnum TextAlignment
    {
        set
        {
            var prev = shape.textAlignment;
            if (prev == value)
                return;

            manager.SaveMarkupTextAlignmentPropChanged(shape, prev, value);
            shape.textAlignment = value;
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get { return shape.textAlignment; }
    }

    void InnerChangeTextSize(float val)
    {
        // Uses the same snapshot-then-diff pattern as ChangeThickness, clamped to the shape's
        // minimum and maximum text size.
        float newTextSize = Mathf.Clamp(val, shape.minTextSize, shape.maxTextSize);
        if (Mathf.Approximately(shape.textSize, newTextSize))
            return;

        shape.SavePositionData();
        float from = shape.textSize;
        shape.textSize = newTextSize;

        var change = shape.GetChangePositionData();
        if (change != null)
        {
            manager.SaveMarkupTextSizeHistoryChanged(shape, change, from, newTextSize);
        }
    }

    public int TextSize
    {
        set
        {
            // Converts through textSizeToInt, and the getter reverses it with rounding. The event
            // fires whether or not the size changed.
            float val = value / shape.textSizeToInt;
            InnerChangeTextSize(val);

            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
        get
        {
            return Mathf.RoundToInt(shape.textSize * shape.textSizeToInt);
        }
    }

    public void ChangeTextSize(float speed)
    {
        if (Mathf.Approximately(speed, 0))
            return;

        // The new size comes from the shape's own ChangeTextSize, not MarkupHelper, together with
        // this frame's Time.deltaTime.
        float val = shape.ChangeTextSize(shape.textSize, speed, Time.deltaTime);
        InnerChangeTextSize(val);

        if (OnModelWasChanged != null)
            OnModelWasChanged();
    }
}
