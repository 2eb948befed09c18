/*
 * List filter model for sheet tags that, like the sheet filter model, holds the sheet filter mode
 * and shows a CreatedOn/SeenOn switch in the view, with AND, OR and NOT available.
 * InitSheetTagsSpecifics must supply the provider before RefreshSheetMode reads it. Rows refresh
 * when sheet tags change, and on a language change each element refreshes its locale.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;
using vim;

namespace issue.filter.sheet
{
	public class SheetTagsFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		private ITumblerValueAccessor<SheetFilterMode> sheetModeControl;

		private SheetFilterMode currentSheetFilterMode;

		private ISheetTagsFilterDataProvider dataProvider;

		public SheetFilterMode CurrentSheetFilterMode
		{
			get
			{
				return currentSheetFilterMode;
			}
			private set
			{
				// Fires on any real change, including syncs from the provider, and the controller
				// turns it into a stored mode and a filter change. Equal values are ignored.
				if (currentSheetFilterMode != value)
				{
					currentSheetFilterMode = value;
					this.UserChangedSheetFilterMode?.Invoke(currentSheetFilterMode);
				}
			}
		}

		public event Action<SheetFilterMode> UserChangedSheetFilterMode;

		public SheetTagsFilter()
			: base(IssueFilterRuleType.BySheetTags, IssueFilterSet.AND_OR_NOT)
		{
		}

		public void InitSheetTagsSpecifics(ISheetTagsFilterDataProvider provider)
		{
			dataProvider = provider;
			CurrentSheetFilterMode = provider.sheetFilterMode;
		}

		public void RefreshSheetMode()
		{
			CurrentSheetFilterMode = dataProvider.sheetFilterMode;
			if (sheetModeControl != null)
			{
				sheetModeControl.SetSelectedValue(dataProvider.sheetFilterMode);
			}
		}

		public override void LogUsageStat()
		{
		}

		public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnSheetTagsChanged += RefreshFromData;
			eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			foreach (LocalizableStringElement element in elements)
			{
				element.RefreshLocale();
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
			// The switch starts at the current mode's position in SheetCoreFilter.Modes, the same
			// list the sheet filter uses.
			sheetModeControl = view.ActivateTumblerFor(refreshData, modes.IndexOf(currentSheetFilterMode));
			sheetModeControl.SelectedValueChanged += HandleSheetModeChanged;
		}

		private void ReleaseSheetModeControl()
		{
			// Must follow ActivateSheetModeControl. Unsubscribing stops the released switch from
			// changing this model.
			sheetModeControl.SelectedValueChanged -= HandleSheetModeChanged;
			sheetModeControl = null;
		}

		private void HandleSheetModeChanged(SheetFilterMode mode)
		{
			CurrentSheetFilterMode = mode;
		}
	}
}
