/*
 * Cell strip for one row of the multi-test revision list. Unlike RevisionAddView, it also owns the
 * Number cell and a local-changes line, so Number takes part in column layout and only Name gets
 * no cell. Presenters set captions and the selected and passive flags, and call
 * RefreshSizeAndPositions with the current headers. Clicks are re-raised through OnClicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using ClashDetection.ClashTestRevision;
using ColumnView = ClashDetection.ClashTestRevision.ColumnView;

namespace ClashDetection.MultiClashTestRevision
{
    public class MultiRevisionAddView : MonoBehaviour
    {
        public event Action OnClicked;

        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private RevisionDateTimeColumnView dateTimeCaption;
        [SerializeField] private ColumnView numberCaption;
        [SerializeField] private ColumnView authorCaption;
        [SerializeField] private ColumnView totalClashesCaption;
        [SerializeField] private ColumnView clashGroupsCaption;
        [SerializeField] private ColumnView issuesCaption;
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private SelInspector.ButtonStateController buttonStateController;

        [SerializeField] private GameObject archivedCaptionObj;
        /// <summary>
        /// Visible only in local-changes mode. SetAsLocalChanges shows it and SetNumberCaption
        /// hides it.
        /// </summary>
        [SerializeField] private GameObject localChangesLineObj;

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
            // The date cell shows its local-changes caption, the line appears and the number text
            // is cleared.
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(true);
            localChangesLineObj.SetActive(true);
            numberCaption.SetCaption(null);
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        public void SetIsPassive(bool value)
        {
            // The archived marker follows the passive flag alone, even while the row is selected.
            archivedCaptionObj.SetActive(value);
            isPassive = value;
            RefreshStyle();
        }

        private void RefreshStyle()
        {
            // Selected wins over passive, and passive wins over normal.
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
            // Takes only the date cell out of local-changes mode. SetNumberCaption hides the
            // local-changes line.
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(false);
            dateTimeCaption.SetCaption(date, time);
        }

        public void SetNumberCaption(string value)
        {
            numberCaption.SetCaption(value);
            // Setting a number hides the local-changes line. Whichever of this and
            // SetAsLocalChanges runs last decides which look remains.
            localChangesLineObj.SetActive(false);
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

        public void RefreshSizeAndPositions(List<HeaderPresenter> headers)
        {
            // Take headers Name(140), Number(50), DateTime(240): Number is placed at 0 and
            // DateTime at 50. Name has no cell here, so x does not grow for it.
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
            // Name falls through to default and leaves this null, so the method returns false.
            IHasWidthAndPosition columnView = null;
            switch (type)
            {
                case HeaderPresenter.eHeaderType.Number:
                    columnView = numberCaption;
                    break;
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
