/*
 * Debounces free-text search. Each text change the core accepts schedules OnSelectionChanged after
 * 0.3 seconds, and clearing the text schedules it after 0.03 seconds. Only one DelayedCall is
 * pending at a time, because every new schedule cancels the previous one first, so a burst of
 * typing fires one notification. Reset and Deactivate cancel any pending call, and Reset also
 * writes the core's search string back through ValueSilent.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using ui6;

namespace ClashDetection.ResultsPanel
{
	public class SearchFilterController : IFilterController
	{
		private const float SearchDelaySecondsNormal = 0.3f;
		private const float SearchDelaySecondsCleared = 0.03f;
		
		
		DelayedCall delayedDispatch;
		SearchCoreFilter core;
		SimpleFilterViewImpl6 view;

		public event Action OnSelectionChanged;


		public IInteractableConsumer HotkeysConsumer => null;
		public bool IsActive => true;
		public string Title => string.Empty;
		

		public SearchFilterController(SearchCoreFilter core, SimpleFilterViewImpl6 view)
		{
			this.core = core;
			this.view = view;

			view.OnFilterValueChanged += View_OnFilterValueChanged;
			view.OnFilterValueCleared += View_OnFilterValueCleared;
		}

		
		public void Reset()
		{
			core.Reset();
			view.ValueSilent = core.SearchString;
			TryCancelDelayedDispatch();
		}

		public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
		}

		public void Deactivate()
		{
			TryCancelDelayedDispatch();
		}

		public void RefreshLocale()
		{
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
		}

		private void View_OnFilterValueChanged()
		{
			// When SetSearchString returns false, nothing new is scheduled and any pending
			// dispatch keeps running.
			if (core.SetSearchString(view.Value))
			{
				StartDelayedDispatch(SearchDelaySecondsNormal);
			}
		}
		
		private void View_OnFilterValueCleared()
		{
			core.Reset();
			StartDelayedDispatch(SearchDelaySecondsCleared);
		}

		private void StartDelayedDispatch(float delaySeconds)
		{
			TryCancelDelayedDispatch();
			delayedDispatch = new DelayedCall(null).WaitSeconds(delaySeconds).Start(DispatchSelectionChanged);
		}
		
		private void TryCancelDelayedDispatch()
		{
			if(delayedDispatch != null && delayedDispatch.state == DelayedCall.State.Running)
			{
				delayedDispatch.Cancel();
			}
			delayedDispatch = null;
		}

		private void DispatchSelectionChanged()
		{
			// Clearing the field here lets TryCancelDelayedDispatch skip a call that has already
			// fired.
			delayedDispatch = null;
			OnSelectionChanged?.Invoke();
		}
	}
}
