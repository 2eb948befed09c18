/*
 * Adds to ComboBox5 a title showing the selected item and a toggle that mirrors the open state.
 * Title updates are deferred: a selection change, a language change, a new unselected title or
 * Start only set a flag, and Update redraws once while the expand button is visible.
 */
using Daltalia.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class ExpandableComboBox5 : ComboBox5
    {
        [SerializeField]
        private SpriteToggle5 toggle;

        [SerializeField]
        private Text title;

        public bool Interactable
        {
            get
            {
                return expandButton.interactable;
            }

            set
            {
                expandButton.interactable = value;
            }
        }

        private string _unselecteLocalizedTitle;

        public string UnselecteLocalizedTitle
        {
            get
            {
                return _unselecteLocalizedTitle;
            }

            set
            {
                // Assigning the same string raises no repaint.
                if (_unselecteLocalizedTitle == value)
                {
                    return;
                }

                _unselecteLocalizedTitle = value;
                FireRepaintRequest();
            }
        }

        protected override void Start()
        {
            base.Start();

            OnExpandedChanged += (bool expanded) =>
            {
                // The toggle is optional and skipped when unassigned.
                if (toggle != null)
                {
                    toggle.SetState(expanded);
                }
            };

            Items.OnSelectedItemWasChanged += FireRepaintRequest;

            LocalizationImpl.Instance.OnLanguageWasChanged += FireRepaintRequest;

            FireRepaintRequest();
        }

        private void RepaintExpandButton()
        {
            // The title comes from the selected item's view when it is a RadioGroupTextItem5; with
            // no selection or another view type, UnselecteLocalizedTitle is shown.
            var item = Items.GetView(Items.SelectedItem) as RadioGroupTextItem5;
            title.text = item != null ? item.Title : UnselecteLocalizedTitle;
        }

        bool _doesNeedRepaint;

        void Update()
        {
            if (!UIHelper.IsVisible(expandButton))
            {
                return;
            }

            // A request made while the button is hidden waits until it is visible again.
            if (_doesNeedRepaint)
            {
                Repaint();
                _doesNeedRepaint = false;
            }
        }

        public void FireRepaintRequest()
        {
            _doesNeedRepaint = true;
        }

        void Repaint()
        {
            RepaintExpandButton();
        }
    }
}
