/*
 * Shows a clash test's issue-automation tags as its own tags plus inherited tags, and edits them
 * through a tag picker. The picker is offered every project tag, plus any own or inherited tag
 * that the project does not yet have. Only the test's own tags are preselected. On confirm, any
 * new tags are first created in the project, and then the selection is stored on the clash test.
 */
using amazon.lib;
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ClashDetection.TestPanel;
using info;

namespace ClashDetection.IssueAutomation.Simple
{
	public class TagsFieldController : FieldController<ListEditableInfo.RefreshData, ListEditableInfo>
	{
        private TagsEditController editController;

		public TagsFieldController(ListEditableInfo view, TagsEditController editController) : base(view)
		{
            this.editController = editController;
		}

		protected override ListEditableInfo.RefreshData GetViewData()
		{
            List<string> tagsList = null;
            List<string> inheritedAllTagsList = null;
            // With no clash test, both lists stay null and the view gets null lists.
            clashTest?.GetAutomationTagsUniqueSeparate(out tagsList, out inheritedAllTagsList);

            var lData = new ListEditableInfo.RefreshData
            {
                mainList = tagsList,
                inheritedList = inheritedAllTagsList,
                baseData = GetBaseData()
            };
            return lData;
        }


        protected override bool TryOpenEditView()
        {
            var markers = Singleton<Markers2>.Instance;
            var tagsList = new List<string>(markers.GetTags());


            // Collects the preselection and removes duplicate own tags. Inherited tags are not
            // preselected.
            var hashset = new HashSet<string>();

            // Example: project tags A and B, own tags B and C, inherited tag D. The candidates
            // become A, B, C and D, and the preselection is B and C.
            clashTest.GetAutomationTagsUniqueSeparate(out var currentTags, out var inheritedTags);

            if (currentTags != null)
            {
                foreach (string tag in currentTags)
                {
                    if (!markers.TagExists(tag))
                        tagsList.Add(tag);

                    hashset.Add(tag);
                }
            }

            if (inheritedTags != null)
            {
                foreach (string tag in inheritedTags)
                    if (!markers.TagExists(tag))
                        tagsList.Add(tag);
            }


            return editController.TryOpenEdit(tagsList, hashset.ToList(), view.EditBtnTransform, EditController_OnComplete);
        }

        private void EditController_OnComplete(bool isApplyChanges, List<string> selectedTags)
        {
            if (isApplyChanges)
            {
                ApplyEditResult(selectedTags);
            }
            HandleEditViewClosed();
        }

        private void ApplyEditResult(List<string> tagsToSelect)
        {
            // New tags are created in the project before they are written to the test, so every
            // stored tag also exists as a project tag.
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(tagsToSelect);
            
            var result = IssueAutomationHelper.SetAutomationTags(clashTest, tagsToSelect);
            if (!result.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation tags for clash test {0} - result {1}", clashTest.Name, result);
            }
        }
    }
}
