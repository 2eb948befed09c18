/*
 * Shows and edits whether a stamp template is public, stored as the Visibility field. The view
 * resolves visibility from mainData and parentData and shows Yes for All and No for any other
 * value. The editor works with a nullable bool. The two Convert overloads map between that bool
 * and the visibility enum in each direction.
 */
using aux;
using RTLTMPro;

namespace info
{
	public class StampTemplateIsPublicSingleInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
	{
		public StampTemplateIsPublicSingleInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null)
			: base(mainData, parentData)
		{
		}

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.publicTextController;

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			bool isInherited;
			RefNullable<vim.Marker.VisibilityEnum> visibility;
			StampsHelper.GetTotalStructSingleValue<vim.Marker.VisibilityEnum>(vim.Marker.Field.Visibility, 
			                                                                                                                      (p) => p.Visibility, mainData, 
																												                  parentData, out visibility, out isInherited);
			string caption = null;
			// A missing visibility leaves caption null and puts the field in EMPTY mode.
			if(visibility != null)
			{
				caption = visibility.Value == vim.Marker.VisibilityEnum.All ? UserText.Yes : UserText.No; 
			}

			MarkerInfoCommonField.Mode mode = visibility != null ? MarkerInfoCommonField.Mode.NORMAL : MarkerInfoCommonField.Mode.EMPTY;
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), caption, mode, isInherited);
		}

		protected override GUIMarkerEditBool.RefreshData GetEditData()
		{
			// Only mainData is read, so an inherited visibility is not preselected in the editor.
			RefNullable<vim.Marker.VisibilityEnum> visibility = StampsHelper.GetTotalStructSingleValue<vim.Marker.VisibilityEnum>(vim.Marker.Field.Visibility, (p)=>p.Visibility, mainData);
			return new GUIMarkerEditBool.RefreshData(){
				caption = UserText.Public,
				refvalue = Convert(visibility),
				OnReturn = ReturnFromEditHandler,
			};
		}

		protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
		}

		protected override void ApplyChanges(RefNullable<bool> editedData)
		{
			StampsHelper.ChangeNullableVisibility(mainData, Convert(editedData));
		}

		private RefNullable<vim.Marker.VisibilityEnum> Convert(RefNullable<bool> boolValue)
		{
			RefNullable<vim.Marker.VisibilityEnum> res = null;
			if(boolValue != null)
			{
				// true maps to All and false maps to Watchers, while null stays null.
				res = new RefNullable<vim.Marker.VisibilityEnum>(boolValue.Value == true ? vim.Marker.VisibilityEnum.All : vim.Marker.VisibilityEnum.Watchers);
			}
			return res;
		}

		private RefNullable<bool> Convert(RefNullable<vim.Marker.VisibilityEnum> enumValue)
		{
			RefNullable<bool> res = null;
			if(enumValue != null)
			{
				// Any value other than All reads as false. So Watchers goes to false and back to
				// Watchers, and any other non-All value also comes back as Watchers.
				res = new RefNullable<bool>(enumValue.Value == vim.Marker.VisibilityEnum.All);
			}
			return res;
		}
	}
}
