/*
 * An abstract base that keeps a tab and the panel at the same index selected together. Setting
 * ActiveTabId picks tabs[i] and panels[i], unselects the previous pair and selects the new one.
 * The holder element, fetched in Awake, backs the Visibled flag.
 */
using UnityEngine;
using iGUI;


[RequireComponent(typeof(iGUIElement))]
public abstract class iGUITabManager : MonoBehaviour
{
    public bool Visibled
    {
        get { return holder.enabled; }
        set
        {
            if (holder.enabled == value)
                return;

            holder.setEnabled(value);
        }
    }

    public iGUICustomTab[] tabs;
    public iGUICustomPanel[] panels;

    // ActiveTab & ActivePanel
    // You can't set it, but you can set the ActiveTabId value, and ActiveTab & ActivePanel will get the corresponding values
    private int activeTabId = -1;

    /// <summary>
    /// The index must be below both array lengths; for example, with three tabs and two panels,
    /// setting 2 logs a warning and leaves the current selection unchanged.
    /// </summary>
    public int ActiveTabId
    {
        get
        {
            return activeTabId;
        }

        set
        {
            if (tabs.Length <= value || panels.Length <= value)
            {
                DebugConsole.LogWarning("Initialize tabs and panels!");
                return;
            }

            activeTabId = value;

            ActiveTab = tabs[activeTabId];
            ActivePanel = panels[activeTabId];
        }
    }

    private iGUICustomTab activeTab;
    public iGUICustomTab ActiveTab
    {
        get
        {
            return this.activeTab;
        }
        // The previous tab is unselected only when it differs from the new one. Select is called
        // on the new value even when it is the same, and a null value just clears the selection.
        private set
        {
            if (activeTab != null && activeTab != value)
            {
                // reset previous tab
                activeTab.UnSelect();
            }

            this.activeTab = value;

            if (activeTab != null)
            {
                activeTab.Select();
            }
        }
    }

    private iGUICustomPanel activePanel;
    public iGUICustomPanel ActivePanel
    {
        get
        {
            return this.activePanel;
        }
        private set
        {
            if (activePanel != null && activePanel != value)
            {
                // reset previous panel
                activePanel.UnSelect();
            }

            this.activePanel = value;

            if (activePanel != null)
            {
                activePanel.Select();
            }
        }
    }

    /// <summary>
    /// Returns null with a warning when the index is past the end of panels.
    /// </summary>
    public iGUICustomPanel GetPanel(int index)
    {
        if (panels.Length <= index)
        {
            DebugConsole.LogWarning("Initialize panels!");
            return null;
        }

        return panels[index];
    }

    /// <summary>
    /// Subclasses that override Awake must call this base, or holder stays null and Visibled
    /// throws.
    /// </summary>
    protected virtual void Awake()
    {
        holder = GetComponent<iGUIElement>();
    }

    public iGUIElement holder { get; private set; }
}
