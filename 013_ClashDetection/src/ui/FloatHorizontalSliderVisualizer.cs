/*
 * Drives the base visualizer from a float slider on the same GameObject and repaints on every
 * value change.
 */
using iGUI;
using UnityEngine;

namespace ui
{
    [RequireComponent(typeof(iGUIFloatHorizontalSlider))]
    public sealed class FloatHorizontalSliderVisualizer : BaseHorizontalSliderVisualizer
    {
        #region Main events

        private iGUIFloatHorizontalSlider holder;

        private void Start()
        {
            holder = GetComponent<iGUIFloatHorizontalSlider>();
            holder.valueChangeCallback += (iGUIElement caller) =>
            {
                Repaint();
            };
            Repaint();
        }

        #endregion

        #region Parameters

        protected override float Value
        {
            get
            {
                // Normalizes the pending value to the 0..1 range. Example: min 0, max 10 and
                // newValue 2.5 give 0.25.
                return (holder.newValue - holder.min) / (holder.max - holder.min);
            }
        }

        #endregion
    }
}
