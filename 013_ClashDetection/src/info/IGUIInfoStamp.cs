/*
 * Stamp info panel that always shows a single iGUIMarkerInfoSingle view and rebuilds its edit item
 * from a marker and an optional clash pair. Awake runs the base setup first, so ge exists before
 * the single view is initialised with it. The single view's edit-toggle event is forwarded through
 * OnTogglingSingleEditGUI.
 */
using System;
using UnityEngine;


namespace info
{
    /// <summary>
    /// Handles stamp control
    /// it has single marker
    /// </summary>
    public class IGUIInfoStamp : IssueInfoControllerBase<iGUIMarkerInfoSingle>, iMarkerPanel
    {
        public event Action<bool> OnTogglingSingleEditGUI = delegate { };
        public event Action OnTakePhoto = delegate { };
        [SerializeField]
        iGUIMarkerInfoSingle guiSingle;

        protected override void Awake()
        {
            base.Awake();
            guiSingle.Init(ge);
            ge.OnToggledEditGUI += HandleSingleToggledEditGUI;
        }
        protected override void Start()
        {
            base.Start();
            guiCurrent = guiSingle;
        }

        public void Refresh(MarkerComponent comp, ClashPair? clash)
        {
            // This is set before Clear because the base Clear calls guiCurrent.Clear.
            guiCurrent = guiSingle;

            if (comp == null)
            {
                Clear();
                return;
            }
            Action onTakePhoto = null;
            // The photo callback is passed only when a camera exists; otherwise the item receives
            // null.
            if (PhotoTaker.HasCamera())
            {
                onTakePhoto = () => { OnTakePhoto(); };
            }

            IssueSingleEditItem item = new IssueSingleEditItem(comp, clash, onTakePhoto);
            currentInfoItem = item;
            guiSingle.Refresh(item);
        }
        void HandleSingleToggledEditGUI(bool editVisible)
        {
            OnTogglingSingleEditGUI(editVisible);
        }
    }
}
