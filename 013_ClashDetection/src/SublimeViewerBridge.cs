// New in the build: written from its callers (InputSystem, Scene, ProjectOpener, Markers2, SceneStamps, SceneBuilder_Render).
using UnityEngine;

/// <summary>
/// The viewer's side of the Sublime viewer window: whether the viewer is shown in that window, and
/// whether the window is maximized to the full screen.
/// </summary>
public class SublimeViewerBridge : MonoBehaviour
{
	public static SublimeViewerBridge Instance => aux.Singleton<SublimeViewerBridge>.Instance;

	/// <summary>
	/// True while the viewer runs inside the Sublime viewer window.
	/// </summary>
	public bool IsActive { get; set; }

	/// <summary>
	/// True while that window fills the screen.
	/// </summary>
	public bool IsFullMax { get; set; }
}
