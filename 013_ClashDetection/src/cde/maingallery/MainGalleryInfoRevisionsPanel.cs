/*
 * Side panel of the main gallery that switches between an info view and a revision history view
 * for the selected item. Init must run first: it sizes the container, creates both child views
 * from prefabs and wires their events, which this panel raises again to its own listeners. Each
 * view loads its data lazily. A change of selection marks both views stale, and RefreshState
 * reloads only the view about to be shown. Folders have no history tab: for them the panel always
 * shows info and disables the history button, while keeping the last chosen tab for the next file.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static cde.maingallery.MainGalleryInfoRevisionsPanel.SelectSwitchButtonStyles;

namespace cde.maingallery
{
    using RevisionStory;

    public class MainGalleryInfoRevisionsPanel : MonoBehaviour
    {
        /// <summary>
        /// Fixed horizontal size given to the container in Init.
        /// </summary>
        public const float Width = 255f;

        [SerializeField] private RectTransform container = null;

        [Header("Switch Info/Revisions History")]
        [SerializeField] private SelectableButton infoButton = null;
        [SerializeField] private SelectableButton revisionHistoryButton = null;

        [Header("Info")]
        [SerializeField] private GameObject infoHolder = null;
        [SerializeField] private CdeInfoPanel cdeInfoViewPrefab = null;

        [Header("Revisions History")]
        [SerializeField] private GameObject revisionHistoryContent = null;
        [SerializeField] private RevisionsStoryTable revisionStoryTablePrefab = null;

        /// <summary>
        /// Created from revisionStoryTablePrefab in Init; null until then.
        /// </summary>
        private RevisionsStoryTable storyTable;

        private ICdeInfoFassad infoPanelFassad;

        /// <summary>
        /// The tab last requested. For a folder the info view shows regardless, but RefreshState
        /// still stores the requested value, so that tab returns when a file is selected again.
        /// </summary>
        private bool displayingInfo = false;
        private IMainGalleryItemModel selectedItem;

        /// <summary>
        /// True once the info view has been filled for the current selection; cleared on a
        /// selection change so the data reloads only when next shown.
        /// </summary>
        private bool hasActualInfoData;
        /// <summary>
        /// Same as hasActualInfoData, but for the revision table.
        /// </summary>
        private bool hasActualRevisionData;

        public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;
        public event Action OnOpenAsDoc;
        public event Action OnOpenFileFolder;

        public event Action<NN<IRevisionItem>> OnOpenSelectedItemWithSpecificRevisionRequested;

        public void Init()
        {
            container.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width);

            CdeInfoPanel cdeInfo = Instantiate(cdeInfoViewPrefab, infoHolder.gameObject.transform);
            infoPanelFassad = new CdeInfoFassad(cdeInfo);
            infoPanelFassad.OnChangeSelectedItemAvailableOfflineRequested += InfoPanelFacade_OnChangeSelectedItemAvailableOfflineRequested;
            infoPanelFassad.OnOpenAsDoc += InfoPanelFassad_OnOpenAsDoc;
            infoPanelFassad.OnOpenFileFolder += InfoPanelFassad_OnOpenFileFolder;

            storyTable = Instantiate(revisionStoryTablePrefab, revisionHistoryContent.gameObject.transform);
            storyTable.OnRevisionMakeCurrent += MakeRevisionCurrent;
            storyTable.OnRevisionDoubleClicked += StoryTable_OnRevisionDoubleClicked;

            // Starts on the info layout with no selection, which clears the info view and marks it
            // current.
            RefreshState(true, false);

            infoButton.Button.onClick.AddListener(() =>
            {
                // Tab clicks do nothing until an item is selected.
                if (selectedItem == null)
                {
                    return;
                }

                // Passing !IsFolder keeps folders on the info-only layout.
                RefreshState(true, !selectedItem.IsFolder);
            });
            revisionHistoryButton.Button.onClick.AddListener(() =>
            {
                if (selectedItem == null)
                {
                    return;
                }

                RefreshState(false, !selectedItem.IsFolder);
            });
        }

        public void RefreshSelectedItem(IMainGalleryItemModel item)
        {
            // Clearing both flags makes the view now on screen reload for the new item; the hidden
            // view waits until its tab is chosen.
            selectedItem = item;
            hasActualInfoData = false;
            hasActualRevisionData = false;
            if (selectedItem != null)
            {
                // Keeps the current tab; for a folder the info view is shown anyway.
                RefreshState(displayingInfo, !selectedItem.IsFolder);
            }
            else
            {
                // With no selection, the empty info view is shown and history is disabled.
                RefreshState(true, false);
            }
        }

        public void RefreshInfoIfVisible()
        {
            // Reloads only when info is what the user sees, which for a folder is always.
            if (selectedItem != null && (displayingInfo || selectedItem.IsFolder))
            {
                hasActualInfoData = false;
                RefreshState(displayingInfo, !selectedItem.IsFolder);
            }
        }

        private void MakeRevisionCurrent(NN<IEvvirelSheetRevizion> rev)
        {
            // Only sheet revisions can be made current; a revision with no sheet document is
            // ignored.
            NN<ralveto.Project.Sheet>? sheetDoc = GeneralHelper.CreateNN(rev.nn.GetSheetDocument());
            if (sheetDoc.HasValue)
            {
                NN<ProjectRev> projRev = rev.nn.GetProjectRev();

                SheetsHelper.MakeCurrent(sheetDoc.Value.nn, projRev.nn);
                // Reloads the history right away so the table shows the new current revision.
                RefreshRevisionData();
            }
        }

        private void InfoPanelFacade_OnChangeSelectedItemAvailableOfflineRequested(bool available)
        {
            OnChangeSelectedItemAvailableOfflineRequested?.Invoke(available);
        }

        private void InfoPanelFassad_OnOpenAsDoc()
        {
            OnOpenAsDoc?.Invoke();
        }

        private void InfoPanelFassad_OnOpenFileFolder()
        {
            OnOpenFileFolder?.Invoke();
        }

        private void StoryTable_OnRevisionDoubleClicked(NN<IRevision> revision)
        {
            // Converts the table's revision into the item form that listeners of the open request
            // expect.
            NN<IRevisionItem> item = revision.nn.GetRevisionItem();
            OnOpenSelectedItemWithSpecificRevisionRequested?.Invoke(item);
        }


        private void RefreshInfoData()
        {
            if (selectedItem == null)
            {
                infoPanelFassad?.HideAndClear();
            }
            else
            {
                // The item fills the info view itself through the facade.
                selectedItem.OpenInInfoPanel(infoPanelFassad);
            }

            hasActualInfoData = true;
        }

        private void RefreshRevisionData()
        {
            if (selectedItem == null)
            {
                storyTable.Refresh(null);
            }
            else
            {
                IRevisionsHolder holder = null;
                ralveto.Project.Sheet document = selectedItem.sheetDoc;
                // Items backed by a sheet take their history from the sheet; other items supply
                // their own holder.
                if (document != null)
                {
                    holder = new SheetRevisionsHolder(document);
                }
                else
                {
                    holder = selectedItem.GetRevisionHolder();
                }

                storyTable.Refresh(holder);
            }

            hasActualRevisionData = true;
        }

        /// <summary>
        /// shouldDisplayInfo picks the tab; a false showingFile forces the info-only layout
        /// whatever tab is asked for.
        /// </summary>
        private void RefreshState(bool shouldDisplayInfo, bool showingFile)
        {
            // Stored before the layout check, so a folder keeps the requested tab for the next
            // file.
            displayingInfo = shouldDisplayInfo;
            if (showingFile)
            {
                DisplaySelection(infoButton, shouldDisplayInfo ? SwitchStyle.Selected : SwitchStyle.Unselected);
                DisplaySelection(revisionHistoryButton, !shouldDisplayInfo ? SwitchStyle.Selected : SwitchStyle.Unselected);

                infoHolder.gameObject.SetActive(shouldDisplayInfo);
                revisionHistoryContent.gameObject.SetActive(!shouldDisplayInfo);

                if (shouldDisplayInfo)
                {
                    // Loads only when the data is stale, so switching tabs back and forth does not
                    // fetch it again.
                    if (!hasActualInfoData)
                    {
                        RefreshInfoData();
                    }
                }
                else
                {
                    if (!hasActualRevisionData)
                    {
                        RefreshRevisionData();
                    }
                }
            }
            else
            {
                // Info is selected, and history is greyed out and cannot be clicked.
                DisplaySelection(infoButton, SwitchStyle.Selected);
                DisplaySelection(revisionHistoryButton, SwitchStyle.Disabled);

                infoHolder.gameObject.SetActive(true);
                revisionHistoryContent.gameObject.SetActive(false);

                if (!hasActualInfoData)
                {
                    RefreshInfoData();
                }
            }
        }

        /// <summary>
        /// The parts of one tab button, assigned in the inspector.
        /// </summary>
        [Serializable]
        public class SelectableButton
        {
            public Button Button;
            public Text Text;
            public Image BottomLine;
        }

        public static class SelectSwitchButtonStyles
        {
            public enum SwitchStyle { Selected, Unselected, Disabled };

            /// <summary>
            /// Sets the font, text colour, underline colour and thickness, and whether the button
            /// can be clicked. A selected tab gets a 2-unit underline and the other styles 1; only
            /// Disabled turns the Button off.
            /// </summary>
            public static void DisplaySelection(SelectableButton button, SwitchStyle style)
            {
                switch (style)
                {
                    case SwitchStyle.Selected:
                        {
                            button.Text.font = FontsDef.RobotoMedium;

                            button.Text.color = ColorsDef.gb_dark_gray;

                            button.BottomLine.color = ColorsDef.base_blue;
                            button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 2);

                            button.Button.enabled = true;
                            break;
                        }

                    case SwitchStyle.Unselected:
                        {
                            button.Text.font = FontsDef.RobotoLight;

                            button.Text.color = ColorsDef.base_gray;

                            button.BottomLine.color = ColorsDef.gb_def;
                            button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 1);

                            button.Button.enabled = true;
                            break;
                        }

                    case SwitchStyle.Disabled:
                        {
                            button.Text.font = FontsDef.RobotoLight;

                            button.Text.color = ColorsDef.gb_def;

                            button.BottomLine.color = ColorsDef.gb_def;
                            button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 1);

                            button.Button.enabled = false;
                            break;
                        }

                    default:
                        // Any enum value without a case throws.
                        throw new NotImplementedException(style.GetType() + " " + style);
                }
            }
        }
    }
}
