/*
 * Turns clicks on four section-box mode toggle buttons into an OnModeClicked event carrying the
 * matching SectionBoxModel.Mode, and lights the toggles for a mode given back through SetMode.
 * Awake builds the button-to-mode table that both directions use, so SetMode relies on Awake
 * having run first.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SectionBoxUI : MonoBehaviour
{
    /// <summary>
    /// The empty default handler keeps the event non-null, so Invoke works even when nobody has
    /// subscribed.
    /// </summary>
    public event Action<SectionBoxModel.Mode> OnModeClicked = mode =>
    {
    };

    public GameObject content;

    public Button clearButton;
    public Button newButton;
    [SerializeField] private ButtonToggle5 moveOneFaceBtn;
    [SerializeField] private ButtonToggle5 moveBtn;
    [SerializeField] private ButtonToggle5 scalebtn;
    [SerializeField] private ButtonToggle5 rotateBtn;

    private Dictionary<ButtonToggle5, SectionBoxModel.Mode> btn2mode;

    private void Awake()
    {
        // The collection initializer calls Add, so assigning one button to two fields throws a
        // duplicate-key exception here.
        btn2mode = new Dictionary<ButtonToggle5, SectionBoxModel.Mode>()
        {
            { moveOneFaceBtn, SectionBoxModel.Mode.MOVE_ONE_FACE },
            { moveBtn, SectionBoxModel.Mode.MOVE },
            { scalebtn, SectionBoxModel.Mode.SCALE },
            { rotateBtn, SectionBoxModel.Mode.ROTATE },
        };

        foreach (var b in btn2mode)
        {
            var localItem = b;
            // Each callback captures its own copy of the pair, so every button reports its own
            // mode.
            localItem.Key.clickCallback += () => { OnModeClicked.Invoke(localItem.Value); };
        }
    }

    public void SetMode(SectionBoxModel.Mode currentMode)
    {
        foreach (var b in btn2mode)
        {
            // Only the button mapped to currentMode is set on; a mode missing from the table turns
            // every toggle off.
            b.Key.SetState(currentMode == b.Value);
        }
    }
}
