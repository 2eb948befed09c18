/*
 * Shows a "no issues" panel when no scene is being built and the marker list is empty, rechecking
 * after marker loads, additions and deletions, project changes, scene loads and list syncs. While
 * the marker list is syncing, a progress indicator replaces the caption. The caption text is
 * rebuilt from localized strings at start and after each language change.
 */
using aux;
using UnityEngine;
using vim;

public class NoIssuesPanelVisibility : MonoBehaviour
{
    [SerializeField]
    iGUI.iGUIElement panel;
    [SerializeField]
    iGUI.iGUIElement lblsContainer;
    [SerializeField]
    ui.common.Element caption;
    [SerializeField]
    ui.common.Element indicator;

    private void Awake()
    {
        Singleton<Markers2>.Instance.OnMarkersLoaded += Refresh;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (p) => Refresh();
        Singleton<Markers2>.Instance.OnMarkersDeleted += (_) => Refresh();
        Singleton<Markers2>.Instance.OnMarkersAdded += (_) => Refresh();
        Singleton<GUIMarkers>.Instance.OnOpenedPanelsCountChanged += SetCaptionMarginFromRight;

        SceneLoader.Instance.SceneLoaded += Refresh;

        vim.Marker.api.OnSyncList += (_, __) => Refresh();

        Localize();
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += Localize;
    }

    void Localize()
    {
        this.caption.Title = aux.UserText.noIssuesInProject + "\n\n" + aux.UserText.createFirstIssue + "\n\n" + aux.UserText.press_2D_or_3D;
    }

    void Refresh()
    {
        // A non-null SceneBuilder instance hides the panel even when there are no markers.
        bool shouldBeEnabled = SceneBuilder.Instance == null && Singleton<Markers2>.Instance.markers.Count == 0;

        panel.setEnabled(shouldBeEnabled);

        if (shouldBeEnabled)
        {
            bool isSyncingList = vim.Marker.api.IsSyncingList();
            this.caption.setEnabled(!isSyncingList);
            this.indicator.setEnabled(isSyncingList);
        }
    }

    void SetCaptionMarginFromRight(int margin)
    {
        // The right margin grows by 256 per opened marker panel; e.g. two open panels give a
        // margin of 512.
        lblsContainer.setMargin(new RectOffset(0, 256 * margin, 0, 0));
    }
}
