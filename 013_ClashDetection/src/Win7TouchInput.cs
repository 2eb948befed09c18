/// <summary>
/// The Windows touch hook (WM_TOUCH messages of the player window). IsExist tells the buttons that
/// touches come through it, not through Unity's touches. The hook belongs to the Windows player's
/// native layer, which is not part of this build, so it never exists here.
/// </summary>
public static class Win7TouchInput
{
    public static bool IsExist { get; private set; }
}
