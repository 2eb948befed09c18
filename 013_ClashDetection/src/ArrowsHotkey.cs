/*
 * Turns the keyboard up and down arrows, an Xbox D-pad axis and, when enabled, the right VR touch
 * pad into calls of one callback, HandleArrow, with true for down and false for up. Nothing runs
 * until Init supplies the callback and an isActive check. Input is also ignored while a text field
 * was focused in the last two frames. The keyboard and the VR pad share one repeat timer per
 * direction: a press fires at once, and holding fires again after 0.4 s and then every 0.125 s.
 */
using aux;
using UnityEngine;

public class ArrowsHotkey : MonoBehaviour
{
    /// <summary>
    /// Must be called before any input is handled, and isActive is then polled every frame.
    /// </summary>
    public void Init(System.Action<bool> HandleArrow, System.Func<bool> isActive)
    {
        this.HandleArrow = HandleArrow;
        this.isActive = isActive;
        this.isInitialized = true;
    }

    private float countiniousDelayFirst = 0.4f;
    private float countiniousDelay = 0.125f;

    private const float arrowsPerSecond = 8;

    /// <summary>
    /// Repeat timers, one per direction, shared by the keyboard and the VR pad; a negative value
    /// means a held key may fire again.
    /// </summary>
    private float continiousDelayLeft_UP;
    private float continiousDelayLeft_Down;
    private float xboxDelay = 0.4f;
    private float xboxDelayLeft;

    private bool isInitialized;
    private System.Action<bool> HandleArrow;
    private System.Func<bool> isActive;
    private BaseVRControllersInput vrInput;

    void Start()
    {
        vrInput = Singleton<VRManager>.Instance.Controllers;
    }

    private void Update()
    {
        if (!isInitialized)
            return;

        // While blocked, both timers go back to the first-repeat delay, so a key held through the
        // block waits the full 0.4 s before repeating once input is allowed again.
        if (!CanUseHotkeys())
        {
            continiousDelayLeft_Down = countiniousDelayFirst;
            continiousDelayLeft_UP = countiniousDelayFirst;
            return;
        }

        UpdArrowKeys(ref continiousDelayLeft_Down, KeyCode.DownArrow, () => HandleArrow(true));
        UpdArrowKeys(ref continiousDelayLeft_UP, KeyCode.UpArrow, () => HandleArrow(false));
        UpdateXboxArrows();

        if (vrInput != null && vrInput.UseRightPadForGuiScroll)
        {
            UpdVRKeysDown(ref continiousDelayLeft_Down, ()=>HandleArrow(true));
            UpdVRKeysUp(ref continiousDelayLeft_UP, () => HandleArrow(false));
        }
    }

    private bool CanUseHotkeys()
    {
        return isInitialized && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames && isActive();
    }

    private void UpdArrowKeys(ref float continiousDelayLeft, KeyCode arrowKey, System.Action act)
    {
        UpdKeys(ref continiousDelayLeft, () => Input.GetKeyDown(arrowKey), () => Input.GetKey(arrowKey), ()=>Input.GetKeyUp(arrowKey), act);
    }

    private void UpdVRKeysDown(ref float continiousDelayLeft, System.Action act)
    {
        UpdKeys(ref continiousDelayLeft, vrInput.RightPadBottom_IsDown, vrInput.RightPadBottom_Pressed, vrInput.RightPadUp, act);
    }
    
    private void UpdVRKeysUp(ref float continiousDelayLeft, System.Action act)
    {
        UpdKeys(ref continiousDelayLeft, vrInput.RightPadTop_IsDown, vrInput.RightPadTop_Pressed, vrInput.RightPadUp, act);
    }

    void UpdKeys(ref float continiousDelayLeft,
        System.Func<bool> keyDown,
        System.Func<bool> keyPressed,
        System.Func<bool> keyUp,
        System.Action act)
    {
        // Trace at 60 fps: a press fires and sets 0.4, the timer drops by about 0.0167 per frame
        // and goes negative after about 24 frames, then each held frame with a negative timer
        // fires and sets 0.125, giving about eight repeats per second.
        if (keyDown())
        {
            act();
            continiousDelayLeft = countiniousDelayFirst;
        }

        // The press branch has just set the timer to 0.4, so a press never fires twice in the same
        // frame.
        if(keyPressed() && continiousDelayLeft < 0)
        {
            act();
            continiousDelayLeft = countiniousDelay;
        }

        if (keyUp())
        {
            continiousDelayLeft = countiniousDelayFirst;
        }

        // Counting stops once the timer is negative, so it stays negative until a press, repeat or
        // release sets it again.
        if (continiousDelayLeft >= 0)
        {
            continiousDelayLeft -= Time.deltaTime;
        }
    }

    private void UpdateXboxArrows()
    {
        float axisY = Input.GetAxis("360DpadY");
        // Inside the 0.01 dead zone the timer clears, so the next push past it fires on that same
        // frame.
        if (Mathf.Abs(axisY) < 0.01)
        {
            xboxDelayLeft = 0;
            return;
        }
        
        // A negative axis means down and calls HandleArrow(true), like the down arrow; this path
        // repeats at a fixed 0.4 s with no faster second rate.
        if (xboxDelayLeft <= 0)
        {
            HandleArrow(axisY < 0);
            xboxDelayLeft = xboxDelay;
        }

        xboxDelayLeft -= Time.deltaTime;
    }
}
