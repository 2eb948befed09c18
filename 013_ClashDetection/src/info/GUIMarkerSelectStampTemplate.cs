/*
 * Shows a captioned, filterable list of stamp entries and reports one picked entry back to the
 * caller. Refresh stores the caption and callback, rebuilds one presenter per stamp, and marks
 * each as hidden or shown by the filter text already typed. Clicking an entry reports that entry's
 * data through the callback, and the cancel button reports null. No selection is kept between
 * calls; each report goes straight to the stored callback. Clear drops the callback and empties
 * the list.
 */
using System;
using System.Collections.Generic;
using ui;
using ui.common;
using ui.text;
using ui6;
using ui6.generic_search;
using UnityEngine;

namespace info
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public class GUIMarkerSelectStampTemplate : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIMarkerSelectStampTemplate.RefreshData>, IClearable
	{
		/// <summary>
		/// Input for one refresh: the caption text, the stamps to list, and the callback that
		/// receives the picked stamp or null.
		/// </summary>
		public struct RefreshData
		{
			public string caption;
			public List<StampSelectableData> stamps;
			public Action<StampSelectableData> OnReturn;

			public RefreshData(string caption, List<StampSelectableData> stamps, Action<StampSelectableData> onReturn)
			{
				this.caption = caption;
				this.stamps = stamps;
				OnReturn = onReturn;
			}
		}

		[SerializeField] iGUI.iGUIElement container = null;
		[SerializeField] Element caption = null;
		[SerializeField] SimpleFilterViewImpl objectsFilterView = null;
		[SerializeField] CustomHeightListBuilderIGUI listBuilder = null;
		[SerializeField] SelectAbrInfoElementView stampsPrefab = null;
		[SerializeField] iGUI.iGUILabel noMatchesFoundLabel = null;
		[SerializeField] Element cancelButton = null;

		/// <summary>
		/// The filter is connected to the text filter view in Awake. Each presenter's isFiltered
		/// flag follows it.
		/// </summary>
		private FilterImpl<StampSelectablePresenter> filter = new FilterImpl<StampSelectablePresenter>();
		private List<StampSelectablePresenter> presenters = new List<StampSelectablePresenter>();
		/// <summary>
		/// Replaced on each refresh and set to null by Clear. After Clear, clicks and cancel report
		/// nothing.
		/// </summary>
		private event Action<StampSelectableData> OnDone;

		private void Awake()
		{
			cancelButton.clickCallback += CancelButton_ClickHandler;
			filter.ConnectRequest(new StringFilterRequest<StampSelectablePresenter>(objectsFilterView, 0));
			filter.OnFilterChanged += OnFilterChanged;
			// The builder reads the presenters list itself. Rows change by editing presenters and
			// then calling SetDirty.
			listBuilder.LinkList(new ElementsHolderCustom<StampSelectablePresenter>(presenters));
			stampsPrefab.CreatePool(1);
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			listBuilder.SetScrollContainerPassive(visible);
		}

		/// <summary>
		/// Always reports inactive, and Consume and Fill are empty, so this panel takes no input2
		/// input.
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
			ClearList();
		}

		void IRefreshableBy<GUIMarkerSelectStampTemplate.RefreshData>.Refresh(GUIMarkerSelectStampTemplate.RefreshData data)
		{
			caption.Title = data.caption;
			this.OnDone = data.OnReturn;
			// The rebuild iterates a copy of the caller's list.
			Refresh(new List<StampSelectableData>(data.stamps));
		}

		private void ClearList()
		{
			// Views are released before the presenters they belong to are dropped.
			listBuilder.Release();
			presenters.Clear();
		}

		private void Refresh(List<StampSelectableData> stamps)
		{
			ClearList();
			foreach (StampSelectableData stamp in stamps)
			{
				StampSelectablePresenter presenter = new StampSelectablePresenter(stamp, stampsPrefab, stampsPrefab.height);
				// The filter text is not cleared on refresh, so new entries immediately follow the
				// current search.
				presenter.isFiltered = !filter.PassFilter(presenter);
				// Captures this iteration's presenter so each row reports its own stamp.
				presenter.OnClick += delegate
				{
					Select(presenter);
					CancelButton_ClickHandler();
				};
				presenters.Add(presenter);
			}
			RefreshNoMatchesLabel();
			listBuilder.SetDirty();
		}

		private void Select(StampSelectablePresenter presenter)
		{
			// Expects a non-null presenter. It reports that presenter's data directly, and no
			// selection state is stored.
			OnDone?.Invoke(presenter.data);
		}

		private void CancelButton_ClickHandler()
		{
			// Cancelling reports null, meaning nothing was chosen.
			if (OnDone != null)
			{
				OnDone(null);
			}
		}

		private void OnFilterChanged()
		{
			// Re-evaluates every entry against the new text, then refreshes the label and redraws.
			presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
			RefreshNoMatchesLabel();
			listBuilder.SetDirty();
		}

		private void RefreshNoMatchesLabel()
		{
			if (noMatchesFoundLabel != null)
			{
				// True only for a non-empty list whose entries are all hidden. With no entries,
				// the label stays hidden.
				bool isNoFound = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
				noMatchesFoundLabel.enabled = isNoFound;
				noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
			}
		}
	}
}
