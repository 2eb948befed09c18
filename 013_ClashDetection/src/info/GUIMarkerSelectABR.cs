/*
 * Shows a filterable list of stamp entries and reports one chosen stamp, or none, back to the
 * caller. The caller passes a RefreshData through the Refresh interface method. That stores the
 * callback, builds one presenter per stamp, marks each as hidden or shown by the current filter
 * text, and preselects the entry whose Abr matches the given current stamp. Clicking an entry, the
 * done button, the restore button and ForceClose all end in OnDoneClicked, which passes the
 * selected stamp's data, or null, to the stored callback.
 */
using System;
using System.Collections.Generic;
using ui;
using ui.common;
using ui.groups_list;
using ui.text;
using ui6;
using ui6.generic_search;
using UnityEngine;

namespace info
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public class GUIMarkerSelectABR : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIMarkerSelectABR.RefreshData>, IClearable
	{
		/// <summary>
		/// Input for one refresh. current is matched by its Abr rather than by reference, so a
		/// different object with the same Abr is still preselected.
		/// </summary>
		public struct RefreshData
		{
			public List<StampSelectableData> stamps;
			public bool canSelectNone;
			public StampSelectableData current;
			public Action<StampSelectableData> OnReturn;

			public RefreshData(List<StampSelectableData> stamps, bool canSelectNone, StampSelectableData current, Action<StampSelectableData> onReturn)
			{
				this.stamps = stamps;
				this.canSelectNone = canSelectNone;
				this.current = current;
				OnReturn = onReturn;
			}
		}

		[SerializeField] iGUI.iGUIElement container = null;
		[SerializeField] SimpleFilterViewImpl objectsFilterView = null;
		[SerializeField] CustomHeightListBuilderIGUI listBuilder = null;
		[SerializeField] SelectAbrInfoElementView stampsPrefab = null;
		[SerializeField] iGUI.iGUILabel noMatchesFoundLabel = null;
		[SerializeField] Element restoreButton = null;
		[SerializeField] Element doneButton = null;

		private FilterImpl<StampSelectablePresenter> filter = new FilterImpl<StampSelectablePresenter>();
		private List<StampSelectablePresenter> presenters = new List<StampSelectablePresenter>();
		/// <summary>
		/// Holds at most one selected presenter, and SelectedStamp reads its data. Set it only
		/// through Select so that all selection changes take the same path.
		/// </summary>
		private ToggleHolder<StampSelectablePresenter> selectionHolder = new ToggleHolder<StampSelectablePresenter>();
		/// <summary>
		/// Assigned rather than added to in Refresh, so each refresh replaces the previous
		/// listener.
		/// </summary>
		private event Action<StampSelectableData> OnDone;

		private StampSelectableData SelectedStamp => (selectionHolder.current == null) ? null : selectionHolder.current.data;

		private void Awake()
		{
			doneButton.clickCallback += OnDoneClicked;
			filter.ConnectRequest(new StringFilterRequest<StampSelectablePresenter>(objectsFilterView, 0));
			filter.OnFilterChanged += OnFilterChanged;
			restoreButton.clickCallback += OnRestoreClicked;
			// The list builder is linked to the presenters list itself. Changing presenters and
			// then calling SetDirty is how the visible rows change.
			listBuilder.LinkList(new ElementsHolderCustom<StampSelectablePresenter>(presenters));
			stampsPrefab.CreatePool(1);
			// This subscribes to a static event. It makes the list's scroll container passive
			// while a scrolling message box is visible.
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			listBuilder.SetScrollContainerPassive(visible);
		}

		/// <summary>
		/// Always reports inactive, and Consume and Fill do nothing, so this panel handles no input
		/// through the input2 consumers.
		/// </summary>
		bool input2.IToggleConsumer.IsActive
		{
			get
			{
				return false;
			}
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData)
		{
		}

		void input2.IConsumer.Fill(input2.Input2Log log)
		{
		}

		public void ToggleVisible(bool visible)
		{
			container.enabled = visible;
			listBuilder.IsActive = visible;
		}

		public bool IsOpen()
		{
			return container.enabled;
		}

		void IClearable.Clear()
		{
			OnDone = null;
			ClearListAndUnselect();
		}

		void IRefreshableBy<GUIMarkerSelectABR.RefreshData>.Refresh(GUIMarkerSelectABR.RefreshData data)
		{
			this.OnDone = data.OnReturn;
			// Refresh works on a copy of the caller's stamp list.
			Refresh(new List<StampSelectableData>(data.stamps), data.canSelectNone, data.current);
		}

		private void ClearListAndUnselect()
		{
			// Views are released before the presenters are dropped. Select(null) is called so the
			// selection never points at a presenter that is no longer in the list.
			listBuilder.Release();
			presenters.Clear();
			Select(null);
		}

		private void Refresh(List<StampSelectableData> stamps, bool canSelectNone, StampSelectableData current = null)
		{
			// The restore button, which reports "no stamp", is enabled only when the caller allows
			// an empty choice.
			restoreButton.setEnabled(canSelectNone);
			ClearListAndUnselect();
			foreach (StampSelectableData stamp in stamps)
			{
				StampSelectablePresenter presenter = new StampSelectablePresenter(stamp, stampsPrefab, stampsPrefab.height);
				// The filter text is not reset on refresh, so new entries are hidden or shown by
				// whatever text is already typed.
				presenter.isFiltered = !filter.PassFilter(presenter);
				// One click both selects and reports, so a click on an entry completes the choice.
				// The lambda captures this iteration's presenter.
				presenter.OnClick += delegate
				{
					Select(presenter);
					OnDoneClicked();
				};
				presenters.Add(presenter);
			}
			RefreshNoMatchesLabel();
			listBuilder.SetDirty();
			// If current is null or no entry has its Abr, nothing stays selected, because the list
			// was just cleared and Find returns null.
			if (current != null)
			{
				SelectStampWithABR(current.Abr);
			}
		}

		private void SelectStampWithABR(string abr)
		{
			StampSelectablePresenter presenter = presenters.Find(p => p.data.Abr == abr);
			Select(presenter);
		}

		private void Select(StampSelectablePresenter presenter)
		{
			selectionHolder.Set(presenter);
		}

		public void ForceClose()
		{
			OnDoneClicked();
		}

		/// <summary>
		/// Without a listener, for example after Clear, finishing does nothing.
		/// </summary>
		private void OnDoneClicked()
		{
			if (OnDone != null)
			{
				OnDone(SelectedStamp);
			}
		}

		private void OnRestoreClicked()
		{
			Select(null);
			OnDoneClicked();
		}

		private void OnFilterChanged()
		{
			presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
			RefreshNoMatchesLabel();
			listBuilder.SetDirty();
		}

		private void RefreshNoMatchesLabel()
		{
			if (noMatchesFoundLabel != null)
			{
				// Shown only when entries exist and every one is filtered out. Example: 3 entries
				// all hidden shows the label, while an empty list hides it.
				bool isNoFound = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
				noMatchesFoundLabel.enabled = isNoFound;
				noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
			}
		}
	}
}
