/*
 * Ties a sorting-type list and an ascending/descending tumbler into one ISortingOptionsProvider.
 * User clicks on a type presenter move the toggle selection and raise OnSortingTypeChanged.
 * Tumbler changes are forwarded as OnAscendingChanged. The Set methods update the widgets
 * directly. The getters read the current selection and the tumbler value.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace issue.sorting
{
    public class SortingOptionsPicker: ISortingOptionsProvider
    {
        public event Action<SortingType> OnSortingTypeChanged;
        
        public event Action<bool> OnAscendingChanged;
        
        public SortingOptionsPickerHeaderPresenter HeaderPresenter { get; private set; }
        
        public TumblerPresenter<bool> TumblerPresenter { get; private set; }

        public List<SortingTypePresenter> ItemPresenters { get; private set; }
        
        private ui6.ToggleHolder<SortingTypePresenter> selectionHolder = new ui6.ToggleHolder<SortingTypePresenter>();

        public SortingOptionsPicker(
            SortingOptionsPickerHeaderPresenter header, 
            TumblerPresenter<bool> tumbler, 
            List<SortingTypePresenter> items)
        {            
            HeaderPresenter = header;
            TumblerPresenter = tumbler;
            ItemPresenters = items;
        
            // подписываемся на изменения направления
            TumblerPresenter.OnSelectedValueChanged += value => 
            {
                OnAscendingChanged?.Invoke(value);
            };

            // подписываемся на изменения типа
            foreach(var presenter in items)
            {
                presenter.OnClick += () =>
                {
                    // Clicking the type that is already selected does nothing, so subscribers are
                    // notified only of real changes.
                    if(selectionHolder.current != null && presenter.data.sortingType == selectionHolder.current.data.sortingType) {
                        return;
                    }
                    
                    // изменяем состояние выделения
                    selectionHolder.Set(presenter);
                    
                    // сообщаем
                    OnSortingTypeChanged?.Invoke(presenter.data.sortingType);
                };
            }
        } 

        /// <summary>
        /// Marks the matching presenter as selected without raising OnSortingTypeChanged; that
        /// event fires only on clicks.
        /// </summary>
        public void SetSortingType(SortingType value)
        {
            var presenter = ItemPresenters.Find(x => x.data.sortingType == value);
            selectionHolder.Set(presenter);
        }
        
        public void SetAscending(bool value)
        {
            TumblerPresenter.SetSelectedValue(value);
        }

        public SortingType GetSortingType()
        {
            // Requires a current selection, set by SetSortingType or a click. Before either,
            // current has no value to read.
            return selectionHolder.current.data.sortingType;
        }
        
        public bool GetAscending()
        {
            return TumblerPresenter.CurrentSelectedValue;
        }

        public void RefreshLocale(string headerCaption)
        {
            HeaderPresenter.SetCaption(headerCaption);
            foreach (var presenter in ItemPresenters)
            {
                presenter.HandleLanguageChanged();
            }
            // After the captions are relocalized, the presenters are re-sorted by their new text
            // using a culture-sensitive string compare, so the list order follows the active
            // language.
            ItemPresenters.Sort((p1, p2) => p1.LocalizedText.CompareTo(p2.LocalizedText));
        }
        
    }
}
