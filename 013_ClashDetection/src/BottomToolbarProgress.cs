/*
 * Singleton holder for the bottom toolbar's progress indicators. Awake initializes the issues
 * upload slider, and the public methods enable or disable the rooms, camera share and viewpoints
 * progress containers on request.
 */
using UnityEngine;
using iGUI;

using ui.common;
using messagesqueue;

public class BottomToolbarProgress : MonoBehaviour
{
    [SerializeField] private iGUIElement roomsProgressContainer;
    [SerializeField] private iGUIElement cameraShareProgressContainer;
    [SerializeField] private IssuesSyncSlider issuesUploadSlider;
    [SerializeField] private MessagesNotifier messagesNotifier;

    [SerializeField] private iGUIElement viewpointsProgressContainer;

    /// <summary>
    /// Resolved through the shared singleton accessor.
    /// </summary>
    public static BottomToolbarProgress Instance => aux.Singleton<BottomToolbarProgress>.Instance;

    private void Awake()
    {
        issuesUploadSlider.Init();
    }

    public void ToggleRoomsProgress(bool visible)
    {
        roomsProgressContainer.setEnabled(visible);
    }

    public void ToggleCameraShareProgress(bool visible)
    {
        cameraShareProgressContainer.setEnabled(visible);
    }

    public void ToggleViewpointsProgress(bool visible)
    {
        viewpointsProgressContainer.setEnabled(visible);
    }
}
