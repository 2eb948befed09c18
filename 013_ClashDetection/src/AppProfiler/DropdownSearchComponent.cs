/*
 * Adds a search box that hides non-matching rows. Filter changes from the view run
 * RefreshFilterImpHandler. An empty search clears isFiltered on every presenter; otherwise each
 * presenter is marked filtered if its caption fails the filter, while presenters that cannot be
 * searched always pass. A size refresh is then requested.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AppProfiler
{
	public class DropdownSearchComponent : DropdownComponent
	{
		protected FilterImpl<string> filter = new FilterImpl<string> ();
		private List<DropdownElementPresenter> options;
		[SerializeField]
		private SimpleFilterViewImpl5 simpleFilterView;

		public override float height => 52f;

		private void Awake()
		{
			filter.OnFilterChanged += RefreshFilterImpHandler;
			filter.ConnectRequest(new StringFilterRequest5(simpleFilterView, 0));
		}

		public override void OnOpen()
		{
			// The search text is cleared on both open and close, so every opening starts
			// unfiltered.
			simpleFilterView.Clear();
		}

		public override void OnClose()
		{
			simpleFilterView.Clear();
		}

		public override void PresentersChangedHandler()
		{
			base.PresentersChangedHandler();
			ReapplyFilter(true);
		}

		private void RefreshFilterImpHandler()
		{
			if (presenters == null)
				return;

			if (simpleFilterView.IsNullOrEmpty)
			{
				presenters.ForEach(p => p.isFiltered = false);
			}
			else
			{
				ReapplyFilter(false);
			}
			FireRefreshSizeRequest();
		}

		/// <summary>
		/// Does nothing while the search is empty. New presenters therefore keep their isFiltered
		/// flags and no size refresh is fired.
		/// </summary>
		private void ReapplyFilter(bool refreshSize)
		{
			if (!simpleFilterView.IsNullOrEmpty && presenters != null)
			{
				foreach (IDropdownElement p in presenters)
				{
					bool shouldPass = !p.CanBeFilteredBySearch || filter.PassFilter(p.Caption);
					p.isFiltered = !shouldPass;
				}

				if (refreshSize)
				{
					FireRefreshSizeRequest();
				}
			}
		}
	}
}
