/*
 * Preference panel view that tracks whether its Area is shown and keeps a repaint flag; showing or
 * hiding the panel raises the flag, and Update clears it only while the panel is visible.
 */
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Area))]
public sealed class CameraPreferencesController : MonoBehaviour, PreferencePanelController.IView
{
    #region Lifecycle

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    private void Update()
    {
        if (!IsVisible)
            return;

        if (doesNeedRepaint)
        {
            doesNeedRepaint = false;
        }
    }

    #endregion Lifecycle

    #region IView impl

    public bool IsVisible
    { get { return iGUIHelper.IsVisible(holder); }
        set
        {
            // Assigning the current state returns early, so no repaint is requested.
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Only sets the flag; Update acts on it on a later frame.
    /// </summary>
    public void FireRepaintRequest() { doesNeedRepaint = true; }

    #endregion IView impl

    #region Internals

    private bool doesNeedRepaint;
    private Area holder;

    #endregion Internals
}
