/*
 * Wires three bottom-toolbar toggle buttons to scene state: one clears the section cut and can
 * restore it, one clears the issue panel's custom cluster filter, and one shows or hides the
 * current sheet in 3D. Each class receives its ToggleButton in the constructor and needs Init
 * called once to subscribe to the button click and to a scene or panel event. Whenever that event
 * fires, the class recomputes the button's enabled or interactable flag and its visual state.
 */
using iGUI;
using ui.common;
using aux;
using UnityEngine;

namespace BottomToolbar
{
    public class ClearSectionToggle
    {
        private ToggleButton toggleBtn;
        /// <summary>
        /// Section cut captured when the toggle clears clipping; while it is non-null a restore is
        /// pending and the button stays interactable.
        /// </summary>
        private SectionCutSave lastSave;
        /// <summary>
        /// True only while ClearCut runs, so a clipping change raised during that call is
        /// recognised as this button's own.
        /// </summary>
        private bool changesByThisButton;

        public ClearSectionToggle(ToggleButton tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.clickCallback += HandleClick;
            SceneBuilder.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;
            UpdateToggleState();
        }

        private void HandleClick()
        {
            if( toggleBtn.IsOn )
            {
                lastSave = SectionCutSave.GetCurrent();
                changesByThisButton = true;
                LSingleton<section.Manager>.Instance.ClearCut();
                changesByThisButton = false;
            }
            else
            {
                // Restores the cut saved by the on-click and then forgets it; the refresh
                // afterwards reflects the restored clipping.
                SectionCutSave.Restore(lastSave);
                lastSave = null;
                UpdateToggleState();
            }
        }

        private void UpdateToggleState()
        {
            var sb = SceneBuilder.Instance;
            bool isClipping = sb != null && sb.Clipping && sb.IsSectionClipping;
            toggleBtn.Interactable = isClipping || lastSave != null;
            toggleBtn.CurrentState = isClipping ? 1 : 0;
        }

        private void SceneBuilder2_ClippingModeChanged(bool byMapClipping)
        {
            // A clipping change from elsewhere that is not map clipping drops the saved cut, so
            // the button then stays usable only while section clipping is on.
            if( !changesByThisButton && !byMapClipping )
                lastSave = null;
            UpdateToggleState();
        }
    }

    public class ResetClusterFilterButton
    {
        private ToggleButton toggleBtn;
        private bool canBeVisible;

        public ResetClusterFilterButton(ToggleButton tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.CurrentState = 1; // Действие (единственное)
            toggleBtn.clickCallback += HandleClick;
            Singleton<IssueFiltersPanel>.Instance.OnCustomIdsFilterChanged += Refresh;
        }

        public void SetCanBeVisible(bool canBeVisible)
        {
            this.canBeVisible = canBeVisible;
            Refresh();
        }
        
        private void Refresh()
        {
            // Enabled only when the owner allows it and a custom cluster filter is active;
            // rechecked on each filter change.
            toggleBtn.setEnabled(canBeVisible && (Singleton<IssueFiltersPanel>.Instance.HasCustomClusterFilterActive()));
        }
        
        private void HandleClick()
        {
            Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
        }
    }

    public class ShowCurrentSheet3DToggle
    {
        private ToggleButton toggleBtn;

        public ShowCurrentSheet3DToggle(ToggleButton tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.clickCallback += HandleClick;
            Singleton<SceneSheet>.Instance.visibleSheetChanged += HandleSheetChanged;
            UpdateToggleState();
        }

        private void HandleClick()
        {
            DisableScreenshot.Call();
            // Passes the negation of IsOn as read when the click callback runs, then tells the 3D
            // undo/redo manager that the section cut changed.
            Singleton<SceneSheet>.Instance.SetSheetVisible(!toggleBtn.IsOn);
            V50.UndoRedo3D.Instance.NotifySectionCutChanged();
        }

        private void UpdateToggleState()
        {
            toggleBtn.Interactable = Singleton<SceneSheet>.Instance.IsActive();
            toggleBtn.CurrentState = Singleton<SceneSheet>.Instance.IsVisible() ? 1 : 0;
        }

        private void HandleSheetChanged(string arg1, string arg2, Vector3 arg3)
        {
            UpdateToggleState();
        }
    }
}
