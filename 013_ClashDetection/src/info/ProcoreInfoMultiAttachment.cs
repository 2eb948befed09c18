/*
 * Shows one selectable row with a main caption, a hint and an action button, all overwritten by
 * each RefreshData snapshot. A button click is forwarded to the handler stored by the last
 * Refresh, and Clear drops that handler so later clicks do nothing. A selected row gets a light
 * blue background, and other rows are white.
 */
using iGUI;
using info;
using System;
using UnityEngine;
using ui.common;

namespace info
{
    public class ProcoreInfoMultiAttachment : MonoBehaviour, IRefreshableBy<ProcoreInfoMultiAttachment.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public bool isSelected;
            public bool isInteractable;
            public string mainCaption;
            public string hintCaption;
            public string btnCaption;
            public Action ClickHandler;
        }

        [SerializeField] private iGUIElement container = null;
        [SerializeField] private Element buttonElement = null;
        [SerializeField] private Element mainLabel = null;
        [SerializeField] private Element hintLabel = null;


        private event Action ClickHandler;


        private void Awake()
        {
            buttonElement.clickCallback += ButtonElement_clickCallback;
        }

        private void ButtonElement_clickCallback()
        {
            ClickHandler?.Invoke();
        }

        void IClearable.Clear()
        {
            ClickHandler = null;
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        /// <summary>
        /// This is an explicit interface implementation, so callers must hold the component as
        /// IRefreshableBy&lt;RefreshData&gt;. No field keeps its value from the previous snapshot.
        /// </summary>
        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            ClickHandler = data.ClickHandler;

            container.setBackgroundColor(data.isSelected ? ColorsDef.lightBlueInfo : Color.white);
            buttonElement.Interactable = data.isInteractable;
            buttonElement.Title = data.btnCaption;
            mainLabel.Title = data.mainCaption;
            hintLabel.Title = data.hintCaption;
        }
    }
}
