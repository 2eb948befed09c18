/*
 * Shows and edits a stamp template's tags. The view splits the tags into the template's own set
 * and the inherited set, and sorts each. The editor gets all project tags and the template's own
 * list, never null. Any new tags are created in the project before the list is written to
 * mainData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using RTLTMPro;
using aux;

namespace info
{
	public class StampTemplateTagsSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
	{
		public StampTemplateTagsSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null) : base(mainData, parentData)
		{
		}

		protected override MarkerEditInfoListField.RefreshData GetViewData()
		{
			HashSet<string> main, inherited;
			// Splits mainData.Tags against the parent preset's tags, which are null when there is
			// no parent.
			MarkersHelper.GetSets(mainData.Tags, StampsHelper.TagsOrNull(parentData), out main, out inherited);
			var mainList = main.ToList();
			// Sorted with the default string comparer, so for example {"b","a"} becomes [a, b].
			mainList.Sort();
			var inheritedList = inherited.ToList();
			inheritedList.Sort();
			return new MarkerEditInfoListField.RefreshData(){
				mainList =  mainList,
				inheritedList = inheritedList,
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoTagsSingleController;

		protected override GUIMarkerEditTags.RefreshData GetEditData()
		{
			return new GUIMarkerEditTags.RefreshData(){
				addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value,
				addButtonVisible = true,
				allTags = Singleton<Markers2>.Instance.GetTags(),
				selected = StampsHelper.NotNullTags(mainData), // selected is not nullable, if it is null, error will occure
				OnReturn = ReturnFromEditHandler,
			};
		}

		protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
        {
            ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
		}

		protected override void ApplyChanges(List<string> editedData)
		{
			// Tags may not exist since user here can attach inherited tags, that were removed from project
			Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(editedData);
			StampsHelper.ChangeTags(mainData, editedData, true);
		}
	}
}
