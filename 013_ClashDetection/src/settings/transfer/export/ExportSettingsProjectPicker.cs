/*
 * Lets the user choose target projects for a settings export. It loads the cloud project list,
 * removes the currently open project and records it as the source, and shows the rest in a
 * selectable list. It switches between a collapsed summary view and an expanded list view, and
 * mirrors that state and whether any targets are chosen into the screen context so other controls
 * enable or disable themselves. Loading runs in two chained steps, an extra-authentication check
 * followed by the project list load, and the loader field holds whichever step is in progress so
 * it can be cancelled. SetContext and SetOptions must be called before LoadProjectList, because
 * the load path and its callbacks use both without null checks.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using licenses;
using loader;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace settings.transfer.export
{
    public class ExportSettingsProjectPicker : MonoBehaviour, IToggleConsumer
    {
        [SerializeField] private CollapsedViewMode collapsedView;
        [SerializeField] private ExpandedViewMode expandedView;
        [SerializeField] private LoaderView loaderView;

        public event System.Action OnLoaded;
        public event System.Action OnProjectsSelected;
        
        private TransferSettingsScreenContext context;

        private ICancelable loader; // loads list of projects from FTA server
        
        private Options currentOptions;

        [SerializeField]
        public CanvasGroup canvasGroup;
        
        public Button CloseBtn => collapsedView.closeBtn;
        
        /// <summary>
        /// Both views share this pair of containers, and SetActive toggles header and content
        /// together.
        /// </summary>
        [Serializable]
        private class ViewMode
        {
            [SerializeField] GameObject headerContainer;
            [SerializeField] GameObject contentContainer;

            public void SetActive(bool value)
            {
                headerContainer.SetActive(value);
                contentContainer.SetActive(value);
            }
        }

        [Serializable]
        private class CollapsedViewMode: ViewMode
        {
            [SerializeField] public Button closeBtn; // X button
            [SerializeField] public Button selectBtn; // "Transfer project settings to:" - here "transfer to" - button
            
            [SerializeField] public ZText selectedCountLabel; // "projects selected: Number"
            [SerializeField] public ZText selectedListLabel; // "Project1, Project2 and N others" 
            [SerializeField] public Vector2 selectedListLabelPreferredSize = new Vector2(886, 30); // size of the area that "Project1, Project2 and N others" should occupy, better fetch it from the UI prefab via SerializeField
            [SerializeField] public Area5 needAuthenticationWarningElement;
        }

        [Serializable]
        private class ExpandedViewMode: ViewMode
        {
            [SerializeField] public Button cancelBtn; 
            [SerializeField] public ProjectMultiSelectList selectList; // "search bar + project list to select from" UI
            [SerializeField] public Area5 needAuthenticationWarningElement;
        }

        /// <summary>
        /// Only the retry button is wired on the loader, so a failed load can be retried but not
        /// dismissed from this panel. Escape is bound to the expanded view's cancel button, and
        /// both authentication warnings open the same prompt when clicked.
        /// </summary>
        public void Start()
        {
            this.collapsedView.selectBtn.onClick.AddListener(OnSelectBtnClick);
            this.expandedView.cancelBtn.onClick.AddListener(OnCancelSelectingBtnClick);
            this.expandedView.selectList.OnSelectionDone += OnSelectedProjectsChanged;
            this.loaderView.SetHandlers(
                retryHandler:LoadProjectList,
                cancelHandler:null,
                successHandler:null
                );
            this.triggers = new List<TriggerData>
            {
                TriggerData.Generate(this.expandedView.cancelBtn, new HotKeyConfig(KeyCode.Escape)),
            };
            expandedView.needAuthenticationWarningElement.onPointerClickWasOccurred += HandleExtraAuthWarningClick;
            collapsedView.needAuthenticationWarningElement.onPointerClickWasOccurred+=  HandleExtraAuthWarningClick;
        }

        private void HandleExtraAuthWarningClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            LicensesHelper.ShowAuthWarning(UserText.ProjectsAuthWarning, null);
        }

        public void SetContext(TransferSettingsScreenContext context)
        {
            this.context = context;
        }

        public void SetOptions(Options options)
        {
            this.currentOptions = options;
        }
        
        /// <summary>
        /// Any load already running is cancelled and dropped before a new one starts. The picker
        /// collapses and both context flags are cleared, so options stay disabled until a new list
        /// arrives and targets are selected. Both warnings stay hidden until the check reports.
        /// </summary>
        public void LoadProjectList()
        {
            if (this.loader != null)
            {
                this.loader.Cancel();
                this.loader = null;
            }
            SetExpanded(false);
            
            loaderView.ShowLoading();
            
            context.IN.isProjectsPickerCoveringOptions.Value = false;
            context.IN.areProjectsSelected.Value = false;
            expandedView.needAuthenticationWarningElement.gameObject.SetActive(false);
            collapsedView.needAuthenticationWarningElement.gameObject.SetActive(false);
            this.loader = new ExtraAuthRequirementChecker(HandleExtraAuthRequirementChecked);
        }

        /// <summary>
        /// This is the second step. Both warnings follow the check result, and in either case the
        /// project list load replaces the checker in the loader field.
        /// </summary>
        private void HandleExtraAuthRequirementChecked(bool isNeedExtraAuth)
        {
            expandedView.needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);
            collapsedView.needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);
            this.loader = new CloudProjectsLoader(HandleProjectsLoaded);
        }

        /// <summary>
        /// A null or empty list is an error. A list holding only the source project is also an
        /// error, because removing the source leaves nothing to target. The source is matched by
        /// cloud UUID against the list item of the currently loaded project. On success the list is
        /// refreshed, the labels are recomputed and the selection state is dispatched.
        /// </summary>
        private void HandleProjectsLoaded(List<ProjectWrapper> datas)
        {
            this.loader = null;

            SetExpanded(false);
            
            if (datas == null || datas.Count == 0)
            {
                this.loaderView.ShowError(UserText.SettingsTransferFailedToLoadProjectList);
                return;
            }

            // Source project has to be excluded from the targets list and be assigned to be the settings source
             
            var sourceProj = datas.Find(x => x.Uuid == amazon.lib.RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID);
            currentOptions.SetSourceProject(sourceProj);
            
            datas.Remove(sourceProj);
            
            if (datas.Count == 0)
            {
                this.loaderView.ShowError(UserText.SettingsTransferLoadedProjectListIsEmpty);
                return;
            }
            
            // Populate targets picker
            expandedView.selectList.Refresh(datas);
            
            RefreshCollapsedViewLabels();
            loaderView.ShowSuccess();
            DispatchSelectedProjectsStateEvent();
        }

        private void OnSelectBtnClick()
        {
            SetExpanded(true);
        }

        private void OnCancelSelectingBtnClick()
        {
            SetExpanded(false);
            DispatchSelectedProjectsStateEvent();
        }

        /// <summary>
        /// Called when the list reports a finished selection and by DeselectProjects. It collapses
        /// the view, copies the list's current selection into the options, and republishes the
        /// labels and the context flag.
        /// </summary>
        private void OnSelectedProjectsChanged()
        {
            SetExpanded(false);
            this.currentOptions.SetTargetProjects(expandedView.selectList.GetSelectedItems());
            RefreshCollapsedViewLabels();
            DispatchSelectedProjectsStateEvent();
        }

        private void RefreshCollapsedViewLabels()
        {
            var targetsCount = currentOptions.targetProjects==null? 0 : currentOptions.targetProjects.Count;
            collapsedView.selectedCountLabel.text = String.Format(UserText.SettingsTransferSelectedProjectsCount, targetsCount);
            RefreshSelectedListLabel();
        }

        /// <summary>
        /// Fits names by measuring with the label's text generator at the preferred size; a string
        /// fits when every character is visible. Names are added while the previous string fits.
        /// Then trailing names are swapped for an "and N others" tail until the result fits or one
        /// name is left. Example with five targets where A, B fits but A, B, C does not: the first
        /// loop stops at covered 3, and the shrink step drops C to give "A, B and 3 others". When
        /// all names fit, the tail is appended but never formatted into the string.
        /// </summary>
        private void RefreshSelectedListLabel()
        {
            // "Project1, Project2 and N others" || "Project1 and N others" || "Project1"
            ZText label = collapsedView.selectedListLabel;
            List<ProjectWrapper> currentTargetProjects = currentOptions.targetProjects;
            
            if(currentTargetProjects == null || currentTargetProjects.Count == 0)
            {
                label.text = string.Empty;
                return;
            }

            var modifier = label.cachedTextGenerator;
            Vector2 layoutSize = collapsedView.selectedListLabelPreferredSize;
            TextGenerationSettings settings = label.GetGenerationSettings(layoutSize);
            
            // Write as many projects as space permits
            List<string> names = new List<string>(){currentTargetProjects[0].ToString()};
            string finalString = names[0];
            
            modifier.PopulateWithErrors(finalString, settings, label.gameObject);
            int covered = 1;
            while (covered < currentTargetProjects.Count && modifier.characterCountVisible == finalString.Length)
            {
                names.Add(currentTargetProjects[covered].ToString());
                finalString = ListUtil.FormString(names);
                modifier.PopulateWithErrors(finalString, settings, label.gameObject);
                covered += 1;
            }

            int remaining = currentTargetProjects.Count - covered;
            names.Add(string.Format(UserText.AndNOthers, remaining));
            
            // assuming modifier.characterCountVisible is max at least 1 character
            while (covered> 1 && modifier.characterCountVisible < finalString.Length)
            {
                covered -= 1;
                names.RemoveAt(covered);

                remaining = currentTargetProjects.Count - covered;
                names[covered] = string.Format(UserText.AndNOthers, remaining);
                finalString = ListUtil.FormString(names);
                modifier.PopulateWithErrors(finalString, settings, label.gameObject);
            }

            label.text = finalString;
        }

        /// <summary>
        /// Raises OnProjectsSelected when targets are stored and OnLoaded otherwise, after first
        /// setting the context flag to match.
        /// </summary>
        private void DispatchSelectedProjectsStateEvent()
        {
            if (currentOptions.targetProjects != null && currentOptions.targetProjects.Count > 0)
            {
                context.IN.areProjectsSelected.Value = true;
                if (OnProjectsSelected != null)
                    OnProjectsSelected();
            }
            else
            {
                context.IN.areProjectsSelected.Value = false;
                if (OnLoaded != null)
                    OnLoaded();
            }
        }
        
        /// <summary>
        /// Opening the list refreshes its selection from the stored targets, so it starts from the
        /// confirmed targets each time it opens. The covering flag drives optionsVisible and
        /// actionButtonVisible in the context, which hides them while the list is open.
        /// </summary>
        private void SetExpanded(bool value)
        {
            collapsedView.SetActive(!value);
            expandedView.SetActive(value);
            expandedView.selectList.SetListBuilderActive(value);
            if (value) // refresh initial selection
            {
                expandedView.selectList.RefreshSelection(currentOptions.targetProjects);
            }
            if (context != null)
                context.IN.isProjectsPickerCoveringOptions.Value = value;
        }
        
        /// <summary>
        /// Clears the list selection, then runs the normal selection-changed path, so the options,
        /// labels and events follow whatever the list now reports.
        /// </summary>
        public void DeselectProjects()
        {
            expandedView.selectList.RefreshSelection(null);
            if (context != null)
                context.IN.areProjectsSelected.Value = false;
            
            OnSelectedProjectsChanged();
        }

        /// <summary>
        /// ShowSuccess puts the loader panel into a state with its loading and error blocks hidden.
        /// currentOptions is dropped, so SetOptions is needed again before the next load.
        /// </summary>
        public void Clear()
        {
            if (this.loader != null)
            {
                this.loader.Cancel();
                this.loader = null;
            }
            loaderView.ShowSuccess();
            if (context != null)
                context.IN.areProjectsSelected.Value = false;
            currentOptions = null;
            SetExpanded(false);
        }

        bool IToggleConsumer.IsActive => loaderView.IsActive;

        List<TriggerData> triggers;
        /// <summary>
        /// The project list receives input only while the expanded view covers the options. The
        /// loader panel and the Escape trigger are offered every input.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            this.loaderView.Consume(inputData);
            if (context.IN.isProjectsPickerCoveringOptions.Value)
            {
                expandedView.selectList.Consume(inputData);
            }
            Strategy.Consume(inputData, triggers);
        }
        
        public void Fill(Input2Log log)
        {
            this.loaderView.Fill(log);
            expandedView.selectList.Fill(log);
            TriggerData.Fill(log, triggers);
        }
    }
}
