/*
 * List filter model for sheets that also holds the sheet filter mode and drives a two-state mode
 * switch (tumbler) in the view. The mode is read from an ISheetFilterDataProvider, so
 * InitSheetSpecifics must run before RefreshSheetMode or RefreshCurrentSheet, both of which use
 * it. Event subscriptions refresh the list when the sheets, the current sheet or the current-sheet
 * filter change.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;
using vim;

namespace issue.filter.sheet
{
	public class SheetFilter : BaseListFilter<SheetElement, SheetData, SheetElementView>
	{
		private ISheetFilterDataProvider dataProvider;

		private SheetFilterMode currentSheetFilterMode;

		private ITumblerValueAccessor<SheetFilterMode> sheetModeControl;

		public SheetFilterMode CurrentSheetFilterMode
		{
			get
			{
				return currentSheetFilterMode;
			}
			private set
			{
				// The event fires on any actual change, not only on user input: it also fires when
				// InitSheetSpecifics or RefreshSheetMode syncs the mode from the data provider.
				// Setting the same value raises nothing.
				if (currentSheetFilterMode != value)
				{
					currentSheetFilterMode = value;
					this.UserChangedSheetFilterMode?.Invoke(currentSheetFilterMode);
				}
			}
		}

		public event Action<SheetFilterMode> UserChangedSheetFilterMode;

		public SheetFilter()
			: base(IssueFilterRuleType.BySheets, IssueFilterSet.OR_NOT)
		{
		}

		public void InitSheetSpecifics(ISheetFilterDataProvider dataProvider)
		{
			this.dataProvider = dataProvider;
			CurrentSheetFilterMode = dataProvider.sheetFilterMode;
		}

		public void RefreshSheetMode()
		{
			CurrentSheetFilterMode = dataProvider.sheetFilterMode;
			// Pushes the mode into the switch only while the switch is active; the field is null
			// between release and activation.
			if (sheetModeControl != null)
			{
				sheetModeControl.SetSelectedValue(dataProvider.sheetFilterMode);
			}
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.FilterIssuesBySheet, null);
		}

		public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnSheetsChanged += RefreshFromData;
			eventDispatcher.OnCurrentSheetChanged += RefreshCurrentSheet;
			eventDispatcher.OnCurrentSheetFilterChanged += RefreshSelection;
		}

		private void RefreshCurrentSheet()
		{
			ListFilterData<SheetData> currentSheetData = dataProvider.GetCurrentSheetData();
			foreach (SheetElement element in elements)
			{
				// Only the first element whose id matches the current-sheet row is refreshed.
				if (element.Data.id == currentSheetData.id)
				{
					element.RefreshFromData(currentSheetData);
					break;
				}
			}
		}

		protected override void ActivateExtraControlsInView()
		{
			base.ActivateExtraControlsInView();
			ActivateSheetModeControl();
		}

		protected override void ReleaseExtraControlsInView()
		{
			base.ReleaseExtraControlsInView();
			ReleaseSheetModeControl();
		}

		private void ActivateSheetModeControl()
		{
			List<SheetFilterMode> modes = SheetCoreFilter.Modes;
			List<Tumbler.RefreshData<SheetFilterMode>> refreshData = modes.ConvertAll((SheetFilterMode x) => new Tumbler.RefreshData<SheetFilterMode>
			{
				localizableCaption = x.GetLocalizationKey(),
				localizableTooltip = x.GetTooltipLocalizationKey(),
				value = x
			});
			sheetModeControl = view.ActivateTumblerFor(refreshData, modes.IndexOf(currentSheetFilterMode));
			sheetModeControl.SelectedValueChanged += HandleSheetModeChanged;
		}

		private void ReleaseSheetModeControl()
		{
			// Assumes ActivateSheetModeControl has run. Unsubscribing stops the released switch
			// from calling back into this model.
			sheetModeControl.SelectedValueChanged -= HandleSheetModeChanged;
			sheetModeControl = null;
		}

		private void HandleSheetModeChanged(SheetFilterMode mode)
		{
			CurrentSheetFilterMode = mode;
		}
	}
}
