/*
 * One selectable row of a drop-down: its toggle button shows the Id, Select and UnSelect set the
 * button state, and a click is passed on to the controller's ProcessItem.
 */
using application;
using iGUI;
using UnityEngine;

namespace DropDownList
{
    [RequireComponent(typeof (iGUIToggleButtonExtented))]
    public class iGUIListItem : MonoBehaviour
    {
        private iGUIToggleButtonExtented button;

        public iGUIListManager controller;
        public string Id { get; private set; }

        private void Awake()
        {
            button = GetComponent<iGUIToggleButtonExtented>();
            button.clickCallback += clickCallBack;
        }

        public void Initialize(string _id, int index)
        {
            Id = _id;
            // Example: index 7 and Id "1280x720 (720p)" give the object name "007.1280x720
            // (720p)".
            gameObject.name = string.Format("{0:000}.{1}", index, Id);
            button.label.text = Id;
        }

        public void Select()
        {
            button.CurrentState = 1;
        }

        public void UnSelect()
        {
            button.CurrentState = 0;
        }

        public void Action()
        {
            // Clicks do nothing until a list manager has set controller.
            if(controller == null)
            {
                return;
            }
            controller.ProcessItem(this);
        }

        private void clickCallBack(iGUIElement caller)
        {
            Action();
        }
    }
}
