/*
 * Shows and edits a stamp template's watchers, which are stored as emails. The view splits own and
 * inherited watchers, sorts each list by email and then maps them to names or emails. The editor
 * gets the account's users with the template's watchers selected, and unknown watchers are
 * appended to that list. The chosen users are saved back as their emails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using RTLTMPro;
using aux;

namespace info
{
	public class StampTemplateWatchersSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>>
	{
		public StampTemplateWatchersSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null) 
			: base(mainData, parentData)
		{
		}

		protected override MarkerEditInfoListField.RefreshData GetViewData()
		{			
			HashSet<string> main, inherited;
			MarkersHelper.GetSets(mainData.Watchers, StampsHelper.WatchersOrNull(parentData), out main, out inherited);
			List<string> mainList = main.ToList();
			List<string> inheritedList = inherited.ToList();
			// Sorting happens on the emails before they become display names, so the shown lists
			// are ordered by email, not by name.
			mainList.Sort();
			inheritedList.Sort();

			return new MarkerEditInfoListField.RefreshData(){
				mainList = MarkersHelper.GetWatchersNamesOrEmails(mainList),
				inheritedList = MarkersHelper.GetWatchersNamesOrEmails(inheritedList),
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoWatchersSingleController;

		protected override GUIMarkerEditWatchers.RefreshData GetEditData()
		{
			List<UserSelectableData> allTeamMembers = UserSelectableData.GetListFromAccountService();
			// Unknown emails are added to allTeamMembers, so each selected entry is an element of
			// the list given to the editor. Null or empty emails are dropped.
			List<UserSelectableData> selectedMembers = UserSelectableData.TryFindOrAddInCollection(mainData.Watchers, allTeamMembers);
			return new GUIMarkerEditWatchers.RefreshData(allTeamMembers, selectedMembers, ReturnFromEditHandler);
		}

		protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData)
        {
            ge.ShowWatchersEditInfo(new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData));
		}

		protected override void ApplyChanges(List<UserSelectableData> editedData)
		{
			// Only each user's Email is stored; full names from the editor are discarded.
			StampsHelper.ChangeWatchers(mainData, editedData.ConvertAll((d) => d.Email), true);
		}
	}
}
