/*
 * Drives the "Select stamp" field for a set of issues. View registers this object as the field's
 * data provider only when the IssuesHolder holds issues, and keeps the GUI elements for later use.
 * Tapping the field runs EditHandler, which opens the stamp picker with this object as the
 * provider of a second data kind: a localized title, the stamp list from the service and a
 * selection callback. A chosen stamp is looked up by its Abr, turned into an issue template and
 * announced through OnStampSelected, and the picker closes in every case. The field never changes
 * issues itself, because HasChanges is false and ApplyTo does nothing.
 */
using System;
using System.Collections.Generic;
using static vim.Marker;
using aux;
using vim;
using static Markers2;

namespace info
{
	public class IssueSelectStampTemplateInfo : IIssueMultipleInfoField, ICommonInfoField,
		IRespondToIssueFieldChange,
		IDataProvider<MarkerInfoSelectStampTemplateField.RefreshData>,
		IDataProvider<GUIMarkerSelectStampTemplate.RefreshData>
	{
		public event Action OnDataChanged;
		public event Action<string, markup.ColorTypeEnum?, IssueTemplateData> OnStampSelected;

		private IssuesHolder issuesHolder;
		private MarkerInfoGuiElements markerInfo;

		public IssueSelectStampTemplateInfo(IssuesHolder issues)
		{
			this.issuesHolder = issues;
		}

		private void AvoidWarning()
		{
			if (OnDataChanged != null)
				OnDataChanged();
		}

		protected MarkerInfoSelectStampTemplateField.RefreshData GetViewData()
		{
			return new MarkerInfoSelectStampTemplateField.RefreshData();
		}
		public int applyOrder => 0;

		protected void OpenEdit(GUIMarkerSelectStampTemplate.RefreshData editData)
		{
		}

		public bool HasChanges()
		{
			return false;
		}
		public bool CanApplyChangesTo(MarkerComponent issue)
		{
			return true;
		}
		public void ApplyTo(MarkerComponent issue) { }

		public void View(MarkerInfoGuiElements ge)
		{
			// An empty holder gets a null provider. markerInfo is set only here, so View must run
			// before EditHandler or OnSelectStampHandler use it.
			ge.selectStampTemplateFieldController.SetProvider(issuesHolder.list.Count > 0 ? this : null);
			markerInfo = ge;
		}

		public void RefreshAccessibility() { }

		public void HandleFieldChanged(List<IssueChange> changes) { }

		public MarkerInfoSelectStampTemplateField.RefreshData GetData()
		{
			var baseData = new GUIEditInfoFiled.Data
			{
				isEditable = true,
				showSelectionBackground = false,
				EditHandler = EditHandler
			};

			return new MarkerInfoSelectStampTemplateField.RefreshData()
			{
				baseData = baseData,
			};
		}

		private void EditHandler()
		{
			markerInfo.ShowSelectStampTemplateController(this);
		}

		GUIMarkerSelectStampTemplate.RefreshData IDataProvider<GUIMarkerSelectStampTemplate.RefreshData>.GetData()
		{
			return new GUIMarkerSelectStampTemplate.RefreshData(
				UserText.GetLocalizedString("Select stamp"),
				StampSelectableData.GetListFromService(),
				OnSelectStampHandler);
		}

		private void OnSelectStampHandler(StampSelectableData data)
		{
			if (data != null) {
				StampType stampType = aux.LSingleton<Stamps>.Instance.GetStampByABR(data.Abr);

				if (stampType != null) {
					// OnStampSelected fires only when data is non-null and its Abr resolves to a
					// StampType; otherwise the picker just closes.
					IssueTemplateData createdIssueTemplateData = stampType.CreateIssueTemplate(null).nn;
					OnStampSelected?.Invoke(data.Abr, data.Color, createdIssueTemplateData);
				}
			}

			markerInfo.CloseEditInfo();
		}
	}

}
