/*
 * Shows a test's access state in a table cell with a caption, a pen or lock icon, a tooltip and a
 * style on a multi-state button. Refresh(caption, state) stores the state and picks the icon. The
 * private Refresh then maps that state and the selection flag to a style index. SetIsSelected
 * feeds the same mapping, so either call order ends with a style that matches both values.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
    public class AccessColumn : ColumnElement
    {
        /// <summary>
        /// Horizontal space reserved beside the caption; the caption gets the column width minus
        /// this.
        /// </summary>
        private const int Offset = 39;

        [SerializeField] private Image Icon;
        [SerializeField] private Text Caption;

        [SerializeField] private ui6.MultiStateButton6 StyleController;
        [SerializeField] private Sprite LockSpr;
        [SerializeField] private Sprite PenSpr;
        [SerializeField] private StaticTooltip tooltip;

        private bool isSelected;
        
        /// <summary>
        /// The numeric values go straight to StyleController.SetState, so renumbering them changes
        /// which visual state is shown.
        /// </summary>
        public enum eSelectableStyles
        {
            Ok = 0,
            BlockedByUser = 1,
            BlockedByUserSelected = 2,
            NoPermission = 3,
            NoPermissionSelected = 4,
            Editing = 5
        }

        private eAccessState accessState;

        public void SetTooltipCaption(string caption)
        {
            tooltip.SetText(caption);
        }
        
        public override void SetIsSelected(bool value)
        {
            base.SetIsSelected(value);
            isSelected = value;
            Refresh();
        }

        public void Refresh(string caption, eAccessState state)
        {
            Caption.text = caption;
            accessState = state;
            // Editing and LocalTest show the pen sprite; every other state shows the lock.
            Icon.sprite = state == eAccessState.Editing || state == eAccessState.LocalTest ? PenSpr : LockSpr;
            Refresh();
        }

        private void Refresh()
        {
            eSelectableStyles localStyle = eSelectableStyles.Ok;
            // OK, Editing and LocalTest look the same whether selected or not; a state not listed
            // here falls back to Ok.
            switch (accessState)
            {
                case eAccessState.OK:
                    localStyle = eSelectableStyles.Ok;
                    break;
                case eAccessState.LockedByUser:
                    localStyle = isSelected ? eSelectableStyles.BlockedByUserSelected : eSelectableStyles.BlockedByUser;
                    break;
                case eAccessState.NoPermission:
                    localStyle = isSelected ? eSelectableStyles.NoPermissionSelected : eSelectableStyles.NoPermission;
                    break;
                case eAccessState.Editing:
                case eAccessState.LocalTest:
                    localStyle = eSelectableStyles.Editing;
                    break;
            }

            StyleController.SetState((int) localStyle);
        }

        public override void OnWidthChangeHandler()
        {
            // For example, a 100-wide column leaves 61 for the caption; a 30-wide column gives -9,
            // which the next line clamps to 0.
            var width = RectTransform.rect.width - Offset;
            width = Mathf.Max(0, width);

            Caption.rectTransform.sizeDelta = new Vector2(width, Caption.rectTransform.sizeDelta.y);
        }
    }
}
