/*
 * Shows the objects attached to one issue marker as a list and keeps each row's selection in step
 * with the scene tree model, in both directions. Refresh fills the rows from the issue's selection
 * names. Clicks and toggle clicks write selection into the tree model. Scene selection changes are
 * read back into the rows. The viewer's OnTick drives Tick, which keeps the content width and the
 * toggle column's height matched to the rows. SetIsActive(true) subscribes to scene, marker and
 * properties-panel events. SetIsActive(false) unsubscribes, then releases all rows and forgets the
 * issue. Requests from the properties panel are passed on through this class's own events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using iGUI;
using input2;
using JetBrains.Annotations;
using PropsHelper;
using ui;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;


namespace ui.screens.modes.SelectedByIssue
{
	public class SelectedByIssueController
	{
		public event Action OnRefreshCameraRequested;
		public event Action<List<AttribValue>> OnCreateSearchSetRequested;
		public event Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;
		public event Action<List<AttribValue>> OnFindSamePropRequested;

		/// <summary>
		/// Read again on every access; it is null while SceneBuilder.Instance is null.
		/// </summary>
		private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

		// основные данные
		private List<IssueObjectMainPresenter> list;
		/// <summary>
		/// Row order here defines shift-range selection. The same list is linked to the viewer's
		/// list builder, and the code calls SetDirty after changing it.
		/// </summary>
		private SelectedByIssueViewer viewer;
		/// <summary>
		/// Anchor for shift-range selection. Refresh sets it to the first row. A plain click sets
		/// it to the clicked row, and so does a ctrl or toggle click that selects a row which was
		/// not selected before.
		/// </summary>
		private IssueObjectMainPresenter selectionPivot;
		private HeightChangeObserver listBuilderContentObs;
		/// <summary>
		/// Set when a row presenter reports creation; the next Tick recomputes the content width
		/// and clears the flag.
		/// </summary>
		private bool isWidthDirty;

		// для properties 
		private bool subscribed;
		private PropertiesViewer.IConnection propConnection;
		private PropertiesFacade _propsFacade;
		/// <summary>
		/// Created on first use for the scene-screen location, then reused.
		/// </summary>
		private PropertiesFacade propsFacade
		{
			get
			{
				if (_propsFacade == null)
				{
					_propsFacade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
				}
				return _propsFacade;
			}
		}

		public SelectedByIssueController()
		{
			list = new List<IssueObjectMainPresenter>();
			viewer = Singleton<SelectedByIssueViewer>.Instance;
			viewer.listBuilder.LinkList(new ElementsHolderCustom<IssueObjectMainPresenter>(list));
			viewer.OnPropertiesBtnClicked += TogglePropBtn_ClickHandler;
			viewer.OnTick += Tick;
			viewer.SearchInputField.onValueChanged.AddListener(SearchField_OnValueChanged);

			listBuilderContentObs = new HeightChangeObserver(viewer.listBuilder.scrollView.content);
			// Only the height is copied; the toggle column keeps its own width so its rows line up
			// with the list's rows.
			listBuilderContentObs.OnChanged += () => {
				viewer.toggleScrollRect.content.sizeDelta = new Vector2(viewer.toggleScrollRect.content.sizeDelta.x, viewer.listBuilder.scrollView.content.rect.height);
			};

			propConnection = new PropertiesViewer.SelectedByIssueConnection();
		}

		public void SetIsActive(bool value)
		{
			viewer.SetIsActive(value);

			if (value)
			{
				SubscribePropViewerEvents(propsFacade);
			}
			else
			{
				UnsubscribePropViewerEvents(propsFacade);
				Dispose();
			}
		}

		private void Dispose()
		{
			RemovePrevData();
			this.issue = null;
		}
		#region SubscribePropViewerEvents and UnsubscribePropViewerEvents

		/// <summary>
		/// Attaches scene, marker and properties-panel handlers only when they are not attached
		/// yet.
		/// </summary>
		public void SubscribePropViewerEvents(PropertiesFacade facade)
		{
			if (!subscribed)
			{
				subscribed = true;
				SceneBuilder.OnChangedVisualState += SceneBuilder3_OnChangedVisualState;
				Singleton<Markers2>.Instance.OnMarkersChanged += HandleMarkersChanged;
				facade.OnClose += PropViewer_OnCloseBtnClicked;

				facade.CreateNewSearchSetRequested += PropViewer_CreateNewSearchSetRequested;
				facade.AddToCurrentSearchSetRequested += PropViewer_AddToCurrentSearchSetRequested;
				facade.FindSamePropRequested += PropViewer_FindSamePropRequested;
			}
		}

		/// <summary>
		/// Not guarded; removing a handler that was never added is a no-op for C# events, so
		/// calling this twice does no harm.
		/// </summary>
		public void UnsubscribePropViewerEvents(PropertiesFacade facade)
		{
			subscribed = false;
			SceneBuilder.OnChangedVisualState -= SceneBuilder3_OnChangedVisualState;
			Singleton<Markers2>.Instance.OnMarkersChanged -= HandleMarkersChanged;
			facade.OnClose -= PropViewer_OnCloseBtnClicked;

			facade.CreateNewSearchSetRequested -= PropViewer_CreateNewSearchSetRequested;
			facade.AddToCurrentSearchSetRequested -= PropViewer_AddToCurrentSearchSetRequested;
			facade.FindSamePropRequested -= PropViewer_FindSamePropRequested;
		}
		public PropertiesViewer.IConnection GetConnection()
		{
			return propConnection;
		}
		#endregion

		#region SetFilter
		/// <summary>
		/// Whitespace-only input clears every filter. Any other input hides rows whose display name
		/// does not contain it, ignoring case. For example, "wall" keeps "Basic Wall". The input is
		/// not trimmed.
		/// </summary>
		private void SearchField_OnValueChanged(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
			{
				foreach (IssueObjectMainPresenter elt in list)
				{
					elt.isFiltered = false;
				}
			}
			else
			{
				foreach (IssueObjectMainPresenter elt in list)
				{
					elt.isFiltered = !IsFinded(elt, str);
				}
			}
			viewer.listBuilder.SetDirty();
		}

		private bool IsFinded(IssueObjectMainPresenter elt, string searchValue)
		{
			return elt.DisplayName.ToLower().Contains(searchValue.ToLower());
		}
		#endregion

		/// <summary>
		/// Redraws the issue header only when the shown issue is among the changed ones; after
		/// Dispose the issue is null, so marker changes are ignored.
		/// </summary>
		private void HandleMarkersChanged(List<Markers2.IssueChange> changedIssues, bool allIssuesPositionChanged)
		{
			if (issue != null && changedIssues.Exists(change => change.issue == issue))
			{
				viewer.SetIssue(issue);
			}
		}

		#region Event callbacks from prop

		private void PropViewer_CreateNewSearchSetRequested(List<AttribValue> obj)
		{
			OnCreateSearchSetRequested?.Invoke(obj);
		}

		private void PropViewer_AddToCurrentSearchSetRequested(List<AttribValue> obj)
		{
			OnAddToCurrentSearchSetRequested?.Invoke(obj);
		}

		private void PropViewer_FindSamePropRequested(List<AttribValue> obj)
		{
			OnFindSamePropRequested?.Invoke(obj);
		}

		private void PropViewer_OnCloseBtnClicked()
		{
			SetPropertiesIsShowed(false);
		}

		#endregion

		#region Event callbacks from viewer

		private void TogglePropBtn_ClickHandler()
		{
			SetPropertiesIsShowed(!viewer.IsPropertiesActive);
		}

		#endregion

		#region Event callbacks from core

		/// <summary>
		/// Only selection changes matter here; other visual-state changes leave the rows as they
		/// are.
		/// </summary>
		private void SceneBuilder3_OnChangedVisualState(SceneBuilder.ChangedVisualState obj)
		{
			if (obj.Selection)
			{
				RefreshElementsSelectedState();
			}
		}

		/// <summary>
		/// A row counts as selected when any of its entities is selected in the tree. Broken rows
		/// are skipped and keep their current flag.
		/// </summary>
		private void RefreshElementsSelectedState()
		{
			foreach (IssueObjectMainPresenter elt in list)
			{
				if (!elt.IsBroken)
				{
					elt.SetIsSelected(GetIsSelectedAnyEntity(elt.presenter));
				}
			}
		}
		#endregion

		/// <summary>
		/// Content width is the largest of the viewport width and every row's width. For example, a
		/// viewport of 284 with rows of 250 and 410 gives 410, so the content is never narrower
		/// than the viewport.
		/// </summary>
		public void Tick()
		{
			listBuilderContentObs.Tick();
			if (isWidthDirty)
			{
				isWidthDirty = false;
				float maxWidth = viewer.listBuilder.scrollView.viewport.rect.width;
				foreach (IssueObjectMainPresenter elt in list)
				{
					maxWidth = Mathf.Max(elt.presenter.GetWidth(), maxWidth);
				}
				Vector2 size = viewer.listBuilder.scrollView.content.sizeDelta;
				size.x = maxWidth;
				viewer.listBuilder.scrollView.content.sizeDelta = size;
			}
		}
		#region RefreshData

		private MarkerComponent issue;
		/// <summary>
		/// Releases the old rows before spawning new ones, syncs the new rows from the current tree
		/// selection, then reports broken rows. For example, 3 broken rows out of 10 gives
		/// SetAbsentText(3, 10).
		/// </summary>
		public void Refresh(MarkerComponent issue)
		{
			this.issue = issue;
			RemovePrevData();
			viewer.SetIssue(issue);
			List<SelectionName> names = issue.selectedData.selectionNames?.Items;

			if (names != null)
			{
				names.ForEach(obj => { SpawnPresenter(obj); });
				if (names.Count > 0)
				{
					selectionPivot = list[0];
				}
				else
				{
					selectionPivot = null;
				}
			}

			RefreshElementsSelectedState();
			viewer.listBuilder.SetDirty();
			int absentCount = 0;
			list.ForEach(elt => { if (elt.IsBroken) { absentCount++; } });
			viewer.SetAbsentText(absentCount, list.Count);

		}

		/// <summary>
		/// Each row pairs a list item and a toggle, parented to the list content and the toggle
		/// column. The handlers capture the pair, so clicks on either part reach the same row.
		/// </summary>
		private void SpawnPresenter(SelectionName selectionName)
		{
			IssueObjectPresenter item = new IssueObjectPresenter(viewer.elementPrefab, selectionName);
			IssueObjectTogglePresenter toggle = new IssueObjectTogglePresenter(viewer.togglePrefab);
			IssueObjectMainPresenter main = new IssueObjectMainPresenter(item, toggle, new List<Transform>()
			{
					viewer.listBuilder.scrollView.content, viewer.toggleScrollRect.content
			});

			item.OnClick += () => Presenter_OnClickHandler(main);
			item.OnDoubleClick += () => Presenter_OnDoubleClickHandler(main);
			toggle.OnClick += () => Presenter_OnToggleClickHandler(main);
			main.OnCreate += Presenter_OnCreateHandler;
			list.Add(main);
		}

		/// <summary>
		/// Broken rows have no scene objects to focus on, so a double click on them does nothing.
		/// </summary>
		private void Presenter_OnDoubleClickHandler(IssueObjectMainPresenter obj)
		{
			if (!obj.presenter.IsBroken)
			{
				HelperV5.FocusOnCurrentSelection();
				SetPropertiesIsShowed(true);
			}
		}
		/// <summary>
		/// Flips the button state and panel visibility, then asks for a camera refresh; the
		/// selection connection is applied only when the panel is shown.
		/// </summary>
		public void SetPropertiesIsShowed(bool value)
		{
			viewer.SetPropertiesIsShowed(value);
			propsFacade.SetIsVisible(value);
			OnRefreshCameraRequested?.Invoke();

			if (value)
			{
				propsFacade.ApplyConnection(propConnection);
			}
		}

		private void Presenter_OnCreateHandler()
		{
			SetWidthIsDirty();
		}

		private void Presenter_OnClickHandler(IssueObjectMainPresenter presenter)
		{
			SelectPresenter(presenter);
		}

		private void SetWidthIsDirty()
		{
			isWidthDirty = true;
		}

		/// <summary>
		/// With Shift, selects the range from the pivot without clearing anything else. Without
		/// Shift, flips this one row, and a row that becomes selected also becomes the new pivot
		/// and last-interacted entity.
		/// </summary>
		private void Presenter_OnToggleClickHandler(IssueObjectMainPresenter presenter)
		{
			bool isShiftPressed = InputHelper.IsAnyShiftPressed;

			// All selection changes for one click happen inside a single change-collection scope,
			// which is disposed at the end of the block.
			using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
			{

				if (isShiftPressed)
				{
					ShiftSelection(collector, presenter);
				}
				else
				{
					if (!presenter.IsSelected)
					{
						selectionPivot = presenter;
						SetLastInteracted(presenter);
					}
					ToggleSelection(collector, presenter);
				}
			}
		}

		/// <summary>
		/// Releases each row's views before the list is emptied.
		/// </summary>
		private void RemovePrevData()
		{
			foreach (IssueObjectMainPresenter elt in list)
			{
				elt.Release();
			}
			list.Clear();
		}
		#endregion

		#region Item selection handling
		/// <summary>
		/// Shift alone replaces the selection with the pivot range, and Shift+Ctrl adds that range
		/// to it. Ctrl alone flips the clicked row. A plain click clears everything, then selects
		/// the row; because the row was just cleared, the flip always selects it, even if it was
		/// selected before.
		/// </summary>
		private void SelectPresenter(IssueObjectMainPresenter obj)
		{
			bool isShiftPressed = InputHelper.IsAnyShiftPressed;
			bool isCtrlPressed = InputHelper.IsAnyControlPressed;

			using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
			{

				if (isShiftPressed)
				{
					if (!isCtrlPressed)
					{
						UnselectAll(collector);
					}
					ShiftSelection(collector, obj);
				}
				else
				{
					if (isCtrlPressed)
					{
						if (!obj.IsSelected)
						{
							selectionPivot = obj;
							SetLastInteracted(obj);
						}
						ToggleSelection(collector, obj);
					}
					else
					{
						UnselectAll(collector);
						ToggleSelection(collector, obj);
						selectionPivot = obj;
						SetLastInteracted(obj);
					}
				}
			}
		}

		private void SetLastInteracted(IssueObjectMainPresenter obj)
		{
			if (!obj.IsBroken)
			{
				SetEntitylastInteracted(obj.presenter);
			}
		}
		/// <summary>
		/// Clears the whole tree-model selection, not only this issue's entities, then clears every
		/// row flag.
		/// </summary>
		private void UnselectAll(SceneBuilder.CollectChangedVisualState collector)
		{
			treeModel.UnSelectedAll();
			list.ForEach(e => { e.SetIsSelected(false); });
		}

		/// <summary>
		/// Range bounds are ordered, so the pivot can lie above or below the clicked row. With no
		/// pivot the range starts at row 0. For example, pivot 5 and clicked row 2 select rows 2 to
		/// 5, skipping rows hidden by the filter. Rows in the range are only ever selected, never
		/// deselected.
		/// </summary>
		private void ShiftSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj)
		{
			int pivotIndex = selectionPivot != null ? list.IndexOf(selectionPivot) : 0;
			int currentIndex = list.IndexOf(obj);
			int ifrom = Mathf.Min(pivotIndex, currentIndex);
			int ito = Mathf.Max(pivotIndex, currentIndex);
			for (int i = ifrom; i <= ito; i++)
			{
				if (!list[i].isFiltered)
				{
					ToggleSelection(collector, list[i], true);
				}
			}
		}

		// НЕ ТРОГАТЬ!!!, выбор элементов по контролу
		private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj)
		{
			ToggleSelection(collector, obj, !obj.IsSelected);
		}

		// выбор элементов по тогглу и по контролу
		private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj, bool select)
		{
			obj.SetIsSelected(select);
			if (!obj.IsBroken)
			{
				SetEntitiesSelected(obj.presenter, select);
			}
		}
		#endregion

		#region Input handling
		/// <summary>
		/// Input reaches the properties panel only while the panel is active.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			if (propsFacade.IsActive)
			{
				propsFacade.Consume(inputData);
			}
		}

		public void Fill(Input2Log log)
		{
			propsFacade.Fill(log);
		}
		#endregion

		#region SetterGetter
		/// <summary>
		/// Only the first entity of a selection name becomes the last-interacted one; a null or
		/// empty entity list does nothing.
		/// </summary>
		private static void SetEntitylastInteracted(IssueObjectPresenter presenter)
		{
			List<EntityID> entities = presenter.selectionName?.Entities;
			if (entities != null && entities.Count > 0)
			{
				treeModel?.SetLastInteracted(entities[0]);
			}
		}

		/// <summary>
		/// Sets every entity of the row to the same state; a row with a null entity list changes
		/// nothing in the tree.
		/// </summary>
		private static void SetEntitiesSelected(IssueObjectPresenter presenter, bool select)
		{
			List<EntityID> entities = presenter.selectionName?.Entities;
			if (entities != null)
			{
				foreach (EntityID entityID in entities)
				{
					treeModel.SetIsSelected(entityID, select);
				}
			}
		}
		/// <summary>
		/// Stops at the first selected entity; a null or empty entity list counts as not selected.
		/// </summary>
		private static bool GetIsSelectedAnyEntity(IssueObjectPresenter presenter)
		{
			List<EntityID> entities = presenter.selectionName?.Entities;
			if (entities != null)
			{
				foreach (EntityID entityID in entities)
				{
					if (treeModel.GetIsSelected(entityID))
					{
						return true;
					}
				}
			}
			return false;
		}
		#endregion
	}
}
