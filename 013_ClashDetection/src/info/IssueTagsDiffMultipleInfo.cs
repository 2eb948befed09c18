/*
 * Base for fields that add or remove a set of tags across several issues, as a difference rather
 * than a full replacement. changedValue holds the tags picked so far. The view shows that list,
 * and the editor offers the project tags plus, in the add variant, new tags picked earlier. Apply
 * hands the list to MarkersHelper.ChangeTags as either the tags to add or the tags to remove. The
 * two Handle methods let an add field and a remove field drop tags the user moved to the other
 * one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LSingleton = aux.Singleton<Markers2>;
using aux;
using static vim.Marker;

namespace info
{
	public abstract class IssueTagsDiffMultipleInfo : IssueMultipleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
	{
		public event Action<List<string>> OnValueEdited;

		/// <summary>
		/// Starts empty and is reset to an empty list, never null, so HasChanges is true only once
		/// at least one tag has been picked.
		/// </summary>
		private List<string> changedValue = new List<string>();

		public IssueTagsDiffMultipleInfo(IssuesHolder issues) : base(issues, Field.Tags, OP.EditTags)
		{
		}

		protected override MarkerEditInfoListField.RefreshData GetViewData()
		{
			return new MarkerEditInfoListField.RefreshData
			{
				mainList = this.changedValue,
				inheritedList = null,
				baseData = GetBaseEditData()
			};
		}

		protected override GUIMarkerEditTags.RefreshData GetEditData()
		{
			return new GUIMarkerEditTags.RefreshData
			{
				addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value 
						&& issues.list.Exists(m => MarkersHelper.IsEnabled(OP.CreateTag, m.data)),

				addButtonVisible = IsAddInfo(),
				allTags = GetAllTagsForGuiEditTags(),
				selected = this.changedValue,
				OnReturn = ReturnFromEditHandler,
			};
		}

		private List<string> GetAllTagsForGuiEditTags()
		{
			List<string> allTags = new List<string>(LSingleton.Instance.GetTags());

			if (IsAddInfo())
			{
				// the list of tags to create
				List<string> tagsToAdd = changedValue.FindAll(t => !allTags.Contains(t));
				// For example, project tags [a, b] with changedValue [b, c] give [a, b, c], so the
				// editor can show the not-yet-created c as selected.
				allTags.AddRange(tagsToAdd);
			}

			return allTags;
		}


		protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
		{
			ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
		}

		protected override void SaveChanges(List<string> editedData)
		{
			if (editedData != null)
				this.changedValue = new List<string>(editedData);
			else
				this.changedValue = new List<string>();
			
			OnValueEdited?.Invoke(this.changedValue);
		}
		
		public override bool HasChanges()
		{
			return changedValue.Any();
		}

		protected abstract bool IsAddInfo();

		/// <summary>
		/// A tag the user now wants removed is dropped from the add field's list; in the remove
		/// field this call does nothing.
		/// </summary>
		public void HandleUserWantsToRemoveThemInOtherInfo(List<string> tags)
		{
			if (IsAddInfo())
			{
				RemoveTags(tags);
			}
		}

		public void HandleUserWantsToAddThemInOtherInfo(List<string> tags)
		{
			if (IsAddInfo() == false)
			{
				RemoveTags(tags);
			}
		}

		private void RemoveTags(List<string> tags)
		{
			// The view refreshes only when at least one tag was actually removed.
			if (changedValue.RemoveAll(u => tags.Contains(u)) > 0)
			{
				RefreshViewData(true);
			}
		}

		protected override void InnerApply(MarkerComponent issue)
		{
			if (IsAddInfo())
			{
				// New tags are created in the project before they are assigned.
				LSingleton.Instance.CreateTagsInProjectIfAnyNew(this.changedValue);

				MarkersHelper.ChangeTags(issue.data, this.changedValue, null, this.applyImmediately);
			}
			else
			{
				MarkersHelper.ChangeTags(issue.data, null, this.changedValue, this.applyImmediately);
			}
		}
	}
}
