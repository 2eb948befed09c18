/*
 * Draws a horizontal slider's filled bar and thumb from a Value that subclasses supply. The base
 * Value is 0.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace ui
{
    public class BaseHorizontalSliderVisualizer : MonoBehaviour
    {
        [SerializeField]
        private Element shortElement;
        [SerializeField]
        private Element thumbElement;

        protected virtual float Value { get { return 0; } }

        protected void Repaint()
        {
            float v = Value;
            Repaint(v);
        }

        /// <summary>
        /// The value is used directly as the bar width and the thumb x position, and the bar is
        /// kept at least 30 wide.
        /// </summary>
        private void Repaint(float value)
        {
            shortElement.setWidth(value);
            if (shortElement.rect.width < 30)
            {
                shortElement.setWidth(30);
            }

            Vector2 v = thumbElement.positionAndSize.position;
            v.x = value;
            thumbElement.setPosition(v);
        }
    }
}
