/*
 * Keeps exactly one mode button pressed and sizes the toolbar panel to fit the buttons that are
 * enabled. Each enable toggle recomputes the height at once, and Start computes it once at
 * startup.
 */
using iGUI;
using ui.common;
using UnityEngine;

public class EditMarkupsToolbar : MonoBehaviour
{
    [SerializeField]
    private iGUIPanel panel;

    public ToggleButton2 deafultMode;

    public ToggleButton2 crop;

    public ToggleButton2 pen;

    public ToggleButton2 callout;

    public ToggleButton2 text;

    public ToggleButton2 line;

    public ToggleButton2 arrow;

    public ToggleButton2 ellipse;

    public ToggleButton2 polygon;

    public ToggleButton2 polyline;

    public ToggleButton2 rectangle;

    public ToggleButton2 setPositionMode;

    private ToggleButton2 selectedModeBtn;

    private void Start()
    {
        RefreshToolbarHeight();
    }

    public void SelectToggleBtn(ToggleButton2 modebtn)
    {
        // Selecting the current button again is a no-op. Passing null releases the current button
        // and leaves none pressed.
        if (selectedModeBtn != modebtn)
        {
            if (selectedModeBtn != null)
            {
                selectedModeBtn.SetState(false);
            }
            selectedModeBtn = modebtn;
            if (selectedModeBtn != null)
            {
                selectedModeBtn.SetState(true);
            }
        }
    }

    public void ToggleSetPositionModeEnabled(bool enable)
    {
        setPositionMode.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void ToggleCropModeEnabled(bool enable)
    {
        crop.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void RefreshToolbarHeight()
    {
        // Twelve is the number of public mode buttons. Only setPositionMode and crop can be
        // hidden.
        int buttonsCount = 12;
        if (!setPositionMode.IsEnabled())
        {
            buttonsCount--;
        }
        if (!crop.IsEnabled())
        {
            buttonsCount--;
        }
        float padding = 9f;
        float gap = 9f;
        // With 48 px buttons and 9 px padding and gaps, 12 buttons give 18 + 576 + 99 = 693. With
        // both optional buttons disabled, 10 buttons give 18 + 480 + 81 = 579.
        float value = 2f * padding + (float)(buttonsCount * 48) + gap * (float)(buttonsCount - 1);
        panel.setHeight(value);
    }
}
