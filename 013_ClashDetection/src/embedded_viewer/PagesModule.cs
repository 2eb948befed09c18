/*
 * Turns an outside page index, page count and enabled flag into navigation UI state: a 1-based
 * page number, a "/ N" label, enabled states for previous and next, and a stepped Unity scrollbar.
 * It never changes the page itself. Buttons, scrollbar drags and typed numbers all become a
 * requested zero-based index raised through OnUserWantsToOpenPageIndex. The display updates only
 * when the index property changes, because that is what triggers Refresh.
 */
using ui;
using UnityEngine;
using iGUI;
using aux;
using ui5;
using System;
using ui.common;

using UnityScrollbar = UnityEngine.UI.Scrollbar;

namespace embedded_viewer
{
    public class PagesModule : IPagesModule, IPagesModuleUIConnection
    {
        IGetEventedProperty<bool> IsEnabled;
        IGetEventedProperty<int> currentPageIndexProp;
        EventedProperty<int> currentPageNumberProp;
        IGetEventedProperty<int?> currentPagesCountProp;


        int currentPageIndex { get { return currentPageIndexProp.Value; } }
        int? currentPagesCount { get { return currentPagesCountProp.Value; } }

        public PagesModule(
            IGetEventedProperty<bool> IsEnabled,
            IGetEventedProperty<int> currentPageIndexProp,
            IGetEventedProperty<int?> currentPagesCountProp,
            UnityScrollbar scrollbar
            )
        {
            this.scrollbar = scrollbar;
            this.IsEnabled = IsEnabled;
            this.currentPageIndexProp = currentPageIndexProp;
            this.currentPagesCountProp = currentPagesCountProp;
            currentPageNumberProp = new EventedProperty<int>();
            Init();
        }

        IconButtonConnection prevPage;
        IconButtonConnection nextBtn;

        EventedProperty<bool> hasNextPage;
        EventedProperty<bool> hasPrevPage;
        EventedProperty<string> xPagesOfYProp;

        public event Action<int> OnUserWantsToOpenPageIndex;

        IconButtonConnection IPagesModuleUIConnection.prevPage => prevPage;

        IconButtonConnection IPagesModuleUIConnection.nextPage => nextBtn;

        IGetEventedProperty<string> IPagesModuleUIConnection.totalPages => xPagesOfYProp;

        IGetEventedProperty<int> IPagesModuleUIConnection.currentPage => currentPageNumberProp;

        UnityScrollbar scrollbar;

        void Init()
        {


            xPagesOfYProp = new EventedProperty<string>("");

            hasNextPage = new EventedProperty<bool>(false);
            hasPrevPage = new EventedProperty<bool>(false);
            prevPage = new IconButtonConnection(IsEnabled, hasPrevPage, HandlePrevPage);
            nextBtn = new IconButtonConnection(IsEnabled, hasNextPage, HandleNextPage);

            // Shown numbers are 1-based, so index 0 is shown as page 1.
            currentPageIndexProp.SetHandlerAndRefresh(val => currentPageNumberProp.Value = val + 1);

            currentPageIndexProp.OnChanged += (int val) => Refresh();
            currentPagesCountProp.OnChanged += (int? val) => Refresh();
            IsEnabled.OnChanged += (bool val) => Refresh();

            Refresh();
        }

        /// <summary>
        /// Only the scrollbar is hidden and detached here. The handlers added to the input
        /// properties in Init stay attached.
        /// </summary>
        void IPagesModule.Close()
        {
            scrollbar.gameObject.SetActive(false);
            scrollbar.onValueChanged.RemoveListener(HandleScrollbarValueChanged);
        }

        /// <summary>
        /// A scrollbar with one step or fewer is ignored. A changed index is raised only if it lies
        /// in [0, count) and the count is known; anything else is logged as an error.
        /// </summary>
        void HandleScrollbarValueChanged(float value)
        {
            if(scrollPagesCount > 1)
            {
                var newPageIndex = scrollPageIndex;
                if (newPageIndex != currentPageIndex)
                {
                    if (currentPagesCount.HasValue && newPageIndex >= 0)
                    {
                        if (newPageIndex < currentPagesCount.Value)
                        {
                            OnUserWantsToOpenPageIndex?.Invoke(newPageIndex);
                            return;
                        }
                    }

                    UnityEngine.Debug.LogError($"Exception invalid pages: {!currentPagesCount.HasValue} {newPageIndex}");
                }  
            }
        }

