/*
 * Shows and edits a stamp template's color. The view combines mainData and parentData into a color
 * with an inherited flag. The editor starts from mainData's own color and may allow choosing none.
 * The chosen nullable color is written back to mainData.
 */
using aux;
using vim;
using markup;

namespace info
{
	public class StampTemplateColorSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoStampColor.RefreshData, GUIStampEditColor.RefreshData, RefNullable<ColorTypeEnum>>
	{
		public StampTemplateColorSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null)
			: base(mainData, parentData)
		{
		}
		protected override MarkerInfoStampColor.RefreshData GetViewData()
		{
			bool isInherited;
			// The view color is resolved with parentData, and isInherited tells the view whether
			// the value came from there.
			var color = StampsHelper.GetColor(mainData, parentData, out isInherited);
			return new MarkerInfoStampColor.RefreshData()
			{
				valueEnum = color,
				isInherited = isInherited,
				IsMultiple = isMultiple,
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerInfoStampColor.RefreshData> Controller => ge.stampColorFieldController;

		protected override GUIStampEditColor.RefreshData GetEditData()
		{
			// toSelect is read without parentData, so an inherited color is not preselected in the
			// editor.
			return new GUIStampEditColor.RefreshData(){
				toSelect = StampsHelper.GetColor(mainData),
				canSelectNone = canSelectNoneOnEdit,
				OnReturn = ReturnFromEditHandler
			};
		}

		protected override void OpenEdit(GUIStampEditColor.RefreshData editData)
		{
            ge.ShowStampColorEditInfo(new BaseGenericDataProvider<GUIStampEditColor.RefreshData>(editData));
		}

		protected override void ApplyChanges(RefNullable<ColorTypeEnum> editedData)
		{
			StampsHelper.ChangeStampColor(mainData, editedData);
		}
	}
}
