/*
 * Shows and edits the tags of one issue. The view lists the marker's tags, the editor offers all
 * project tags with the marker's own tags preselected, and the result replaces the marker's tags
 * at once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using static vim.Marker;
using LSingleton = aux.Singleton<Markers2>;

namespace info
{
	public class IssueTagsSingleEditableInfo : 
		IssueSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
	{
		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoTagsSingleController;

		public IssueTagsSingleEditableInfo(MarkerComponent issue) : base(issue, Field.Tags, OP.EditTags)
		{
		}

		protected override MarkerEditInfoListField.RefreshData GetViewData()
		{
			// Duplicates are dropped through the HashSet and the list is sorted with the default
			// string comparer, so [b, a, b] shows as [a, b].
			var mainData = new HashSet<string>(MarkersHelper.notNullTags(marker)).ToList();
			mainData.Sort();
			
			return new MarkerEditInfoListField.RefreshData
			{
				mainList = mainData,
				inheritedList = null,
				baseData = GetBaseEditData()
			};
		}

		protected override GUIMarkerEditTags.RefreshData GetEditData()
		{
			return new GUIMarkerEditTags.RefreshData
			{
				addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(OP.CreateTag),
				addButtonVisible = true,
				allTags = LSingleton.Instance.GetTags(),
				selected = MarkersHelper.notNullTags(marker),
				OnReturn = ReturnFromEditHandler,
			};
		}

		protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
		{
			ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
		}

		protected override void ApplyChanges(List<string> editedData)
		{
			// Unknown tags are created in the project first, then the marker's tag list is set to
			// editedData.
			LSingleton.Instance.CreateTagsInProjectIfAnyNew(editedData);
			MarkersHelper.ChangeTags(marker, editedData, true);
		}
	}
}