        /// <summary>
        /// No bounds check is done here. The range is kept by the enabled states set in
        /// RefreshNextPrevButtons.
        /// </summary>
        void HandleNextPage()
        {
            OnUserWantsToOpenPageIndex?.Invoke(currentPageIndex + 1);
        }

        void HandlePrevPage()
        {
            OnUserWantsToOpenPageIndex?.Invoke(currentPageIndex - 1);
        }

        void Refresh()
        {
            RefreshNextPrevButtons();
            RefreshScrollBar();
        }


        /// <summary>
        /// Distance in scrollbar value between neighbouring steps. With 5 steps it is 0.25.
        /// </summary>
        float DeltaStep => 1f / (scrollbar.numberOfSteps - 1);

        int scrollPagesCount => scrollbar.numberOfSteps;
        /// <summary>
        /// The scrollbar is inverted: value 1 is page index 0 and value 0 is the last page. With 5
        /// steps and a value of 0.75, 0.75 / 0.25 = 3, which gives index 5 - 1 - 3 = 1.
        /// </summary>
        int scrollPageIndex => scrollbar.numberOfSteps - 1 - Mathf.RoundToInt(scrollbar.value / DeltaStep);

        void RefreshScrollBar()
        {
            // The scrollbar is visible only when the module is enabled and there is more than one
            // page.
            scrollbar.gameObject.SetActive(IsEnabled.Value && currentPagesCount.HasValue && currentPagesCount.Value > 1);

            if(currentPagesCount.HasValue)
            {
                var count = currentPagesCount.Value;
                if(count > 1)
                {
                    // The listener is removed first so that writing steps and value doesn't come
                    // back through the listener as a user page request.
                    if(scrollPagesCount != count || scrollPageIndex != currentPageIndex)
                    {
                        scrollbar.onValueChanged.RemoveListener(HandleScrollbarValueChanged);
                        scrollbar.numberOfSteps = count;
                        scrollbar.size = 1f / count;
                        // Uses the step count just written. With count 5 and index 1, this gives
                        // (5 - 1 - 1) * 0.25 = 0.75, and the thumb size is 1/5.
                        var newDesiredValue = (count - 1 - currentPageIndex) * DeltaStep;
                        scrollbar.value = Mathf.Clamp01(newDesiredValue);
                    }
                    // Attached once here, whether or not the values above were written.
                    scrollbar.onValueChanged.RemoveListener(HandleScrollbarValueChanged);
                    scrollbar.onValueChanged.AddListener(HandleScrollbarValueChanged);
                }
            }
        }

        /// <summary>
        /// The locals are assigned crosswise below: index &gt; 0 enables the previous button, and
        /// index &lt; count - 1 enables the next one. With 3 pages and index 0, previous is off and
        /// next is on. Without a known count, next stays off.
        /// </summary>
        void RefreshNextPrevButtons()
        {
            var hasNext = false;
            var hasPrev = false;
            string desiredPagesState = "";

            var index = currentPageIndex;
            hasNext = index > 0;

            if (currentPagesCount.HasValue)
            {
                var last = currentPagesCount.Value;
                // The "/ N" label is shown only while enabled. Otherwise it is empty.
                if(IsEnabled.Value)
                    desiredPagesState = string.Format("/ {0}", last);
                hasPrev = index < last -1;
            }

            hasNextPage.Value = hasPrev;
            hasPrevPage.Value = hasNext;
            xPagesOfYProp.Value = desiredPagesState;
        }

        /// <summary>
        /// Typed numbers are 1-based. With 4 pages, typing 4 requests index 3 and typing 5 is
        /// ignored. When the count is unknown, any number of 1 or more is passed on.
        /// </summary>
        void IPagesModuleUIConnection.UserEnteredPageNumberHandler(int number)
        {
            var index = number - 1;
            
            if (index >= 0 && (currentPagesCount.HasValue && index < currentPagesCount.Value || !currentPagesCount.HasValue))
            {
                OnUserWantsToOpenPageIndex?.Invoke(index);
            }             
        }
    }

}
