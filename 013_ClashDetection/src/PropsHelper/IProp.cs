/*
 * Declares a property control that handles drag gestures and custom-height drawing, ends drags,
 * reports dropdown gesture areas and consumes input.
 */
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;

namespace PropsHelper
{
    public interface IProp : IGestureDragHandler, IDrawableCustomHeight
    {
        void EndDrag();

        void GetActiveDropdownGesturesHandlers(List<RectTransform> list);

        void ConsumeInput(IReusableData inputData);
    }
}
