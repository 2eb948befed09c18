/// <summary>
/// Gamepad inputs: face buttons, bumpers, triggers, and up and down on the right stick.
/// </summary>
public enum GamepadButtons
{
    A, B, X, Y,
    LB, RB,
    LT, RT,
    RightAxisUp,
    RightAxisDown
}
