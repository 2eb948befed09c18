/*
 * Single-selection mode in which clicking a set ends picking at once with a one-element list. The
 * OK button, toggles and keyboard input do nothing here. On activation the last used set, if there
 * is one, is shown as selected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace AppSetPicker
{
	public class SingleSelectMode : IMode
	{
		private List<SetPresenter> _presenters;

		public event Action<List<AppearSet>> OnEndSelectionRequested;
		public bool CanEndWithOkButton => false;

		public SingleSelectMode(List<SetPresenter> presenters)
		{
			_presenters = presenters;
		}

		public void Activate()
		{
			var lastSet = AppearanceTemplatesController.Instance.GetLastUsedSet();
			if (lastSet != null)
			{
				foreach (var p in _presenters)
				{
					// Sets are matched by reference, and only the first match is marked.
					if (p.AppSet == lastSet)
					{
						p.SetIsSelected(true);
						break;
					}
				}
			}
		}

		public void Deactivate()
		{
		}

		public void PresenterClicked(SetPresenter presenter)
		{
			OnEndSelectionRequested?.Invoke(new List<AppearSet>(1) { presenter.AppSet });
		}

		public void PresenterToggleClicked(SetPresenter presenter)
		{
		}

		public void ButtonOkClickHandler()
		{
		}

		public void Consume(input2.IReusableData inputData)
		{
		}
	}
}
