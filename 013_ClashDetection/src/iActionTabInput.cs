/*
 * Makes Tab move focus through textControls. Each control's key handler finds the focused control
 * in the array and focuses the next active one, wrapping from the end back to the start.
 */
using aux;
using ui.text;
using UnityEngine;

public class iActionTabInput : MonoBehaviour
{
    public TextControl[] textControls;

    void Start()
    {
        if (textControls == null || textControls.Length == 0) { return; }
        foreach (var textControl in textControls)
        {
            textControl.keyPressedCallback += OnTabInput;
        }
    }
    

    void OnTabInput(ui.common.EventWrapper currentEvent)
    {
        if (currentEvent.Type == EventType.Used || currentEvent.Type == EventType.Ignore) { return; }
        if (currentEvent.KeyCode == KeyCode.Tab)
        {
            var next = GetNext(Singleton<ui.common.FocusManager>.Instance.FocusedControl);
            if (next != null) { next.focus(); }
        }
    }

    /// <summary>
    /// With three controls and focus on index 2, this checks index 0, then 1. It returns null if
    /// neither is active or if the focused control is not in the array.
    /// </summary>
    TextControl GetNext(TextControl reference)
    {
        for (var i = 0; i < textControls.Length; i++)
        {
            if (textControls[i] != reference) { continue; }
            for (var next = (i == textControls.Length - 1) ? 0 : i + 1; next != i; next = (next == textControls.Length - 1) ? 0 : next + 1)
            {
                if (textControls[next].Active) { return textControls[next]; }
            }
            return null;
        }
        return null;
    }
}
