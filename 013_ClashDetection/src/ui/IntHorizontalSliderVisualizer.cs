/*
 * Drives the base visualizer from an integer slider on the same GameObject and repaints on every
 * value change.
 */
using iGUI;
using UnityEngine;

namespace ui
{
    [RequireComponent(typeof(iGUIIntHorizontalSlider))]
    public sealed class IntHorizontalSliderVisualizer : BaseHorizontalSliderVisualizer
    {
        #region Main events

        private iGUIIntHorizontalSlider holder;

        private void Start()
        {
            holder = GetComponent<iGUIIntHorizontalSlider>();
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
                // The operands are cast to float so the result is not truncated. Example: min 0,
                // max 4 and value 1 give 0.25, where integer division would give 0.
                return (float)(holder.newValue - holder.min) / (float)(holder.max - holder.min);
            }
        }

        #endregion
    }
}
