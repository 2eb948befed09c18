/*
 * Contract for one selection mode of the set picker. A mode is activated and deactivated, receives
 * presenter clicks, OK presses and input, and returns its chosen AppearSet list through
 * OnEndSelectionRequested.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using vim;

namespace AppSetPicker
{
    public interface IMode
    {
        event Action<List<AppearSet>> OnEndSelectionRequested;
        bool CanEndWithOkButton { get; }
        void Activate();
        void Deactivate();
        void PresenterClicked(SetPresenter presenter);
        void PresenterToggleClicked(SetPresenter presenter);
        void ButtonOkClickHandler();
        void Consume(input2.IReusableData inputData);

    }
}
