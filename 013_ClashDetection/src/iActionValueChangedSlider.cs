/*
 * Writes the value of a triggering float slider into this element's label; any other caller is
 * ignored.
 */
using System;
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class iActionValueChangedSlider : iGUIAction
{
    public bool showAsAPecentage = true;

    iGUIElement info;

    void Awake()
    {
        info = GetComponent<iGUIElement>();
    }

    public override void act(iGUIElement caller)
    {
        var slider = caller as iGUIFloatHorizontalSlider;
        if (slider != null)
        {
            // As a percentage, the position is rounded and clamped to 0 through 100, so min 0, max
            // 2 and value 0.5 show 25. Otherwise the raw value is shown rounded to a whole number.
            var number = showAsAPecentage ? Convert.ToInt32(((slider.value - slider.min) / (slider.max - slider.min)) * 100) : slider.value;
            number = showAsAPecentage ? Math.Max(0, Math.Min(number, 100f)) : number;
            info.label.text = string.Format("{0:##0}", number);
        }
    }
}
