/*
 * Shows and edits the title of a stamp type or category preset, with no parent preset. A null
 * title is shown and edited as an empty string, and restore is disabled. The validator given to
 * the editor depends on isStampsCategory.
 */
using System;
using vim;
using RTLTMPro;
using static ralveto.Project;

namespace info
{
	public class StampTemplateTitleSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditTitle.RefreshData, string>
	{
		/// <summary>
		/// When true, titles are checked with CheckCategoryName; otherwise they are checked with
		/// CheckStampTypeDescription.
		/// </summary>
		private bool isStampsCategory;

		public StampTemplateTitleSingleEditableInfo(MarkerPreset mainData, bool isStampsCategory) 
			: base(mainData, null)
		{
			this.isStampsCategory = isStampsCategory;
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), notNullTitle, false, false);
		}

		private string notNullTitle => mainData.Title ?? string.Empty;

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.titleFieldController;

		protected override GUIMarkerEditTitle.RefreshData GetEditData()
		{
			// The explicit Func on one branch gives the conditional a common type, and the other
			// method group converts to it.
			return new GUIMarkerEditTitle.RefreshData()
			{
				title = notNullTitle,
				OnReturn = ReturnFromEditHandler,
				allowRestore = false,
				ValidatorFunc = isStampsCategory ? new Func<string, string>(StampsHelper.CheckCategoryName) : StampsHelper.CheckStampTypeDescription
			};
		}

		protected override void OpenEdit(GUIMarkerEditTitle.RefreshData editData)
		{
            ge.ShowTitleEditInfo(new BaseGenericDataProvider<GUIMarkerEditTitle.RefreshData>(editData));
		}

		protected override void ApplyChanges(string editedData)
		{
			StampsHelper.ChangeTitle(mainData, editedData);
		}
	}
}
