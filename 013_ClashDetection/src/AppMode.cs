/// <summary>
/// Two ways the app can be displayed: in a window or fullscreen.
/// </summary>
public enum AppMode
{
	Windowed,
	Fullscreen
}
