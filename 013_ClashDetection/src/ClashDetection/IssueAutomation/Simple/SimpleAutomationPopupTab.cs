/*
 * The simple automation tab of the issue automation popup shows six fields: stamp, priority,
 * assignee, deadline, watchers and tags. Each field controller pairs a serialized info view with
 * an edit controller from the edit context. Init creates them into allFields, and RefreshFields
 * and RefreshLocale pass each call on to every one of them. This tab holds no pending state, so
 * commit and type switching report success at once.
 */
using amazon.lib;
using ClashDetection.TestPanel;
using info;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Simple {
    public class SimpleAutomationPopupTab : MonoBehaviour, IIssueAutomationPopupTab {
        [SerializeField] GameObject holder = default;
        [SerializeField] LayoutElement layout = default;

        [SerializeField] StampEditableInfo stampInfo = default;
        [SerializeField] PriorityEditableInfo priorityInfo = default;
        [SerializeField] CommonEditableInfo deadlineInfo = default;
        [SerializeField] CommonEditableInfo assigneeInfo = default;
        [SerializeField] ListEditableInfo watchersInfo = default;
        [SerializeField] ListEditableInfo tagsInfo = default;
        List<IFieldController> allFields = new List<IFieldController>();
        StampFieldController stampFieldController;

        #region IIssueAutomationPopupTab implementation

        public bool Visible {
            get { return holder.activeSelf; }
            set { holder.SetActive(value); }
        }

        public void Init(IssueAutomationEditContext editContext) {
            // The two list fields are given the layout's preferred width to fit their items.
            watchersInfo.SetTotalAvailableWidth(layout.preferredWidth);
            tagsInfo.SetTotalAvailableWidth(layout.preferredWidth);

            stampFieldController = new StampFieldController(stampInfo, editContext.StampEditController);
            stampFieldController.OnChangesApplied += StampFieldController_OnChangesApplied;

            // The stamp controller is also kept in its own field, so its change handler can skip
            // it.
            allFields.Add(stampFieldController);
            allFields.Add(new PriorityFieldController(priorityInfo, editContext.PriorityEditController));
            allFields.Add(new AssigneeFieldController(assigneeInfo, editContext.AssigneeEditController));
            allFields.Add(new DeadlineFieldController(deadlineInfo, editContext.DeadlineEditController));
            allFields.Add(new WatchersFieldController(watchersInfo, editContext.WatchersEditController));
            allFields.Add(new TagsFieldController(tagsInfo, editContext.TagsEditController));
        }

        public void RefreshFields(ClashTestDataWrapper clashTest, bool isViewOnly) {
            // Each field reloads its data from the clash test with the same view-only flag.
            foreach(IFieldController fc in allFields) {
                fc.RefreshData(clashTest, isViewOnly);
            }
        }

        public void RefreshLocale() {
            foreach(IFieldController fc in allFields) {
                fc.RefreshView();
            }
        }

        public void TryCommitEditedState(Action<bool> callback) {
            // Nothing is staged on this tab, so committing always succeeds.
            callback?.Invoke(true);
        }

        public void TryPrepareSwitchToOtherType(Action<bool> callback) {
            callback?.Invoke(true);
        }

        #endregion IIssueAutomationPopupTab implementation

        /// <summary>
        /// After a stamp change is applied, every other field is redrawn with RefreshView, not
        /// reloaded with RefreshData; the stamp field itself is skipped.
        /// </summary>
        void StampFieldController_OnChangesApplied() {
            foreach(IFieldController fc in allFields) {
                if(fc == stampFieldController)
                    continue;
                fc.RefreshView();
            }
        }
    }
}
