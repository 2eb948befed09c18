/*
 * Wraps an Element button. The click callback is subscribed once in the constructor and runs
 * whichever action was set last, so Refresh and Clear swap the action without subscribing again.
 * Clear leaves interactability unchanged.
 */
using System;
using ui.common;

namespace info
{
    public class GUIInfoButton : IClearable
    {
        private Element editButton;

        public GUIInfoButton(Element editButton)
        {
            this.editButton = editButton;
            editButton.clickCallback += HandleEditClicked;
        }

        public void Refresh(Action EditHandler, bool isIntercatable)
        {
            SetEditInteractable(isIntercatable);
            SetEditAction(EditHandler);
        }

        private void HandleEditClicked()
        {
            OnEdit?.Invoke();
        }

        private void SetEditInteractable(bool interactable)
        {
            editButton.Interactable = interactable;
        }

        public void Clear()
        {
            SetEditAction(null);
        }

        /// <summary>
        /// Assigned rather than added to, so it holds only the latest action; when it is null,
        /// clicks do nothing.
        /// </summary>
        event System.Action OnEdit;


        private void SetEditAction(System.Action act)
        {
            OnEdit = act;
        }
    }
}
