/*
 * Edits a stamp template's abbreviation. The view shows mainData.StampAbbr, or an empty string
 * when it is null. The edit screen gets the current value, a color resolved from both presets, the
 * return handler and the existence checker. The returned string goes to StampsHelper.ChangeABR
 * with that same checker.
 */
using System;
using vim;
using RTLTMPro;
using markup;
using aux;

namespace info 
{
	public class StampTemplateAbrSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIStampTemplateEditABR.RefreshData, string>
	{
		/// <summary>
		/// The same checker instance goes to the edit screen and to ChangeABR, so editing and
		/// applying use one checker.
		/// </summary>
		private IStampExistsChecker stampExistsChecker;

		public StampTemplateAbrSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData, IStampExistsChecker stampExistsChecker) 
			: base(mainData, parentData)
		{
			this.stampExistsChecker = stampExistsChecker;
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			var title = mainData.StampAbbr ?? String.Empty;
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), title, false, false);
		}

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.stampABRFieldController;

		protected override GUIStampTemplateEditABR.RefreshData GetEditData()
		{
			// The edit screen reports its result through ReturnFromEditHandler. colorEnum is
			// resolved from mainData together with parentData.
			return new GUIStampTemplateEditABR.RefreshData(){
				title = mainData.StampAbbr ?? String.Empty,
				OnReturn = ReturnFromEditHandler,
				stampExistsChecker = stampExistsChecker,
				colorEnum = StampsHelper.GetColorOrDefault(mainData, parentData)
			};
		}

		protected override void OpenEdit(GUIStampTemplateEditABR.RefreshData editData)
        {
            ge.ShowStampTemplateABREditInfo(new BaseGenericDataProvider<GUIStampTemplateEditABR.RefreshData>(editData));
		}

		protected override void ApplyChanges(string editedData)
		{
			StampsHelper.ChangeABR(mainData, editedData, stampExistsChecker);
		}
	}
}
