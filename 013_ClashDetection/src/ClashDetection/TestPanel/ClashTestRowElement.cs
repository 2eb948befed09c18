/*
 * One row of the clash test table, holding one element per column. Awake routes clicks, right
 * clicks and double clicks from the row's own areas and from every column into the row's three
 * events, so listeners subscribe once per row. Selection is pushed down to the row style and to
 * all columns. GetColumnByType lets callers reach a column by header type.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ResultsPanel;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
    public class ClashTestRowElement : MonoBehaviour
    {
        /// <summary>
        /// Column references are assigned in the Inspector; each must be set, since Awake
        /// subscribes to every one without a null check.
        /// </summary>
        public AccessColumn AccessColumn;
        public LabelColumnElement ClashesColumn;
        public LabelColumnElement GroupsColumn;
        public StandartColumnElement ClashingColumn;
        public StandartColumnElement ResolvedColumn;
        public StandartColumnElement NewColumn;
        public IconColumnElement ITSyncColumn;
        public IconColumnElement CDStatusColumn;
        public StampPriorityColumnElement PriorityColumn;
        public StampColumnElement StampColumn;
        public LabelColumnElement AssigneeColumn;
        public LabelColumnElement DeadlineColumn;
        public LabelColumnElement IssuesColumn;
        public LabelColumnElement CreatedAtColumn;
        public LabelColumnElement CreatedByColumn;
        public LabelColumnElement ClashDetectionAtColumn;
        public LabelColumnElement ClashDetectionByColumn;
        public LabelColumnElement SyncedWithITAtColumn;
        public LabelColumnElement SyncedWithITByColumn;

        [SerializeField] private RectTransform RectTransform;
        [SerializeField] private ui6.MultiStateButton6 StyleController;

        public event Action OnClicked;
        public event Action OnRightClicked;
        public event Action OnDoubleClicked;
        
        [SerializeField] private SelInspector.ButtonStateController ButtonStateController;
        /// <summary>
        /// Built in Awake; SetIsSelected and GetButtonStateControllers loop over it, so they need
        /// Awake to have run first.
        /// </summary>
        private List<IColumnElement> columns;
        [SerializeField] private RightClickArea rightClickArea;
        [SerializeField] private DoubleClickButton ClickArea;
        private bool isSelected;

        private void Awake()
        {
            // The row's own click areas and, below, each column raise the same three events, so a
            // click anywhere on the row reads the same to listeners.
            rightClickArea.onRightClick += () => { OnRightClicked?.Invoke(); };
            ClickArea.onClick.AddListener(() => { OnClicked?.Invoke(); });
            ClickArea.onDoubleClick.AddListener(() => { OnDoubleClicked?.Invoke(); });

            // The order here sets the order of the column controllers returned by
            // GetButtonStateControllers, after the row's own one.
            columns = new List<IColumnElement>
            {
                AccessColumn,
                ClashesColumn,
                GroupsColumn,
                ClashingColumn,
                ResolvedColumn,
                NewColumn,
                ITSyncColumn,
                CDStatusColumn,
                PriorityColumn,
                StampColumn,
                AssigneeColumn,
                DeadlineColumn,
                IssuesColumn,
                CreatedAtColumn,
                CreatedByColumn,
                ClashDetectionAtColumn,
                ClashDetectionByColumn,
                SyncedWithITAtColumn,
                SyncedWithITByColumn
            };
            
            foreach (var col in columns)
            {
                col.OnClicked += () => { OnClicked?.Invoke(); };
                col.OnRightClicked += () => { OnRightClicked?.Invoke(); };
                col.OnDoubleClicked += () => { OnDoubleClicked?.Invoke(); };
            }
        }

        public void SetPosition(float x, float y)
        {
            RectTransform.anchoredPosition = new Vector2(x, -y);
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;

            // State 1 is the selected style and 0 the normal one; each column then updates its own
            // look.
            StyleController.SetState(value ? 1 : 0);
            foreach (var col in columns)
            {
                col.SetIsSelected(value);
            }
        }

        public List<SelInspector.ButtonStateController> GetButtonStateControllers()
        {
            // The row's own controller always comes first; columns that return null are skipped,
            // so the list length is one plus the number of columns that have a controller.
            var list = new List<SelInspector.ButtonStateController> {ButtonStateController};

            foreach (var element in columns)
            {
                var controller = element.GetButtonStateController();
                if (controller != null)
                {
                    list.Add(controller);
                }
            }

            return list;
        }

        /// <summary>
        /// Maps a header type to the column element that draws it; the switch has a case for each
        /// of the 19 column fields.
        /// </summary>
        public IColumnElement GetColumnByType(eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Access:
                    return AccessColumn;
                case eHeaderType.Clashes:
                    return ClashesColumn;
                case eHeaderType.Assignee:
                    return AssigneeColumn;
                case eHeaderType.CDStatus:
                    return CDStatusColumn;
                case eHeaderType.Clashing:
                    return ClashingColumn;
                case eHeaderType.Deadline:
                    return DeadlineColumn;
                case eHeaderType.Groups:
                    return GroupsColumn;
                case eHeaderType.Issues:
                    return IssuesColumn;
                case eHeaderType.ITSync:
                    return ITSyncColumn;
                case eHeaderType.New:
                    return NewColumn;
                case eHeaderType.Priority:
                    return PriorityColumn;
                case eHeaderType.Resolved:
                    return ResolvedColumn;
                case eHeaderType.Stamp:
                    return StampColumn;
                case eHeaderType.CreatedAt:
                    return CreatedAtColumn;
                case eHeaderType.CreatedBy:
                    return CreatedByColumn;
                case eHeaderType.ClashDetectionAt:
                    return ClashDetectionAtColumn;
                case eHeaderType.ClashDetectionBy:
                    return ClashDetectionByColumn;
                case eHeaderType.SyncWithITAt:
                    return SyncedWithITAtColumn;
                case eHeaderType.SyncWithITBy:
                    return SyncedWithITByColumn;
                // Any other type is logged as an error and yields null, so callers must handle a
                // null column.
                default:
                    Debug.LogError($"Unhandled column type {type}");
                    return null;
            }
        }
    }
}
