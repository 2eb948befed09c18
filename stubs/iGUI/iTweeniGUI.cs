// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): iTweeniGUI, the copy of iTween shipped
// with iGUI. It is the iTween stand-in under this name (ValueTo, Stop, Hash and EaseType come from iTween).
public class iTweeniGUI : iTween
{
}
