/*
 * The right-hand part of a revision row: a clickable strip of cells for date/time, author, total
 * clashes, clash groups and issues, plus an archived marker. A presenter fills the captions, sets
 * the selected and passive flags, and calls RefreshSizeAndPositions with the current headers so
 * each cell sits under its column. The two flags are merged into one button state, and selection
 * takes priority. Clicks are re-raised through OnClicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionAddView : MonoBehaviour
    {
        public event Action OnClicked;

        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private RevisionDateTimeColumnView dateTimeCaption;
        [SerializeField] private ColumnView authorCaption;
        [SerializeField] private ColumnView totalClashesCaption;
        [SerializeField] private ColumnView clashGroupsCaption;
        [SerializeField] private ColumnView issuesCaption;
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private SelInspector.ButtonStateController buttonStateController;

        /// <summary>
        /// This marker is shown exactly while the row is passive; see SetIsPassive.
        /// </summary>
        [SerializeField] private GameObject archivedCaptionObj;

        /// <summary>
        /// Both flags are kept so that RefreshStyle can decide from the pair, whichever setter ran
        /// last.
        /// </summary>
        private bool isSelected;
        private bool isPassive;

        private void Awake()
        {
            clickArea.OnClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });
        }

        public SelInspector.ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }

        public void SetAsLocalChanges()
        {
            // Hides the date and time texts and shows the local-changes caption instead.
            // SetDayTimeCaption switches back.
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(true);
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        public void SetIsPassive(bool value)
        {
            // The archived marker follows the passive flag even while the row is selected,
            // although the button state is then Selected.
            archivedCaptionObj.SetActive(value);
            isPassive = value;
            RefreshStyle();
        }

        private void RefreshStyle()
        {
            // Priority is Selected, then Disabled, then Normal. A row that is selected and passive
            // gets Selected. A row that is passive and not selected gets Disabled.
            clickArea.SetState(isSelected ? MultiStateButton6.eStates.Selected :
                isPassive ? MultiStateButton6.eStates.Disabled :
                MultiStateButton6.eStates.Normal);
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }

        public void SetDayTimeCaption(string date, string time)
        {
            // Leaves any local-changes mode set by an earlier SetAsLocalChanges call, so the date
            // and time texts become visible again.
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(false);
            dateTimeCaption.SetCaption(date, time);
        }

        public void SetAuthorCaption(string value)
        {
            authorCaption.SetCaption(value);
        }

        public void SetTotalClashesCaption(string value)
        {
            totalClashesCaption.SetCaption(value);
        }

        public void SetClashGroupsCaption(string value)
        {
            clashGroupsCaption.SetCaption(value);
        }

        public void SetIssuesCaption(string value)
        {
            issuesCaption.SetCaption(value);
        }

        // columns
        public void RefreshSizeAndPositions(List<HeaderPresenter> headers)
        {
            // Cells are laid out left to right in header order, starting at x = 0, and x grows
            // only for headers this view has a cell for. Take headers Number(50), DateTime(240),
            // Author(140): DateTime goes at 0 and Author at 240, because Number has no cell here
            // and is skipped.
            var x = 0f;
            foreach (var header in headers)
            {
                if (SetColumnSizeAndPosition(header.Type, header.Width, x))
                {
                    x += header.Width;
                }
            }
        }

        private bool SetColumnSizeAndPosition(HeaderPresenter.eHeaderType type, float width, float x)
        {
            // Number, and any other type without a case, leaves this null. The method then returns
            // false, so the caller does not advance x.
            IHasWidthAndPosition columnView = null;
            switch (type)
            {
                case HeaderPresenter.eHeaderType.Author:
                    columnView = authorCaption;
                    break;
                case HeaderPresenter.eHeaderType.ClashGroups:
                    columnView = clashGroupsCaption;
                    break;
                case HeaderPresenter.eHeaderType.DateTime:
                    columnView = dateTimeCaption;
                    break;
                case HeaderPresenter.eHeaderType.Issues:
                    columnView = issuesCaption;
                    break;
                case HeaderPresenter.eHeaderType.TotalClashes:
                    columnView = totalClashesCaption;
                    break;
                default:
                    break;
            }

            if (columnView != null)
            {
                columnView.SetPosition(x);
                columnView.SetWidth(width);
                return true;
            }

            return false;
        }
    }
}
