/*
 * A set of buttons with one selected index. Clicking a button selects its index, and
 * OnSelectionChanged is raised only when the index changes. SelectSilently updates the button
 * states without the event. The value -1 means nothing is selected; Awake and Refresh both start
 * at index 0.
 */
using System;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using UnityEngine;

namespace ClashDetection.ClashIssueViewSettings
{
    public class RadioGroup : MonoBehaviour
    {
        [SerializeField] private RadioGroupButton[] items;
        private int selectedItem = -1;

        public int Value => selectedItem;

        public event Action<int> OnSelectionChanged;

        private void Awake()
        {
            if ((items.Length > 0))
            {
                InitButtons();
                SelectSilently(0);
            }
        }

        public void SetIsEditMode(bool value)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].SetInteractable(value);
            }
        }

        public void Refresh(RadioGroupButton[] buttons)
        {
            items = buttons;
            // Reset so that SelectSilently(0) is not skipped by its same-index check and the new
            // buttons get redrawn.
            selectedItem = -1;
            InitButtons();
            SelectSilently(0);
        }

        public void Select(int index)
        {
            if (selectedItem != index)
            {
                SelectSilently(index);
                OnSelectionChanged?.Invoke(index);
            }
        }
        
        /// <summary>
        /// An index outside the array turns every button off while Value still reports that index.
        /// </summary>
        public void SelectSilently(int index)
        {
            if (selectedItem != index)
            {
                selectedItem = index;
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].SetState(i == index);
                }
            }
        }

        private void InitButtons()
        {
            if (items != null && items.Length > 0)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // Each listener keeps its own copy of the index.
                    int index = i;
                    items[i].OnClick.AddListener(() =>
                    {
                        Select(index);
                    });
                }
            }
        }
    }
}
