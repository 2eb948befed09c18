/*
 * Displays the project member list with its search field, select-all control, sort headers and a
 * warning panel, and turns their clicks into plain C# events. Start attaches the UI handlers once.
 * Callers then react to OnSelectAllClicked, OnFilterValueChanged, OnRequestProjectMembers and
 * OnWayOfSortingClicked, and push state back through the Repaint methods. ItemPrefab and
 * ListBuilder are only exposed here, so the items themselves are built outside this class. Release
 * drops all event subscribers, while the UI handlers added in Start stay attached and simply find
 * no subscribers.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using input2;
using ui5;
using ui6;
using aux;

namespace clashes
{
    // Тот самый список участников.
    public sealed class ProjectMemberCollectionView : UIBehaviour
    {
        [SerializeField]
        [Header("Common")]
        private CanvasGroup collectionBlocker;
        [SerializeField]
        private SimpleFilterViewImpl6 searchView;

        public event Action OnSelectAllClicked;
        public event Action<string> OnFilterValueChanged;
        public event Action OnRequestProjectMembers;

        /// <summary>
        /// Clears all four public events. After this a click still reaches the handlers set in
        /// Start, but their null-conditional invokes do nothing.
        /// </summary>
        public void Release()
        {
            OnSelectAllClicked = null;
            OnFilterValueChanged = null;
            OnRequestProjectMembers = null;
            OnWayOfSortingClicked = null;
        }

        [SerializeField]
        [Header("Sorting")]
        private Area5 sortByNameElement;
        [SerializeField]
        private Toggle5 nameOrderElement;

        [Space]
        [SerializeField]
        private Area5 sortByCanViewElement;
        [SerializeField]
        private Toggle5 canViewOrderElement;

        [Space]
        [SerializeField]
        private Area5 sortByRoleElement;
        [SerializeField]
        private Toggle5 roleOrderElement;

        public event Action<ProjectMemberCollectionPresenter.WayOfSortingEnum> OnWayOfSortingClicked;

        [SerializeField]
        [Header("Collection")]
        [Space]
        private CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        private ProjectMemberView itemPrefab;

        [Space]
        [SerializeField]
        private MultistateArea5 selectAllElement;

        [SerializeField]
        [Header("Warning")]
        private GameObject collectionHolder;
        [SerializeField]
        private GameObject warningHolder;
        [Space]
        [SerializeField]
        private GameObject warningProgressHolder;
        [SerializeField]
        private GameObject warningMessageHolder;

        [Space]
        [SerializeField]
        private Text progressMessageElement;
        [SerializeField]
        private Text warningMessageElement;
        [SerializeField]
        private Area5 requestCollectionDataElement;

        [SerializeField]
        [Header("Info")]
        private Text selectionInfoElement;

        public ProjectMemberView ItemPrefab => itemPrefab;
        public IListBuilder ListBuilder => listBuilder;

        /// <summary>
        /// Write-only; it toggles the blocker and select-all together, though a later
        /// RepaintSelectionBlock resets select-all interactability from its item counts.
        /// </summary>
        public bool Interactable
        {
            set
            {
                collectionBlocker.interactable = value;
                selectAllElement.Area.interactable = value;
            }
        }

        public void OnViewWillAppear()
        {
            //  отчищаем поле поиска.
            searchView.Value = string.Empty;
        }

        public void RepaintSelectionBlock(int toggledItemsCounter, int interacableItemsCounter, int totalItemsCounter)
        {
            // 0 means nothing is toggled, 1 means every interactable item is toggled, and 2 is
            // partial: 0 of 3 gives 0, 3 of 3 gives 1, 2 of 3 gives 2.
            int state = toggledItemsCounter == 0 ? 0 : (toggledItemsCounter == interacableItemsCounter ? 1 : 2);

            // Select-all is disabled whenever no item can be toggled, whatever its state.
            selectAllElement.Area.interactable = interacableItemsCounter != 0;
            selectAllElement.State = state;

            string factStr = UserText.GetLocalizedString("{0} of {1} selected");
            // The count uses the total rather than the interactable count, so 2 toggled of 5 items
            // fills the localized format with 2 and 5.
            selectionInfoElement.text = string.Format(factStr, toggledItemsCounter, totalItemsCounter);
        }

        public void RepaintOrderBlock(ProjectMemberCollectionPresenter.WayOfSortingEnum wayOfSorting)
        {
            // Only the order indicator matching the current way of sorting is shown. The role
            // column's indicator stands for Default, and any other value hides all three.
            nameOrderElement.gameObject.SetActive(wayOfSorting == ProjectMemberCollectionPresenter.WayOfSortingEnum.ByName);
            canViewOrderElement.gameObject.SetActive(wayOfSorting == ProjectMemberCollectionPresenter.WayOfSortingEnum.ByCanView);
            roleOrderElement.gameObject.SetActive(wayOfSorting == ProjectMemberCollectionPresenter.WayOfSortingEnum.Default);
        }

        public void RepaintCollectionBlock(string progressMessage, string warningMessage)
        {
            bool isProgressMessage = !string.IsNullOrEmpty(progressMessage);
            bool isWarningMessage = !string.IsNullOrEmpty(warningMessage);
            // Null and empty messages count alike. Either one being non-empty swaps the list for
            // the warning panel, and both sub-panels can be shown at once.
            bool warning = isProgressMessage || isWarningMessage;

            collectionHolder.SetActive(!warning);
            warningHolder.SetActive(warning);
            warningProgressHolder.SetActive(isProgressMessage);
            warningMessageHolder.SetActive(isWarningMessage);

            // Texts are written unconditionally, so an empty argument also clears the previous
            // message.
            progressMessageElement.text = progressMessage;
            warningMessageElement.text = warningMessage;
        }

        public string SearchFilterValue => searchView.Value;

        protected override void Start()
        {
            base.Start();

            // Handlers are attached in Start, so events fire only after the component has started.
            // Each one forwards without arguments except the filter, which passes the current
            // search text.
            selectAllElement.Area.onPointerClickWasOccurred += (data) => OnSelectAllClicked?.Invoke();
            searchView.OnFilterValueChanged += () => OnFilterValueChanged?.Invoke(searchView.Value);
            requestCollectionDataElement.onPointerClickWasOccurred += (data) => OnRequestProjectMembers?.Invoke();

            //  подключаем обработку выбора типа сортировки списка участников.
            sortByNameElement.onPointerClickWasOccurred += (_) => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.ByName);
            sortByCanViewElement.onPointerClickWasOccurred += (_) => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.ByCanView);
            // The role header requests Default sorting rather than a separate role value.
            sortByRoleElement.onPointerClickWasOccurred += (_) => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.Default);
        }
    }
}
