/*
 * Stamp mode that ignores all input, draws nothing and reports every visibility and halftone flag
 * as false.
 */
using UnityEngine;
using input2;

public class EmptyStampMode : EmptyGestureHandler, IStampMode2D
{
    public void SetImageRect(Rect rect)
    {
        // nothing
    }

    public void Close()
    {
    }

    /// <summary>
    /// Leaves input unconsumed, unlike CreatingStampMode.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        // nothing
    }

    public void Fill(Input2Log log)
    {
        // nothing
    }
    
    public bool IsListVisible => false;
    
    public bool IsFiltersVisible => false;
    
    public bool IsOfflineCanBeVisible => false;
    
    public bool IsHalftoneAllowed => false;
}
