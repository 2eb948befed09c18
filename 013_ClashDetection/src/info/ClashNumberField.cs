/*
 * Shows a clash number in an element that acts as a button. The element's click action and
 * interactability are handled by a GUIInfoButton created in Awake. Refresh sets the text and
 * passes on the handler and clickable flag. Clear removes the handler.
 */
using iGUI;
using System;
using UnityEngine;
using ui.common;

namespace info
{
    public class ClashNumberField : MonoBehaviour, IRefreshableBy<ClashNumberField.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public string number;
            public Action ClickHandler;
            public bool isClickable;
        }

        [SerializeField] iGUIElement container;
        [SerializeField] Element number;

        GUIInfoButton buttonController;

        void IClearable.Clear()
        {
            if (buttonController != null)
            {
                buttonController.Clear();
            }
        }

        void Awake()
        {
            buttonController = new GUIInfoButton(number);
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            number.Title = data.number;
            // The controller exists only after Awake; before then only the text is updated.
            if (buttonController != null)
                buttonController.Refresh(data.ClickHandler, data.isClickable);
        }
    }
}
