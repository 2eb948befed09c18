/*
 * Edits the labels (tags) of a single clash test. The field shows "-" with a count of 0 when there
 * are no tags, otherwise the formatted list and its size. Editing opens the panel's shared labels
 * picker with every label known to ClashTestsManager and the test's current tags, positions it
 * against the edit button, and writes the returned selection back through SetClashTestLabels. The
 * controller sets its own visibility property: true on open, false on return or cancel. Hotkey
 * input goes to the picker while one is bound.
 */
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace ClashDetection.TestPanel.Info
{
	public class LabelsFieldController : BaseSingleEditFieldController<LabelsEditableInfo.RefreshData, LabelsEditableInfo>, input2.IToggleConsumer
	{
		private info.GUIMarkerEditTags6 editView;

		private EventedProperty<bool> isEditViewVisibleProp = new EventedProperty<bool>();
		protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

		public LabelsFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker) : base(data, accessChecker, true)
		{

		}

		protected override LabelsEditableInfo GetView(ClashTestSettingsPanel view)
		{
			return view.tagsInfo;
		}

		protected override LabelsEditableInfo.RefreshData GetViewData()
		{
			// Copies the tags so a null tag list becomes empty. For example, tags A and B give a
			// count of 2 and a formatted caption, while no tags give "-".
			List<string> itemList = clashTest.Data?.Tags == null ? new List<string>() : new List<string>(clashTest.Data.Tags);
			int itemCount = itemList.Count;
			string labelsCaption = itemCount == 0 ? "-" : aux.ListUtil.FormString(itemList);
			return new LabelsEditableInfo.RefreshData()
			{
				labelsCaption = labelsCaption,
				labelsCount = itemCount,
				baseData = GetBaseData(),
			};
		}
		public override void SetView(ClashTestSettingsPanel view)
		{
			base.SetView(view);
			this.editView = view.labelsPicker;
		}
		public override void ReleaseView()
		{
			base.ReleaseView();
			this.editView = null;
		}

		protected override void TryOpenEditView(bool hasAccess)
		{
			List<string> allTags = new List<string>(ClashTestsManager.Instance.Labels);
			// The picker gets copies, so its edits reach the test only through the return
			// callback.
			List<string> selected = clashTest.Data?.Tags == null ? new List<string>() : new List<string>(clashTest.Data.Tags);
			var refreshData = new info.GUIMarkerEditTags6.RefreshData()
			{
				addAccessGranted = hasAccess,
				addButtonVisible = true,
				allTags = allTags,
				OnCancel = EditView_OnCancel,
				OnReturn = EditView_OnReturn,
				selected = selected,
				contentType = info.GUIMarkerEditTags6.ContentType.Labels,
			};

			// The picker is made visible and filled before positioning, so placement uses its
			// refreshed layout.
			editView.ToggleVisible(true);
			editView.Refresh(refreshData);

			// Vertical positioning
			var status = DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, view.EditBtnTransform);
			// When the picker opens below the button, its height is capped to the free vertical
			// space there; otherwise automatic height is turned off with -1.
			if (DropdownHelper.IsBottom(status))
			{
				DropdownOpener.EvalFreeVerticalSpaceAtButton(view.EditBtnTransform, null, out var _, out var verticalHeight);
				editView.ToggleAutoUpdateHeight(true, verticalHeight);
			}
			else
			{
				editView.ToggleAutoUpdateHeight(false, -1);
			}
			isEditViewVisibleProp.Value = true;
		}

		private void EditView_OnReturn(List<string> selection)
		{
			ClashTestsManager.Instance.SetClashTestLabels(clashTest.Data, selection, true);
			isEditViewVisibleProp.Value = false;
		}

		private void EditView_OnCancel()
		{
			isEditViewVisibleProp.Value = false;
		}


		/// <summary>
		/// The picker acts as the input consumer; after ReleaseView it is null, so IsActive is
		/// false and Consume and Fill do nothing.
		/// </summary>
		private input2.IToggleConsumer editViewConsumer => editView;
		public bool IsActive => editViewConsumer != null && editViewConsumer.IsActive;

		public void Consume(input2.IReusableData inputData) => editViewConsumer?.Consume(inputData);

		public void Fill(input2.Input2Log log)
		{
			log.Add("Labels field controller");
			editViewConsumer?.Fill(log);
		}
	}
}
