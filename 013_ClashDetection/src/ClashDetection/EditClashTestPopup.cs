/*
 * A Unity popup for creating, editing or viewing a clash test, which pairs a name with search sets
 * on side A and side B. OpenToCreate or OpenToEdit fills the view and sets the mode. Each change
 * in a set picker re-runs RefreshWarningCaption, which shows at most one warning and decides
 * whether OK stays enabled. OK sends the name and set references to the caller's callback, and
 * Cancel sends an empty result. Both then close the popup through SetIsActive(false), which clears
 * the pickers, the cached selections, the current test and the missing-set list.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.GroupingPopupComponents;
using SearchSetPickerComponent;
using static ralveto.Project.Props5.Search;
using vim;
using System.Text;
using System.Linq;

namespace ClashDetection
{
    public class EditClashTestPopup : PopupBase
    {
        /// <summary>
        /// Result passed to the caller's callback: Result is true only from OK, and a cancelled
        /// result carries an empty Name and null SetsA and SetsB.
        /// </summary>
        public struct EditClashTestResult
        {
            public bool Result;
            public string Name;
            public List<SetRef> SetsA;
            public List<SetRef> SetsB;

            public EditClashTestResult(bool result)
            {
                Result = result;
                Name = string.Empty;
                SetsA = null;
                SetsB = null;
            }

            public EditClashTestResult(bool result, string name, List<SetRef> setsA, List<SetRef> setsB)
            {
                Result = result;
                Name = name;
                SetsA = setsA;
                SetsB = setsB;
            }
        }

        /// <summary>
        /// Create and Edit both make the pickers, name field and OK/Cancel buttons usable. ViewOnly
        /// makes everything read-only and shows only the single close button.
        /// </summary>
        public enum eMode
        {
            Create,
            Edit,
            ViewOnly
        }


        [SerializeField]
        private EditClashTestPopupView view = null;

        private Action<EditClashTestResult> callback;

        /// <summary>
        /// Cached selections of the two pickers, refreshed in the selection handlers and reset to
        /// null when the popup closes; null or empty on either side keeps OK disabled.
        /// </summary>
        private List<MarkerSearchSet> setsA = null;
        private List<MarkerSearchSet> setsB = null;
        /// <summary>
        /// Backing list reused by GetTestsToCheck so that each warning refresh does not allocate a
        /// new list.
        /// </summary>
        private List<ClashTestDataWrapper> _testBuffer = null;
        /// <summary>
        /// Test being edited or viewed; null in create mode, so GetTestsToCheck then compares
        /// against every loaded test.
        /// </summary>
        private ClashTestDataWrapper currentTest = null;
        
        private StringBuilder strBuilder = null;
        private HashSet<Guid> guidHashSet = null;

        /// <summary>
        /// Picks the duplicate-warning wording: true uses the editing caption with the pair count,
        /// false uses the creating caption with the test count.
        /// </summary>
        private bool openedToEdit = false;
        
        /// <summary>
        /// Set by RefreshWarningCaption when a missing, broken or personal set warning is shown; it
        /// disables OK even when both sides have sets.
        /// </summary>
        private bool blockOkButton = false;

        /// <summary>
        /// Picker that receives forwarded input in Consume; Tab toggles it and a selection change
        /// in a picker makes that picker active.
        /// </summary>
        private SearchSetPickerComponentController lastActiveSetPicker = null;

        private eMode currentMode = eMode.Create;
        
        private List<ClashTestDataWrapper> testsBuffer 
        {
            get 
            {
                if (_testBuffer == null)
                {
                    _testBuffer = new List<ClashTestDataWrapper>();
                }
                return _testBuffer;
            }
        }

        protected override PopupBaseView baseView => view;

        protected override void Awake()
        {
            base.Awake();

            // The view-only close button hides the popup directly, so no callback is invoked for
            // it.
            view.ViewModeButtonOk.onClick.AddListener(() => SetIsActive(false));
            view.SearchSetPickerA.OnSelectionChanged += SearchSetPickerA_OnSelectionChangedHandler;
            view.SearchSetPickerB.OnSelectionChanged += SearchSetPickerB_OnSelectionChangedHandler;

            // Typing any text hides the empty-name error that OnCloseWithOkHandler shows.
            view.NameInputField.onValueChanged.AddListener((string value) =>
            {
                view.EmptyNameErrorMessageObj.SetActive(false);
            });

            ButtonDoneRefreshInteractable();
            Panels3D.Instance.AddGestureBlocker(view.GestureHandler, GestureHandlersBuilder.Priority.Blocker, true);
        }

        public void OpenToCreate(Action<EditClashTestResult> callback)
        {
            openedToEdit = false;
            Open(string.Empty, null, callback);
            SetMode(eMode.Create);
        }

        /// <summary>
        /// SetMode runs before the sets are selected so the pickers are already in the right mode.
        /// Missing sets are references in the test that no longer resolve to a loaded set. They are
        /// kept with their side so OK can write them back unless the user clears them.
        /// </summary>
        public void OpenToEdit(ClashTestDataWrapper clashTest, Action<EditClashTestResult> callback, bool isEditMode)
        {
            currentTest = clashTest;
            
            Open(clashTest.Name, clashTest, callback);
            SetMode(isEditMode ? eMode.Edit : eMode.ViewOnly);

            view.SearchSetPickerB.SelectSearchSets(clashTest.SetsB);
            view.SearchSetPickerA.SelectSearchSets(clashTest.SetsA);
            setsB = view.SearchSetPickerB.GetSelectedSets();
            setsA = view.SearchSetPickerA.GetSelectedSets();

            missingSets.Clear();
            foreach (var set in GetUnfoundSets(clashTest.SetsA))
            {
                missingSets.Add(new MissingSetWrapper() { SetRef = set, SetB = false });
            }

            foreach (var set in GetUnfoundSets(clashTest.SetsB))
            {
                missingSets.Add(new MissingSetWrapper() { SetRef = set, SetB = true });
            }
            
            // Set after SetMode, so openedToEdit ends up true even in ViewOnly mode and the
            // duplicate warning uses the editing wording there too.
            openedToEdit = true;
            RefreshWarningCaption();
        }

        /// <summary>
        /// Lazily yields each reference for which GetLoaded returns null, logging a warning for
        /// each one; an empty list yields nothing.
        /// </summary>
        IEnumerable<SetRef> GetUnfoundSets(List<SetRef> list)
        {
            foreach (var set in list)
            {
                var foundSet = vim.Marker.api.SearchSets.GetLoaded(set);

                if (foundSet == null)
                {
                    Debug.LogWarning($"Broken set {set}");
                    yield return set;
                }
            }
        }
        
        /// <summary>
        /// Shared setup for both open paths. The search sets are reloaded before SetIsActive(true)
        /// so the pickers show current sets, and activation also refreshes the OK button. Side A is
        /// the default target for keyboard input.
        /// </summary>
        void Open(string name, ClashTestDataWrapper clashTest, Action<EditClashTestResult> callback)
        {
            this.callback = callback;

            view.NameInputField.text = name;

            view.WarningElement.SetIsEnabled(false);
            view.EmptyNameErrorMessageObj.SetActive(false);

            ReloadSearchSet();
            
            SetIsActive(true);

            RefreshSelectionColor(clashTest);

            lastActiveSetPicker = view.SearchSetPickerA;
        }

        /// <summary>
        /// Takes the A and B colours from the test's issue view settings when the whole chain
        /// exists, otherwise from the view's defaults, as in create mode where clashTest is null.
        /// Alpha is forced to 255 so the swatch is always opaque.
        /// </summary>
        void RefreshSelectionColor(ClashTestDataWrapper clashTest)
        {
            Color32 colorEditModeA = clashTest?.Data?.Revision?.Customization?.IssueViewSettings.ClashColorSelectionA.ToColor32() ?? view.SelectionADefaultColor;
            colorEditModeA.a = 255;
            Color32 colorEditModeB = clashTest?.Data?.Revision?.Customization?.IssueViewSettings.ClashColorSelectionB.ToColor32() ?? view.SelectionBDefaultColor;
            colorEditModeB.a = 255;

            view.SelectionAColorElement.color = colorEditModeA;
            view.SelectionBColorElement.color = colorEditModeB;
        }

        void SetMode(eMode mode)
        {
            currentMode = mode;
            
            view.SearchSetPickerA.SetMode(mode == eMode.ViewOnly ? SearchSetPickerComponentController.eMode.ViewOnly : SearchSetPickerComponentController.eMode.Default);
            view.SearchSetPickerB.SetMode(mode == eMode.ViewOnly ? SearchSetPickerComponentController.eMode.ViewOnly : SearchSetPickerComponentController.eMode.Default);
            view.NameInputField.interactable = mode != eMode.ViewOnly;
            openedToEdit = mode == eMode.Edit;
            view.ButtonOk.gameObject.SetActive(mode != eMode.ViewOnly);
            view.ButtonCancel.gameObject.SetActive(mode != eMode.ViewOnly);
            view.ViewModeButtonOk.gameObject.SetActive(mode == eMode.ViewOnly);
            // The create title is used only in Create; Edit and ViewOnly share the edit title.
            view.TitleCaption.text = mode == eMode.Create ? UserText.ClashTestPanel_EditClashTestPopup_CreateModeTitle : UserText.ClashTestPanel_EditClashTestPopup_EditModeTitle;
        }
        
        /// <summary>
        /// Both pickers are refreshed from the same freshly loaded collection, so A and B offer
        /// identical choices.
        /// </summary>
        private void ReloadSearchSet()
        {
            var setCollection = new List<MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(setCollection);
            
            view.SearchSetPickerA.Refresh(setCollection);
            view.SearchSetPickerB.Refresh(setCollection);
        }
        
        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);
            
            view.SearchSetPickerA.SetIsActive(value);
            view.SearchSetPickerB.SetIsActive(value);

            // On close, all per-session state is dropped so the next open starts with no selection
            // and no missing sets.
            if (value)
            {
                ButtonDoneRefreshInteractable();
            }
            else
            {
                view.SearchSetPickerA.Clear();
                view.SearchSetPickerB.Clear();
                setsA = null;
                setsB = null;
                currentTest = null;
                missingSets.Clear();
            }
        }

        /// <summary>
        /// Warnings are refreshed before the OK state because RefreshWarningCaption recomputes
        /// blockOkButton, which the OK check reads.
        /// </summary>
        void SearchSetPickerA_OnSelectionChangedHandler()
        {
            setsA = view.SearchSetPickerA.GetSelectedSets();

            RefreshWarningCaption();
            
            ButtonDoneRefreshInteractable();

            lastActiveSetPicker = view.SearchSetPickerA;
        }

        void SearchSetPickerB_OnSelectionChangedHandler()
        {
            setsB = view.SearchSetPickerB.GetSelectedSets();

            RefreshWarningCaption();
            
            ButtonDoneRefreshInteractable();

            lastActiveSetPicker = view.SearchSetPickerB;
        }

        void ButtonDoneRefreshInteractable()
        {
            // Example: two sets on A and none on B leave OK disabled, and one set on each side
            // with no blocking warning enables it.
            view.ButtonOk.interactable = !blockOkButton && setsA != null && setsA.Count > 0 && setsB != null && setsB.Count > 0;
        }

        /// <summary>
        /// Only one warning is shown, checked in priority order: missing, broken, personal, then
        /// duplicate tests. Missing, broken and personal sets block OK; duplicates are advisory.
        /// </summary>
        void RefreshWarningCaption()
        {
            string caption = string.Empty;
            string buttonCaption = string.Empty;
            blockOkButton = false;
            Action buttonClickHandler;

            // Each later check runs only while caption is still empty. The else branches mark the
            // warning found one step earlier as blocking, so missing, broken and personal warnings
            // set blockOkButton but the duplicate check never does.
            TryGetMissingSetsWarning(out caption, out buttonCaption, out buttonClickHandler);

            if (string.IsNullOrWhiteSpace(caption))
            {
                TryGetBrokenSetsWarning(out caption);
            }
            else
            {
                blockOkButton = true;
            }

            if (string.IsNullOrWhiteSpace(caption))
            {
                TryGetPersonalSetsWarning(out caption, out buttonCaption, out buttonClickHandler);
            }
            else
            {
                blockOkButton = true;
            }

            if (string.IsNullOrWhiteSpace(caption))
            {
                TryToCheckABSets(out caption, out buttonCaption, out buttonClickHandler);
            }
            else
            {
                blockOkButton = true;
            }
            
            ButtonDoneRefreshInteractable();
            view.WarningElement.Refresh(caption, buttonCaption, buttonClickHandler);
        }

        /// <summary>
        /// A selected set counts as personal when its topmost loaded ancestor folder is shared as
        /// Personal. The Fix button appears only when the project allows the searchSetGetPut
        /// operation and opens the share popup for those sets.
        /// </summary>
        void TryGetPersonalSetsWarning(out string caption, out string buttonCaption, out Action buttonClickHandler)
        {
            caption = string.Empty;
            buttonCaption = string.Empty;
            buttonClickHandler = null;

            var personalSets = GetPersonalSets();

            if (personalSets.Count > 0)
            {
                caption = string.Format(UserText.CreateEditClashTestPopup_PersonalSets, personalSets.Count);

                if (LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.searchSetGetPut))
                {
                    buttonCaption = UserText.Fix;
                    buttonClickHandler = () =>
                    {
                        // If sharing changed anything, the current selections are captured first,
                        // the set list is reloaded, and the captured selections are reapplied so
                        // the user's choices survive the reload.
                        view.ShareSearchSetsPopup.Open(personalSets, (hasChanges) =>
                        {
                            if (hasChanges)
                            {
                                var selectedSetA = view.SearchSetPickerA.GetSelectedSets();
                                var selectedSetB = view.SearchSetPickerB.GetSelectedSets();

                                ReloadSearchSet();
                                view.SearchSetPickerA.SelectSearchSets(selectedSetA);
                                view.SearchSetPickerB.SelectSearchSets(selectedSetB);
                            }
                        });
                    };
                }
            }
            
            List<MarkerSearchSet> GetPersonalSets()
            {
                // A missing or local project never reports personal sets.
                if (LoadedProject.Instance == null || LoadedProject.Instance.IsLocal)
                {
                    return new List<MarkerSearchSet>();
                }
                
                // A HashSet, so a set chosen on both A and B is listed and counted once.
                var personalSet = new HashSet<MarkerSearchSet>();
                
                foreach (var selectedSet in view.SearchSetPickerA.GetSelectedSets())
                {
                    var parentSet = GetHighestParentFolder(selectedSet);
                    if (parentSet.share == MarkerSearchSet.ShareEnum.Personal)
                    {
                        personalSet.Add(selectedSet);
                    }
                }
                
                foreach (var selectedSet in view.SearchSetPickerB.GetSelectedSets())
                {
                    var parentSet = GetHighestParentFolder(selectedSet);
                    if (parentSet.share == MarkerSearchSet.ShareEnum.Personal)
                    {
                        personalSet.Add(selectedSet);
                    }
                }
                
                return personalSet.ToList();
            }
        }
        
        /// <summary>
        /// Recursively follows ParentGUID. It stops at a root, where the parent GUID is Guid.Empty,
        /// or at a parent that is not loaded, and returns the last set reached. Example: set S in
        /// folder F under root R walks S to F to R and returns R.
        /// </summary>
        MarkerSearchSet GetHighestParentFolder(MarkerSearchSet set)
        {
            if (set.ParentGUID == Guid.Empty)
            {
                return set;
            }

            var parentSet = vim.Marker.api.SearchSets.GetLoaded(set.ParentGUID);
            
            if (parentSet == null)
            {
                return set;
            }

            return GetHighestParentFolder(parentSet);
        }

        void TryGetBrokenSetsWarning(out string caption)
        {
            caption = string.Empty;
            int countOfBrokenSets = GetCountOfSelectedBrokenSets();

            if (countOfBrokenSets > 0)
            {
                caption = string.Format(UserText.CreateEditClashTestPopup_BrokenSets, countOfBrokenSets);
            }
            
            // Counts each selection whose Status is not Ok; a set selected on both sides is
            // counted twice.
            int GetCountOfSelectedBrokenSets()
            {
                int count = 0;
                foreach (var set in view.SearchSetPickerA.GetSelectedSets())
                {
                    if (set.Status != MarkerSearchSet.SearchSetStatus.Ok)
                    {
                        count++;
                    }
                }

                foreach (var set in view.SearchSetPickerB.GetSelectedSets())
                {
                    if (set.Status != MarkerSearchSet.SearchSetStatus.Ok)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Reports references that did not resolve when the test was opened. In view-only mode the
        /// button only shows the list of paths. Otherwise it offers a confirmation that drops the
        /// missing references, so OK no longer writes them back.
        /// </summary>
        void TryGetMissingSetsWarning(out string caption, out string buttonCaption, out Action buttonClickHandler)
        {
            caption = string.Empty;
            buttonCaption = string.Empty;
            buttonClickHandler = null;
            
            if (missingSets.Count > 0)
            {
                caption = string.Format(UserText.CreateEditClashTestPopup_MissingSearchSets, missingSets.Count);
                buttonCaption = currentMode == eMode.ViewOnly ? UserText.Show : UserText.Fix;
                buttonClickHandler = () =>
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Format(UserText.CreateEditClashTestPopup_MissingSearchSets_Fix, missingSets.Count));
                    foreach (var missingSet in missingSets)
                    {
                        sb.AppendLine(HelperV5.searchSetStatusUtil.GetSetRefPathAsString(missingSet.SetRef));
                    }
                    sb.Append(UserText.CreateEditClashTestPopup_MissingSearchSets_WayToFix);
                    
                    if (currentMode == eMode.ViewOnly)
                    {
                        MessageBoxPopup.Instance.ShowInformation(sb.ToString());
                    }
                    else
                    {
                        sb.Append(" " + UserText.CreateEditClashTestPopup_MissingSearchSets_AddWayToFix_EditMode);
                        MessageBoxPopup.Instance.ShowConfirmation(sb.ToString(), UserText.CreateEditClashTestPopup_MissingSearchSets_ClearMissingSearchSets, UserText.Cancel, value =>
                        {
                            if (value)
                            {
                                ClearMissingSearchSets();
                            }
                        });
                    }
                };
            }
        }
        
        /// <summary>
        /// Warns when other loaded tests already compare the same A/B set pairs. This warning is
        /// advisory, and its button shows the names of the matching tests.
        /// </summary>
        void TryToCheckABSets(out string warningCaption, out string buttonCaption, out Action buttonShowClickHandler)
        {
            warningCaption = string.Empty;
            buttonShowClickHandler = null;
            buttonCaption = string.Empty;
            
            var testsToCheck = GetTestsToCheck();
            int numberOfSameTests = 0;
            int numberOfGoodTestsPairs = 0;
            string testsWithSameSetsNames = string.Empty;
            
            if (IsCheckingNeeded(testsToCheck.Count))
            {
                GetNamesAndCountOfTestsWithSameSetsPairs(testsToCheck, out testsWithSameSetsNames, out numberOfSameTests, out numberOfGoodTestsPairs);
            }
            
            if (numberOfSameTests != 0)
            {
                if (openedToEdit)
                {
                    warningCaption = string.Format(UserText.CreateEditClashTestPopup_Editing_HasDuplicateCaption, numberOfGoodTestsPairs);
                }
                else
                {
                    warningCaption = string.Format(UserText.CreateEditClashTestPopup_Creating_HasDuplicateCaption, numberOfSameTests);
                }
                buttonShowClickHandler = () =>
                {
                    MessageBoxPopup.Instance.ShowWarning(testsWithSameSetsNames);
                };
                buttonCaption = UserText.Show;
            }
            
            // testsToCheck is the shared testsBuffer, so it is emptied here once the check is
            // done.
            testsToCheck.Clear();
        }

        /// <summary>
        /// Returns list of loaded tests other than the Clash Test which is being edited. 
        /// </summary>
        List<ClashTestDataWrapper> GetTestsToCheck()
        {
            testsBuffer.Clear();

            var loadedCollection = ClashTestsManager.Instance.GetAllLoadedClashTest();
            if (loadedCollection != null)
            {
                foreach (var t in loadedCollection)
                {
                    // The edited test is excluded by reference so it does not report itself as a
                    // duplicate.
                    if (t != currentTest)
                    {
                        testsBuffer.Add(t);
                    }
                }
            }
            
            return testsBuffer;
        }

        /// <summary>
        /// Skips the pair search unless both sides have at least one set and there is at least one
        /// other test to compare with.
        /// </summary>
        bool IsCheckingNeeded(int tests)
        {
            return setsA != null && setsA.Count > 0 && setsB != null && setsB.Count > 0 && tests > 0;
        }
        
        /// <summary>
        /// Returns strings of test names where setA is contained in testA and setB in testB or setA is contained in testB and setB in testA.
        /// Also returns count of such tests.
        /// </summary>
        void GetNamesAndCountOfTestsWithSameSetsPairs(List<ClashTestDataWrapper> testsToCheck, out string names, out int count, out int countOfSetsPairs)
        {
            var namesStrBuilder = GetStringBuilder();
            var guidHash = GetHashSetForGUID();
            var pairs = new List<PairOfSets>();

            // Every A×B combination is built as an order-independent pair. A pair already in the
            // list is skipped. Example: A = {X, Y} and B = {Y, X} give X–Y, X–X, Y–Y and Y–X; the
            // last equals X–Y, so countOfSetsPairs is 3.
            for (int i = 0; i < setsA.Count; i++)
            {
                for (int j = 0; j < setsB.Count; j++)
                {
                    var pair = new PairOfSets(setsA[i], setsB[j]);

                    if (pairs.FindIndex(p => p.Equals(pair)) == -1)
                    {
                        pairs.Add(pair);

                        for (int t = testsToCheck.Count - 1; t >= 0; t--)
                        {
                            // The GUID set ensures that a test matching several pairs is named and
                            // counted only once, so count is the number of distinct tests.
                            if (guidHash.Contains(testsToCheck[t].GUID) == false &&
                                ClashTestHelper.ClashTestContaingsPairOfSets(testsToCheck[t], pair.Set1, pair.Set2) == true)
                            {
                                guidHash.Add(testsToCheck[t].GUID);
                                namesStrBuilder.AppendLine(testsToCheck[t].Name);
                            }
                        }
                    }
                }
            }
            
            countOfSetsPairs = pairs.Count;
            names = namesStrBuilder.ToString();
            count = guidHash.Count;

            // The builder and hash set are reused fields, so they are emptied after their values
            // have been read out.
            namesStrBuilder.Clear();
            guidHash.Clear();
        }
        
        /// <summary>
        /// Returns the single cached builder, created on first use and cleared on every call, so a
        /// caller must finish with it before the next call.
        /// </summary>
        StringBuilder GetStringBuilder()
        {
            if (strBuilder == null)
            {
                strBuilder = new StringBuilder();
            }
            strBuilder.Clear();

            return strBuilder;
        }

        HashSet<Guid> GetHashSetForGUID()
        {
            if (guidHashSet == null)
            {
                guidHashSet = new HashSet<Guid>();
            }
            guidHashSet.Clear();

            return guidHashSet;
        }
        
        /// <summary>
        /// Pair of sets compared without regard to order. The constructor orders the two sets by
        /// Name, and equality compares GUIDs in either order, so A–B and B–A are equal.
        /// </summary>
        private struct PairOfSets
        {
            public MarkerSearchSet Set1 { get; private set; }
            public MarkerSearchSet Set2 { get; private set; }
            
            public PairOfSets(MarkerSearchSet s1, MarkerSearchSet s2)
            {
                int gusCompare = s1.Name.CompareTo(s2.Name);
                // Only a result of exactly -1 keeps the given order; any other result, including
                // equal names, swaps the two sets.
                if (gusCompare == -1)
                {
                    Set1 = s1;
                    Set2 = s2;
                }
                else
                {
                    Set1 = s2;
                    Set2 = s1;
                }
            }
            
            public bool Equals(MarkerSearchSet set1, MarkerSearchSet set2)
            {
                return (Set1.GUID.Equals(set1.GUID) && Set2.GUID.Equals(set2.GUID)) ||
                       (Set1.GUID.Equals(set2.GUID) && Set2.GUID.Equals(set1.GUID));
            }
            
            public bool Equals(PairOfSets pair)
            {
                return Equals(pair.Set1, pair.Set2);
            }
        }
        
        protected override void OnCloseWithOkHandler()
        {
            string name = view.NameInputField.text;

            // A blank or whitespace-only name shows the error and leaves the popup open, with no
            // callback.
            if (string.IsNullOrWhiteSpace(name))
            {
                view.EmptyNameErrorMessageObj.SetActive(true);
                return;
            }
            // The references are read before SetIsActive(false) below clears the pickers and
            // missingSets; reversing that order would send empty lists.
            var setsA = GetSetRefs(false);
            var setsB = GetSetRefs(true);

            var result = new EditClashTestResult(true, name, setsA, setsB);

            callback?.Invoke(result);
            SetIsActive(false);
        }

        /// <summary>
        /// Builds the references for one side from the picker's current selection, then appends
        /// that side's unresolved references so they are kept in the saved test unless cleared.
        /// </summary>
        List<SetRef> GetSetRefs(bool B)
        {
            var result = new List<SetRef>();
            var selectedSets = B ? view.SearchSetPickerB.GetSelectedSets() : view.SearchSetPickerA.GetSelectedSets();

            foreach (var set in selectedSets)
            {
                var setRef = vim.Marker.api.SearchSets.GetSetRef(set);
                result.Add(setRef);
            }

            foreach (var set in missingSets)
            {
                if (set.SetB == B)
                {
                    result.Add(set.SetRef);
                }
            }

            return result;
        }

        protected override void OnCloseWithCancelHandler()
        {
            var result = new EditClashTestResult(false);
            callback?.Invoke(result);
            SetIsActive(false);
        }

        public override void Consume(IReusableData inputData)
        {
            // Input goes to the active picker before the base popup handling.
            if(lastActiveSetPicker != null)
                lastActiveSetPicker.Consume(inputData);

            base.Consume(inputData);
        }

        protected override IEnumerable<TriggerData> GetTriggers()
        {
            return new List<TriggerData>(base.GetTriggers())
            {
                new TriggerData("Switch active set picker", SwitchActivePicker, KeyCode.Tab)
            };
        }

        /// <summary>
        /// References from the opened test that could not be resolved. SetB marks the side they
        /// belong to, and the list is cleared on close or by the user's confirmation.
        /// </summary>
        private List<MissingSetWrapper> missingSets = new List<MissingSetWrapper>();

        private struct MissingSetWrapper
        {
            public SetRef SetRef;
            public bool SetB;
        }

        private void ClearMissingSearchSets()
        {
            missingSets.Clear();
            
            RefreshWarningCaption();
        }

        /// <summary>
        /// Toggles keyboard focus between the pickers, and with no active picker it starts at A.
        /// </summary>
        void SwitchActivePicker()
        {
            if (lastActiveSetPicker == null || lastActiveSetPicker == view.SearchSetPickerB)
            {
                lastActiveSetPicker = view.SearchSetPickerA;
            }
            else
            {
                lastActiveSetPicker = view.SearchSetPickerB;
            }
        }
    }
}
