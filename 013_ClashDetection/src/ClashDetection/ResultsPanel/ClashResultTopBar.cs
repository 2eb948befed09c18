using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Top bar of the results panel: back button, clash test picker, prev/next arrows and count
    /// captions; it raises events and leaves the actions to its presenter.
    /// </summary>
    public class ClashResultTopBar : MonoBehaviour
    {
        [SerializeField] private RectTransform rectTransform = default;

        [SerializeField] private Button buttonBack = default;

        [SerializeField] private AppProfiler.DropdownButton selectClashTestDropdownButton = default;
        [SerializeField] private Text selectedClashTestCaption = default;

        [SerializeField] GameObject arrowsContent = default;
        [SerializeField] private Button buttonPrevClashTest = default;
        [SerializeField] private Button buttonNextClashTest = default;

        [SerializeField] private Text totalCountCaption = default;
        [SerializeField] private Text clashedCountCaption = default;
        [SerializeField] private Text resolvedCountCaption = default;
        [SerializeField] private Text issuesCountCaption = default;

        [SerializeField] private int hidePrevNextArrowsOnWidth = 700;

        public CheckoutPanel CheckoutPanel;

        private WidthChangeObserver widthChangeObs;

        /// <summary>
        /// Subscribes to the buttons and adapts UI to the width of the view
        /// </summary>
        private void Awake()
        {
            // Null-conditional invokes let clicks arrive before anyone subscribes.
            buttonBack.onClick.AddListener(() => OnButtonBackClicked?.Invoke());

            buttonPrevClashTest.onClick.AddListener(() => OnButtonPrevClicked?.Invoke());
            buttonNextClashTest.onClick.AddListener(() => OnButtonNextClicked?.Invoke());

            // The option list is rebuilt each time the dropdown opens, so it reflects the clash
            // tests loaded at that moment.
            selectClashTestDropdownButton.BeforeOpening += BuildClashTestsDropdownMenu;

            widthChangeObs = new WidthChangeObserver(rectTransform);
            widthChangeObs.OnChanged += RectTransformWidthChangedHandler;

            // Applies the width rule once at start, since the observer reports changes only.
            RectTransformWidthChangedHandler();
        }

        private void Update()
        {
            // Width is polled each frame; the handler runs only when the observer sees a change.
            widthChangeObs.Tick();
        }

        /// <summary>
        /// The view presenter should use this method to notify this view about a necessity
        /// to enable/disable previous/next clash tests buttons. The nature of necessity here
        /// is too situational because possible presets for the clash tests list panel are custom,
        /// so just check naming of the arguments and feel free to enable of disable any of them.
        /// </summary>
        /// <param name="prevButtonEnabled"></param>
        /// <param name="nextButtonEnabled"></param>
        public void RefreshPrevNextClashTestSelection(bool prevButtonEnabled, bool nextButtonEnabled)
        {
            buttonPrevClashTest.interactable = prevButtonEnabled;
            buttonNextClashTest.interactable = nextButtonEnabled;
        }

        /// <summary>
        /// Updates the statistics captions
        /// </summary>
        /// <param name="total"></param>
        /// <param name="clashed"></param>
        /// <param name="resolved"></param>
        /// <param name="issues"></param>
        public void RefreshStats(int total, int clashed, int resolved, int issues)
        {
            totalCountCaption.text = total.ToString();
            clashedCountCaption.text = clashed.ToString();
            resolvedCountCaption.text = resolved.ToString();
            issuesCountCaption.text = issues.ToString();
        }

        /// <summary>
        /// The name of the currently selected clash test group
        /// </summary>
        /// <param name="name"></param>
        public void SetSelectedClashTest(string name)
        {
            selectedClashTestCaption.text = name;
        }

        private void BuildClashTestsDropdownMenu()
        {
            var allOptions = new System.Collections.Generic.List<AppProfiler.DropdownOptions>();

            foreach (var rawClashTest in ClashTestsManager.Instance.GetAllLoadedClashTest())
            {
                // Just for a safe usage in lambda
                var curTest = rawClashTest;

                allOptions.Add(new AppProfiler.DropdownOptions(rawClashTest.Name, null, null, delegate ()
                {
                    // Records a usage statistic before notifying the selection.
                    Statistics.AddStat((vim.StatActionType)436, null);
                    OnClashTestSelected?.Invoke(curTest);

                }, 0, true, "", ""));
            }

            selectClashTestDropdownButton.LinkedDropdown.SetOptions(allOptions);
        }

        public event System.Action<ClashDetection.TestPanel.ClashTestDataWrapper> OnClashTestSelected;
        public event System.Action OnButtonBackClicked;

        public event System.Action OnButtonPrevClicked;
        public event System.Action OnButtonNextClicked;

        private void RectTransformWidthChangedHandler()
        {
            // Just hides the section with buttons for navigation through the checked clashes
            arrowsContent.SetActive(rectTransform.rect.width >= hidePrevNextArrowsOnWidth);
        }
    }
}
