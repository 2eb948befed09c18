/*
 * Shows a help panel of controller layouts with one tab each for Xbox, Vive, Oculus Touch and
 * keyboard, and stores a show-on-startup choice in PlayerPrefs. Awake wires the tab buttons, the
 * startup toggle and the close button. ShowForHTCVive and ShowForOculus pick a starting tab,
 * disable the tab for the other headset, then make the panel visible. ToggleView keeps exactly one
 * tab pressed and one content container enabled, and hiding the panel raises OnClosed.
 */
using amazon.lib;
using iGUI;
using System;
using UnityEngine;
using aux;
using ui.common;

public class VRControllersHelpGUI : MonoBehaviour
{
    [SerializeField]
    private iGUIContainer container;
    [SerializeField]
    private Area area;

    [Space(10)]
    [SerializeField]
    private iGUIContainer containerXbox;
    [SerializeField]
    private iGUIContainer containerVive, containerOculusTouch, containerKeyboard;

    [Space(10)]
    [SerializeField]
    private ToggleButton2 xboxBtn;
    [SerializeField]
    private ToggleButton2 viveBtn, oculusTouchBtn, keyboardBtn;

    [Space(10)]
    [SerializeField]
    private ToggleButton showOnStartupToggle;

    [Space(10)]
    [SerializeField]
    private Element closeBtn;

    /// <summary>
    /// The Oculus case uses its own key, so the startup choice made under Oculus does not change
    /// the one used otherwise.
    /// </summary>
    private const string showOnstartupSaveString = "ShowControllersOnstartup2";
    private const string showOnstartupOculusSaveString = "ShowOculusControllersOnstartup";
    private static string currentSaveStartupKey
    {
        get
        {
            return VRManager.OculusVRForced ?
                showOnstartupOculusSaveString :
                showOnstartupSaveString;
        }
    }

    public event Action OnClosed;

    public bool Visible
    {
        get { return container.enabled; }
        private set
        {
            // Returning early when nothing changes means OnClosed fires only on a real switch from
            // shown to hidden, not on repeated Close calls.
            if (Visible == value)
                return;

            container.setEnabled(value);

            if (!value && OnClosed != null)
                OnClosed();
        }
    }

    public static bool showOnSceneLoad
    {
        get
        {
            // A key that has never been written reads as 1, so the panel shows on scene load until
            // the user turns the toggle off and 0 is stored.
            return PlayerPrefs.GetInt(currentSaveStartupKey, 1) == 1;
        }
    }

    void Awake()
    {
        xboxBtn.clickCallback += XboxBtn_clickCallback;
        viveBtn.clickCallback += ViveBtn_clickCallback;
        oculusTouchBtn.clickCallback += OculusTouchBtn_clickCallback;
        keyboardBtn.clickCallback += KeyboardBtn_clickCallback;

        // The toggle starts from the stored value, with the same default of 1, so it matches what
        // showOnSceneLoad reports.
        showOnStartupToggle.CurrentState = PlayerPrefs.GetInt(currentSaveStartupKey, 1);
        showOnStartupToggle.clickCallback += ShowOnStartupToggle_clickCallback;

        closeBtn.clickCallback += Close;

        area.clickCallback += delegate { return; };
    }

    private void ShowOnStartupToggle_clickCallback()
    {
        // The toggle is flipped first and its new state is saved after, so the stored value always
        // matches what the user now sees.
        showOnStartupToggle.Toggle();
        PlayerPrefs.SetInt(currentSaveStartupKey, showOnStartupToggle.CurrentState);
    }

    private void ViveBtn_clickCallback()
    {
        ToggleView(Mode.VIVE);
    }

    private void OculusTouchBtn_clickCallback()
    {
        ToggleView(Mode.OCULUS_TOUCH);
    }

    private void XboxBtn_clickCallback()
    {
        ToggleView(Mode.XBOX);
    }

    private void KeyboardBtn_clickCallback()
    {
        ToggleView(Mode.KEYBOARD);
    }

    public void Close()
    {
        Visible = false;
    }

    public void ShowForHTCVive()
    {
        ToggleView(Mode.VIVE);

        viveBtn.SetEnabled(true);
        oculusTouchBtn.SetEnabled(false);
        xboxBtn.SetEnabled(true);
        keyboardBtn.SetEnabled(true);

        Visible = true;
    }

    public void ShowForOculus()
    {
        // Tabs are chosen in order of preference: Touch if both Oculus controllers are active,
        // otherwise Xbox if its gamepad profile is active, otherwise keyboard.
        if (Singleton<OculusControllersInput>.Instance.BothControllersIsActive())
            ToggleView(VRControllersHelpGUI.Mode.OCULUS_TOUCH);
        else if (GamepadRightAnalog.xbox360ProfileIsActive)
            ToggleView(VRControllersHelpGUI.Mode.XBOX);
        else
            ToggleView(VRControllersHelpGUI.Mode.KEYBOARD);

        // Under Oculus the Vive tab is disabled, the reverse of ShowForHTCVive, while Xbox and
        // keyboard stay available for both headsets.
        viveBtn.SetEnabled(false);
        oculusTouchBtn.SetEnabled(true);
        xboxBtn.SetEnabled(true);
        keyboardBtn.SetEnabled(true);

        Visible = true;
    }

    private void ToggleView(Mode mode)
    {
        // Each button and container compares itself against the one mode, so a call leaves exactly
        // one tab pressed and one layout shown.
        xboxBtn.SetState(mode == Mode.XBOX);
        viveBtn.SetState(mode == Mode.VIVE);
        oculusTouchBtn.SetState(mode == Mode.OCULUS_TOUCH);
        keyboardBtn.SetState(mode == Mode.KEYBOARD);

        containerXbox.setEnabled(mode == Mode.XBOX);
        containerVive.setEnabled(mode == Mode.VIVE);
        containerOculusTouch.setEnabled(mode == Mode.OCULUS_TOUCH);
        containerKeyboard.setEnabled(mode == Mode.KEYBOARD);
    }

    private enum Mode
    {
        XBOX = 1,
        VIVE = 2,
        KEYBOARD = 3,
        OCULUS_TOUCH = 4
    }
}
