/*
 * Base view for an info row with an edit button and a background. Awake wraps the button in a
 * GUIInfoButton. Refresh sets the button's action and interactability and tints the background
 * light blue when the selection is shown, otherwise white. Clear removes the button's action.
 */
using iGUI;
using System;
using UnityEngine;
using ui.common;

namespace info
{
    public class GUIEditInfoFiled : MonoBehaviour, IChangeVisible, IClearable
    {
        public struct Data 
        {
            public bool isEditable;
            public Action EditHandler;
            public bool showSelectionBackground;

        }

        [SerializeField] protected iGUIElement container;

        [SerializeField] iGUIElement background;

        [SerializeField] Element editButton;

        private GUIInfoButton editButtonController;

        /// <summary>
        /// Refresh and Clear use the controller created here, so an override must call this base.
        /// </summary>
        protected virtual void Awake()
        {
            editButtonController = new GUIInfoButton(editButton);
        }

        protected void Refresh(Data data)
        {
            editButtonController.Refresh(data.EditHandler, data.isEditable);

            SetBackgroundColor(data.showSelectionBackground);
        }

        void IChangeVisible.SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void SetBackgroundColor(bool showSelection)
        {
            background.setBackgroundColor(showSelection ? ColorsDef.lightBlueInfo : Color.white);
        }


        void IClearable.Clear()
        {
            editButtonController.Clear();
        }
    }
}
