/*
 * Info panel that shows one marker template through guiSingle. Awake initializes it with ge and
 * relays ge's edit-GUI toggles as OnTogglingSingleEditGUI. IsVisible and LateUpdate act on the
 * container element.
 */
using System;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using vim;
using info;

public class ManageStampsInfoPanel : InfoControllerBase<iGUIMarkerInfoSingle>
{
    public event Action<bool> OnTogglingSingleEditGUI;
    
    [SerializeField]
    private iGUIElement container;

    [SerializeField]
    private iGUIMarkerInfoSingle guiSingle;
    
    protected override void Awake()
    {
        base.Awake();

        this.guiSingle.Init(ge);
        this.ge.OnToggledEditGUI += HandleSingleToggledEditGUI;
    }

    protected override void Start()
    {
        base.Start();
        
        this.guiCurrent = guiSingle;
    }

    [NonSerialized]
    private bool refreshRectOnFirstLateUpdate = true;
    /// <summary>
    /// The container rect is refreshed once, on the first LateUpdate, and never again.
    /// </summary>
    private void LateUpdate()
    {
        if (refreshRectOnFirstLateUpdate)
        {
            refreshRectOnFirstLateUpdate = false;
            container.refreshRect();
        }
    }

    public bool IsVisible
    {
        set { container.setEnabled(value); }
    }

    /// <summary>
    /// guiCurrent is reset to guiSingle on every call. A null template clears the panel instead of
    /// refreshing it.
    /// </summary>
    public void Refresh(info.ISingleEditItem template)
    {
        this.guiCurrent = guiSingle;

        if (template == null)
        {
            Clear();
            return;
        }

        guiSingle.Refresh(template);
    }

    /// <summary>
    /// The event may have no subscribers, so it is checked before it is raised.
    /// </summary>
    private void HandleSingleToggledEditGUI(bool editVisible)
    {
        if (OnTogglingSingleEditGUI != null)
        {
            OnTogglingSingleEditGUI(editVisible);
        }
    }
}
