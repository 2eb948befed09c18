// New in the build: written from its callers (the issue tracker, markup, stamps and sheet screens' gesture lists).

/// <summary>
/// Takes every gesture while an iGUI message or popup registered with iGUIHelper is shown, so the
/// scene under it does not react.
/// </summary>
public sealed class IGUIMessageGestureBlocker : BoolGestureBlocker
{
    public static readonly IGUIMessageGestureBlocker Instance = new IGUIMessageGestureBlocker();

    private IGUIMessageGestureBlocker() : base(iGUIHelper.hasVisiblePopup)
    {
    }
}
