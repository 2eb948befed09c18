/*
 * Holds scene references for the clash view settings panel: dropdown menus, appearance and
 * highlight buttons with their captions, viewpoint, camera and section-box controls, and a gesture
 * handler. It has no logic of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using ui6;

public class RuntimeClashViewSettingsView : MonoBehaviour
{
    
    public AppProfiler.Dropdown DropdownMenu;
    public AppProfiler.Dropdown DropdownMenuWithSearch;
    public AppProfiler.DropdownButton AppearanceDropdownButton;
    public Text AppearanceCaption;
    public AppProfiler.DropdownButton HighlightSelectedClashesDropdownButton;
    public Text HighlightSelectedClashesCaption;
    public AppProfiler.DropdownButton HighlightUnselectedClashesDropdownButton;
    public Text HighlightUnselectedClashesCaption;
    public ToggleButton6 AutosaveViewpointChackbox;
    public Button ButtonSaveViewpoint;
    public ToggleButton6 LockCameraCheckbox;
    public ToggleButton6 LockSectionBoxCheckbox;
    public GUIGesturesHandler5 GestureHandler;
}
