/*
 * A sealed slider that adds nothing to its base. Start only calls the base Start.
 */
using aux;
using UnityEngine;

namespace ui
{
    public sealed class FloatHorizontalSlider : FloatHorizontalSliderExtented
    {
        protected override void Start()
        {
            base.Start();
        }
    }
}
