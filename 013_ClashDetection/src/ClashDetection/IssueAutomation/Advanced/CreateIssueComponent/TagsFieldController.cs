/*
 * Tags field of a create-issue automation action, built on the shared multi-field base.
 * GetValueFromData splits tags into a main list and an inherited list, and GetViewData passes both
 * to the view unchanged. TryOpenEditView offers the known tags plus any listed tags that are not
 * yet known, and preselects only the main tags. On completion a confirmed result is applied, and
 * closing is reported either way. SetView must supply the edit controller before editing is
 * opened.
 */
using System.Collections.Generic;
using System.Linq;
using Evvirel.Clashes;
using info;


namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public class TagsFieldController : CreateIssueMultiFieldController
    {
        // Public methods.

        public void SetView(ListEditableInfo view, TagsEditController editController)
        {
            SetView(view);
            this.editController = editController;
        }

        /// <summary>
        /// Dropping the edit controller after the base release means a new one must come through
        /// SetView before the next edit.
        /// </summary>
        public override void ReleaseView()
        {
            base.ReleaseView();
            editController = null;
        }


        // Protected methods.

        protected override void GetValueFromData(SAdvancedAutomationActionCreateIssue data,
            SAdvancedAutomationActionCreateIssue defaultData, out List<string> mainList, out List<string> inheritedList)
        {
            IssueAutomationHelper.GetTagsUniqueSeparate(data, defaultData, out mainList, out inheritedList);
        }

        protected override ListEditableInfo.RefreshData GetViewData()
        {
            var baseData = GetBaseData();
            var refreshData = new ListEditableInfo.RefreshData()
            {
                mainList = mainList,
                inheritedList = inheritedList,
                baseData = baseData
            };

            return refreshData;
        }

        protected override bool TryOpenEditView()
        {
            var markers = aux.Singleton<Markers2>.Instance;
            // The tags are copied into a new list, so appending unknown tags below changes only
            // this local list.
            var allExists = new List<string>(markers.GetTags());
            var selected = new HashSet<string>();

            // Add not existing tags.
            if (mainList != null)
            {
                // Example: main tags "a" and "x", where "x" is unknown, make "x" an extra option,
                // and both tags are preselected. The HashSet drops repeated tags from the
                // selection.
                foreach (var tag in mainList)
                {
                    if (!markers.TagExists(tag))
                        allExists.Add(tag);

                    selected.Add(tag);
                }
            }

            if (inheritedList != null)
            {
                // Inherited tags are offered as options but never preselected.
                foreach (var tag in inheritedList)
                {
                    if (!markers.TagExists(tag))
                        allExists.Add(tag);
                }
            }

            return editController.TryOpenEdit(allExists, selected.ToList(), view.EditBtnTransform, EditController_OnComplete);
        }


        // Private methods.

        // Handlers.

        private void EditController_OnComplete(bool isApplyChanges, List<string> selectedTags)
        {
            // HandleEditViewClosed runs whether the edit was applied or cancelled.
            if (isApplyChanges)
                ApplyEditResult(selectedTags);

            HandleEditViewClosed();
        }


        // Fields.

        private TagsEditController editController;
    }
}
