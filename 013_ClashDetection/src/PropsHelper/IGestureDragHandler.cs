using UnityEngine;

namespace PropsHelper
{
    /// <summary>
    /// Each gesture runs in order: ConsumeHover, then ConsumeDragStart once the drag threshold is
    /// passed, then ConsumeDrag while it returns true. ConsumeDrop goes to every handler on
    /// release.
    /// </summary>
    public interface IGestureDragHandler
    {
        /// <summary>
        /// Consume hover. When you return true this control consumes hover and you will recieve ConsumeDragStart and ConsumeDrag with the same mouse
        /// </summary>
        bool ConsumeHover(Vector2 mouse);

        /// <summary>
        /// Consume drag start event. When you request hover (return ConsumeHover == true) we are computing DragThreshold, when our treshold is exceeded we calling this function. When you return true this control consumes drag start
        /// </summary>
        bool ConsumeDragStart(Vector2 mousePos, Vector2 delta);

        /// <summary>
        /// Consume drag event, when we are receiving this event control consumes drag. Return true if you want to receive next drag event
        /// </summary>
        bool ConsumeDrag(Vector2 mouse, Vector2 delta);

        /// <summary>
        /// Gesture manager works with IGestureDragHandler as sequence of IGestureDragHandler, when mouse button released manager sends drop event to all IGestureDragHandler, without result
        /// </summary>
        bool ConsumeDrop(Vector2 mouse);
    }

}
