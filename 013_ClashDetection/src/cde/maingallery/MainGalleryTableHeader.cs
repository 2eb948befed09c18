/*
 * Unity view for the gallery table header: a fixed name-sort button, pooled column headers for
 * modification date and size, and a multi-operation selection button. Clicks are only turned into
 * events; the presenter decides what they mean and calls the Refresh methods back.
 * RefreshPropertyTypes rebuilds the column headers and must run before RefreshSortingView, which
 * can only mark headers that are currently in items.
 */
namespace cde.maingallery
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.UI;

    public class MainGalleryTableHeader : MonoBehaviour
    {
        [SerializeField]
        private RectTransform itemsHolder;
        [SerializeField]
        private MainGalleryTableHeaderItem itemPrefab;

        [SerializeField]
        private ui5.ButtonMultiState5 multiOpSelectionStateButton;

        [SerializeField]
        private Button nameSortingButton;
        [SerializeField]
        private GameObject nameSortingAscIcon;
        [SerializeField]
        private GameObject nameSortingDescIcon;

        public event System.Action<PropTypeFlags> OnToggleSortingRequested;
        public event System.Action OnMultiOpSelectionStateButtonClick;
        
        /// <summary>
        /// Column headers currently spawned, in display order. Each one stays subscribed to
        /// Item_OnToggleSortingRequested for as long as it is in this list.
        /// </summary>
        private List<MainGalleryTableHeaderItem> items = new List<MainGalleryTableHeaderItem>();

        private void Start()
        {
            // Prepares a pool of the column header prefab with 2 instances, the number of columns
            // this header can show.
            ObjectPoolExtensions.CreatePool<MainGalleryTableHeaderItem>(itemPrefab, 2);
            nameSortingButton.onClick.AddListener(() =>
            {
                // Name sorting is requested as PropTypeFlags.NONE, the value the comparer falls
                // back to name order for.
                OnToggleSortingRequested?.Invoke(PropTypeFlags.NONE);
            });
            multiOpSelectionStateButton.OnWasClicked += () => OnMultiOpSelectionStateButtonClick?.Invoke();
        }

        public void RefreshPropertyTypes(PropTypeFlags flags)
        {
            // Returns the previous columns to the pool first, so repeated calls don't stack
            // duplicate headers.
            Clear();

            // Columns are always added in this fixed order, date and then size.
            TryMakeViewForSingleProp(PropTypeFlags.ModificationDate, flags);
            TryMakeViewForSingleProp(PropTypeFlags.Size, flags);

            foreach (var item in items)
            {
                item.SetStretchable(true);
            }
            // Only the last column drops its stretch element; with no columns, nothing changes.
            items.LastOrDefault()?.SetStretchable(false);
        }

        public void RefreshMultiOpState(bool active, bool interactable, int visualState)
        {
            multiOpSelectionStateButton.gameObject.SetActive(active);
            multiOpSelectionStateButton.Interactable = interactable;
            multiOpSelectionStateButton.State = visualState;
        }

        public void RefreshSortingView(PropTypeFlags singleFlag, bool isAscending)
        {
            var isPropSupported = false;
            foreach (var item in items)
            {
                // Intentionally trying to call RefreshSortingView for each item - not breaking the loop
                isPropSupported = item.RefreshSortingView(singleFlag, isAscending) || isPropSupported;
            }

            // The name icons show only when no column header claimed the flag. For example,
            // sorting by NONE ascending matches no column, so only the ascending name icon is
            // active.
            nameSortingAscIcon.SetActive(!isPropSupported && isAscending);
            nameSortingDescIcon.SetActive(!isPropSupported && !isAscending);
        }

        private void Item_OnToggleSortingRequested(PropTypeFlags singleFlag)
        {
            OnToggleSortingRequested?.Invoke(singleFlag);
        }

        private void TryMakeViewForSingleProp(PropTypeFlags singleProp, PropTypeFlags flags)
        {
            if ((flags & singleProp) == singleProp)
            {
                // Spawned under itemsHolder and then set to show this property.
                var item = ObjectPoolExtensions.Spawn<MainGalleryTableHeaderItem>(itemPrefab, itemsHolder);
                item.Refresh(singleProp);
                item.OnToggleSortingRequested += Item_OnToggleSortingRequested;
                items.Add(item);
            }
        }

        private void Clear()
        {
            foreach (var item in items)
            {
                // Unsubscribing before recycling stops a pooled header that is reused later from
                // still raising this header's event.
                item.OnToggleSortingRequested -= Item_OnToggleSortingRequested;
                item.Recycle(true);
            }
            items.Clear();
        }
    }
}
