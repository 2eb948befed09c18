/*
 * Resizes its own element to show how far a slider's value sits between the slider's min and max.
 * Horizontal sliders drive the width and vertical sliders drive the height. The size never drops
 * below minShortSize, so a bar near the minimum stays visible. It runs as an iGUI action when the
 * slider reports a change, and once in Awake.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class iGUIActionSliderValueChanged2 : iGUIAction
{
    private iGUIElement target;

    /// <summary>
    /// Lower bound compared against the element's rect width or height after resizing; a smaller
    /// size is replaced by this value.
    /// </summary>
    [SerializeField] private float minShortSize = 30;


    void Awake()
    {
        target = GetComponent<iGUIElement>();
        // Passes the element itself, so this first sizing only happens when the element is a
        // slider; otherwise no branch matches and nothing changes.
        UpdateUI(target);
    }


    public override void act(iGUIElement caller)
    {
        UpdateUI(caller);
    }

    public void UpdateUI(iGUIElement caller) {
        if (caller is iGUIFloatHorizontalSlider) {
            iGUIFloatHorizontalSlider f = caller as iGUIFloatHorizontalSlider;
            // The fraction of the range is clamped at 0 from below: value 25 on a 0 to 100 slider
            // gives 0.25, and a value under min gives 0.
            float xPart = Mathf.Max(0, (f.value - f.min) / (f.max - f.min));
            target.setWidth(xPart);
            if (target.rect.width < minShortSize) {
                target.setWidth(minShortSize);
            }
            return;
        }
        else if (caller is iGUIIntHorizontalSlider) {
            iGUIIntHorizontalSlider f = caller as iGUIIntHorizontalSlider;
            // The casts force float division, so an int slider at 3 on a 0 to 10 range gives 0.3
            // instead of 0.
            float xPart = Mathf.Max(0, (float)(f.value - f.min) / (float)(f.max - f.min));
            target.setWidth(xPart);
            if (target.rect.width < minShortSize) {
                target.setWidth(minShortSize);
            }
            return;
        }
        else if (caller is iGUIFloatVerticalSlider) {
            iGUIFloatVerticalSlider f = caller as iGUIFloatVerticalSlider;
            float xPart = Mathf.Max(0, (f.value - f.min) / (f.max - f.min));
            target.setHeight(xPart);
            if (target.rect.height < minShortSize) {
                target.setHeight(minShortSize);
            }
            return;
        }
        else if (caller is iGUIIntVerticalSlider) {
            iGUIIntVerticalSlider f = caller as iGUIIntVerticalSlider;
            float xPart = Mathf.Max(0, (float)(f.value - f.min) / (float)(f.max - f.min));
            target.setHeight(xPart);
            if (target.rect.height < minShortSize) {
                target.setHeight(minShortSize);
            }
            return;
        }
    }
}
