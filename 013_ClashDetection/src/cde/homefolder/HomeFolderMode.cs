/*
 * Drives the home-folder screen. It gathers entries from every CDE in CdeHelper.CDEs, feeds them
 * to the view, and turns the view's requests into opening, detaching, history moves or
 * multi-operation commits. Activate must run first: it stores the view, subscribes to view,
 * multi-operation and permission events, fills the view, and selects the item named by the open
 * data. Each refresh rebuilds the list from scratch. Dispose clears and hides the view, removes
 * every handler Subscribe added and drops the view; after that, the view null checks make the
 * refresh handlers do nothing.
 */
using cde.multioperations;
using cde.navhistory;
using System.Collections.Generic;

namespace cde.homefolder
{
	public class HomeFolderMode : ICdeGalleryMode
	{
		private INavHistory navHistory;
		private HomeFolderModeView view;
		private HomeFolderItemOpener itemOpener;
		private HomeFolderItemDetacher itemDetacher;
		private MultiOperationsController multiOperations;
		private HomeOpenData openData;

		public bool IsPersistent { get => true; }

		public HomeFolderMode(INavHistory navHistory, MultiOperationsController multiOperations, HomeOpenData openData)
		{
			// One opener and one detacher are created here and shared by all entries; each model
			// picks the overload for its type by calling Open or Detach on itself.
			itemOpener = new HomeFolderItemOpener();
			itemDetacher = new HomeFolderItemDetacher();

			this.navHistory = navHistory;
			this.multiOperations = multiOperations;
			this.openData = openData;
		}

		public void ShowIn(CdeGalleryUI ui)
		{
			ui.ShowMode(this);
		}

		public void Activate(HomeFolderModeView view)
		{
			this.view = view;

			// Subscribe needs the view field set first, because it attaches to the view's events.
			Subscribe();

			Refresh();

			// Selection must follow Refresh, because it searches the presenters Refresh just
			// built; a null or unmatched id leaves nothing selected.
			view.TrySelectItemById(openData.ItemToSelect);
		}

		private void Refresh()
		{
			if (view != null)
			{
				view.SetVisible(true);
				view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
				view.RefreshMultiOperations(multiOperations);
				view.Refresh(GetData());

				// Re-reads the permission flags so the new-integration button matches them after
				// every rebuild.
				TryRefreshNewIntegrationAvailability();
			}
		}

		private void Subscribe()
		{
			GlobalObservers.canAddBoxShortcut.OnChanged += GlobalObservers_OnCanAddIntegrationChanged;
			GlobalObservers.canAttachProjectToProcore.OnChanged += GlobalObservers_OnCanAddIntegrationChanged;
			GlobalObservers.canAttachProjectToForge.OnChanged += GlobalObservers_OnCanAddIntegrationChanged;

			multiOperations.OnCurrentOperationChanged += MultiOperations_OnChanged;
			view.OnApplyCurrentMultiOpRequested += View_OnApplyCurrentMultiOpRequested;
			view.OnCancelCurrentMultiOpRequested += View_OnCancelCurrentMultiOpRequested;
			view.OnNewIntegrationRequested += HandleNewIntegrationRequested;
			view.OnDetachIntegrationRequested += HandleDetachIntegrationRequested;
			view.OnEnterFolderRequested += HandleEnterFolderRequested;
			view.OnRefreshRequested += View_OnRefreshRequested;
			view.OnHistoryGoBackRequested += View_OnHistoryGoBackRequested;
			view.OnHistoryGoForwardRequested += View_OnHistoryGoForwardRequested;
		}

		private void Unsubscribe()
		{
			GlobalObservers.canAddBoxShortcut.OnChanged -= GlobalObservers_OnCanAddIntegrationChanged;
			GlobalObservers.canAttachProjectToProcore.OnChanged -= GlobalObservers_OnCanAddIntegrationChanged;
			GlobalObservers.canAttachProjectToForge.OnChanged -= GlobalObservers_OnCanAddIntegrationChanged;

			multiOperations.OnCurrentOperationChanged -= MultiOperations_OnChanged;
			view.OnApplyCurrentMultiOpRequested -= View_OnApplyCurrentMultiOpRequested;
			view.OnCancelCurrentMultiOpRequested -= View_OnCancelCurrentMultiOpRequested;
			view.OnNewIntegrationRequested -= HandleNewIntegrationRequested;
			view.OnDetachIntegrationRequested -= HandleDetachIntegrationRequested;
			view.OnEnterFolderRequested -= HandleEnterFolderRequested;
			view.OnRefreshRequested -= View_OnRefreshRequested;
			view.OnHistoryGoBackRequested -= View_OnHistoryGoBackRequested;
			view.OnHistoryGoForwardRequested -= View_OnHistoryGoForwardRequested;
		}

		private List<IHomeFolderItemModel> GetData()
		{
			// Each CDE appends its own entries to the shared list; with no CDEs the view gets an
			// empty list and shows its no-items state.
			var foldersData = new List<IHomeFolderItemModel>();
			foreach(var cde in CdeHelper.CDEs)
			{
				cde.nn.GetGalleryHomeFolderShortcuts(foldersData);
			}
			return foldersData;
		}


		/// <summary>
		/// The flag passed in is ignored and all three permission observers are re-read, because
		/// one of them changing does not settle the combined result.
		/// </summary>
		private void GlobalObservers_OnCanAddIntegrationChanged(bool hasRights)
		{
			TryRefreshNewIntegrationAvailability();
		}

		private void TryRefreshNewIntegrationAvailability()
		{
			if (view != null)
			{
				// The button stays available while any single permission is granted; for example,
				// Box allowed with Procore and Forge denied still gives true.
				var hasRightsToAddAnyNewIntegration = 
						GlobalObservers.canAttachProjectToProcore.Value 
					|| 	GlobalObservers.canAddBoxShortcut.Value 
					||  GlobalObservers.canAttachProjectToForge.Value
					;

				view.SetNewIntegrationAvailability(hasRightsToAddAnyNewIntegration);
			}
		}

		private void HandleNewIntegrationRequested()
		{
			aux.Singleton<integration.IntegrationListScreen>.Instance.Show();
		}


		private void HandleDetachIntegrationRequested(IHomeFolderItemModel model)
		{
			model.Detach(itemDetacher);
		}

		private void HandleEnterFolderRequested(IHomeFolderItemModel model)
		{
			model.Open(itemOpener);
		}


		/// <summary>
		/// Keeps the apply and cancel buttons and the apply label in step with the current
		/// multi-operation.
		/// </summary>
		private void MultiOperations_OnChanged()
		{
			if (view != null)
			{
				view.RefreshMultiOperations(multiOperations);
			}
		}

		private void View_OnApplyCurrentMultiOpRequested()
		{
			multiOperations.TryCommitCurrentOperation();
		}

		private void View_OnCancelCurrentMultiOpRequested()
		{
			multiOperations.TryAbortCurrentOperation();
		}

		private void View_OnRefreshRequested()
		{
			Refresh();
		}

		private void View_OnHistoryGoForwardRequested()
		{
			navHistory.GoForward();
		}

		private void View_OnHistoryGoBackRequested()
		{
			navHistory.GoBack();
		}



		/// <summary>
		/// The order matters: the view is still needed to clear it, hide it and detach its events
		/// before it is set to null.
		/// </summary>
		public void Dispose()
		{
			view.Clear();
			view.SetVisible(false);
			Unsubscribe();
			view = null;
		}
	}
}
