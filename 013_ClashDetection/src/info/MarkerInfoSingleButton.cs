/*
 * A single button whose click runs the handler supplied by the latest Refresh. Clear drops that
 * handler, so clicks afterwards do nothing. The click callback is subscribed once in Awake and
 * only forwards the click.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace info
{
    public class MarkerInfoSingleButton : MonoBehaviour, IRefreshableBy<MarkerInfoSingleButton.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public System.Action ClickHandler;
        }

        [SerializeField]
        private iGUIElement container;
        [SerializeField]
        private ui.common.Element button;

        private event System.Action ClickHandler;

        private void Awake()
        {
            button.clickCallback += HandleClick;
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        private void HandleClick()
        {
            if (ClickHandler != null)
                ClickHandler();
        }

        public void Clear()
        {
            ClickHandler = null;
        }

        public void Refresh(RefreshData data)
        {
            // This is an assignment, not +=, so each Refresh replaces the previous handler instead
            // of adding to it.
            ClickHandler = data.ClickHandler;
        }
    }
}
