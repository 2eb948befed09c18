/*
 * Builds the grid filter's candidate list from the current clash test and handles scope changes.
 * RefreshDataByCurrentTest collects grid entity IDs from the test's own customized grid models, or
 * otherwise from the shared visual-tab model. It hands them to the core filter, then redraws the
 * presenter from the core's full and selected lists. Scope clicks update the core first, and the
 * presenter is redrawn from the core's resulting Scope rather than from the clicked value.
 */
using System.Collections.Generic;
using ClashDetection.TestPanel;
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
	public class GridFilterController : BaseClashResultListFilterController<GridMem, GridCoreFilter, GridFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Grid;



		public GridFilterController(GridCoreFilter coreFilter, GridFilterPresenter presenter) : base(coreFilter, presenter)
		{
			presenter.OnScopeClicked += Presenter_OnScopeClicked;
		}
		
		public void RefreshDataByCurrentTest(ClashTestDataWrapper clashTest)
		{
			var entities = new List<ralveto.Project.Props5.EntityID>();

			// A test with custom grid models uses only its own link list, and the global model is
			// ignored.
			if (ClashTestHelper.IsCustomGridModels(clashTest))
			{
				var testGridModels = clashTest.Data.Revision.Customization.GridModels;

				foreach (var linkIdNamed in testGridModels.LinkIdNameds)
				{
					entities.Add(linkIdNamed.EntityId);
				}
			}
			else
			{
				var visualTabModelImpl = project.settings.VisualTabModelImpl.Instance;
				// When the visual-tab model instance is absent, the null-conditional leaves this
				// null and the core is refreshed with an empty list.
				var visModelGridsLinkIdNameds = visualTabModelImpl?.Grids.LinkIdNameds;
				if (visModelGridsLinkIdNameds != null)
				{
					foreach (var gridLinkIdNamed in visModelGridsLinkIdNameds)
					{
						entities.Add(gridLinkIdNamed.EntityId);
					}
				}
			}

			// The core is refreshed before the presenter reads GetAllDatas and GetSelectedDatas,
			// so the presenter sees the new entities.
			coreFilter.RefreshAllDatas(entities);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
		
		public void ResetData()
		{
			coreFilter.RefreshAllDatas(null);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
		
		public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
		{
			base.Activate(headerHolder, dropdownHolder);

			presenter.RefreshScope(coreFilter.Scope);
		}
		
		public override void Reset()
		{
			base.Reset();

			presenter.RefreshScope(coreFilter.Scope);
		}

		private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
		{
			coreFilter.SetScope(scope);

			presenter.RefreshScope(coreFilter.Scope);
			
			DispatchSelectionChanged();

			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}


	}
}
