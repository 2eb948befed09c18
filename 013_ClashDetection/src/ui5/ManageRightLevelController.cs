/*
 * Drives a panel for editing access levels. It has a level picker, a name field, Save, Save As,
 * Cancel and Delete buttons, and a grid of permission toggles, each paired with a CanvasGroup.
 * Choosing a descriptor queues an asynchronous GetRightLevel call on ProcessController, and the
 * loaded IRightLevel becomes RightLevel. That level's OnWasChanged event drives Refresh, which
 * copies its flags into the toggles and groups. Toggle clicks and name edits write straight into
 * RightLevel, and the buttons queue apply, create or remove calls, raising warning actions instead
 * when the level has users. The owner calls Initialize once, then the WillAppear, DidAppear,
 * WillDisappear and DidDisappear pairs around each showing.
 */
using amazon.lib;
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using project.settings;
using application.logic;
using @async;

namespace ui5 {
	/// <summary>
	/// This is a plain serializable class, not a component, so its fields are filled in the
	/// Inspector of whatever component embeds it, and that owner must call Initialize and the four
	/// appearance methods itself.
	/// </summary>
	[System.Serializable]
	internal class ManageRightLevelController
    {
		/// <summary>
		/// Refresh tests this transform with UIHelper.IsVisible and returns early while it is
		/// hidden, so changes made while the panel is hidden appear only at the next Refresh after
		/// it is shown.
		/// </summary>
		[SerializeField]
		private RectTransform holder;

		/// <summary>
		/// The picker's OnUserSelectedRights event sets RightLevelDescriptor, which starts the load
		/// of the chosen level. Its AvailableRights list is refilled in WillAppear and again on
		/// every license manager change while subscribed.
		/// </summary>
		[SerializeField]
		private AssignRightsCombobox rightLevelSelector;

		/// <summary>
		/// Typing here reaches the model through UpdateLevelName, and Refresh writes
		/// HeaderModifieredName back into this field.
		/// </summary>
		[SerializeField]
		private InputField levelNameElement;

		/// <summary>
		/// It is told when the view appears and disappears, and RefreshRightLevelModel clears it
		/// each time a new level starts loading.
		/// </summary>
		[SerializeField]
		private MessageController messageController;

		// buttons
		[Header ("Buttons")]
		[SerializeField]
		private Button saveElement;

		[SerializeField]
		private Button saveAsElement;

		[SerializeField]
		private Button cancelElement;

		[SerializeField]
		private Button deleteElement;

		// toggle buttons
		[Header ("Actions column 1")]
		[SerializeField]
		private ButtonToggle5 edit3dElement;
		/// <summary>
		/// Each toggle is paired with a CanvasGroup. RefreshRightLevel sets the toggle's state from
		/// the level's permission flag and the group's interactable flag from the matching
		/// is_enable_ flag, so a right can show as granted while its group is not interactable.
		/// With no level loaded, every toggle is off and every group is non-interactable.
		/// </summary>
		[SerializeField]
		private CanvasGroup edit3dBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 append3dElement;
		[SerializeField]
		private CanvasGroup append3dBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 edit2dElement;
		[SerializeField]
		private CanvasGroup edit2dBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 append2dElement;
		[SerializeField]
		private CanvasGroup append2dBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 exportSheetsToPDFElement;
        [SerializeField]
        private CanvasGroup exportSheetsToPDFElementBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 addEditViewpointsElement;
        [SerializeField]
        private CanvasGroup addEditViewpointsBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 addEditVideoTracksElement;
        [SerializeField]
        private CanvasGroup addEditVideoTracksBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 viewPublicIssuesElement;
        [SerializeField]
        private CanvasGroup viewPublicIssuesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 createIssueElement;
        [SerializeField]
        private CanvasGroup createIssueBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 exportProjectToExeElement;
        [SerializeField]
        private CanvasGroup exportProjectToExeBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 exportProjectToIFCElement;
        [SerializeField]
        private CanvasGroup exportProjectToIFCBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 manageCustomObjectPropertiesElement;
        [SerializeField]
        private CanvasGroup manageCustomObjectPropertiesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 assignCustomObjectPropertiesElement;
        [SerializeField]
        private CanvasGroup assignCustomObjectPropertiesBlocker;

        /// <summary>
        /// The column headers only group fields in the Inspector. The code links each toggle to its
        /// flag by hand, in RefreshRightLevel and in InitializeRightLevelToggles.
        /// </summary>
        [Header ("Actions column 2")]
		[SerializeField]
		private ButtonToggle5 commentIssueElement;
		[SerializeField]
		private CanvasGroup commentIssueBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 editIssueStatusElement;
		[SerializeField]
		private CanvasGroup editIssueStatusBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 closeIssueElement;
        [SerializeField]
        private CanvasGroup closeIssueBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssueTitleElement;
        [SerializeField]
        private CanvasGroup editIssueTitleBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssuePriorityElement;
        [SerializeField]
        private CanvasGroup editIssuePriorityBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssueDeadlineElement;
        [SerializeField]
        private CanvasGroup editIssueDeadlineBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssueAssigneeElement;
        [SerializeField]
        private CanvasGroup editIssueAssigneeBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssueReporterElement;
        [SerializeField]
        private CanvasGroup editIssueReporterBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 editIssueWatchersElement;
        [SerializeField]
        private CanvasGroup editIssueWatchersBlocker;

        /// <summary>
        /// This pair reads and writes the level's manage_issue_preset flag.
        /// </summary>
        [Space]
        [SerializeField]
        private ButtonToggle5 manageStampClassesElement;
        [SerializeField]
        private CanvasGroup manageStampClassesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 manageSharedFavoritePropertiesElement;
        [SerializeField]
        private CanvasGroup manageSharedFavoritePropertiesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 syncClashesElement;
        [SerializeField]
        private CanvasGroup syncClashesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 createClashTestElement;
        [SerializeField]
        private CanvasGroup createClashTestBlocker;

        [Header ("Actions column 3")]
		[SerializeField]
		private ButtonToggle5 editIssueVisibilityElement;
		[SerializeField]
		private CanvasGroup editIssueVisibilityBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 tagIssueElement;
		[SerializeField]
		private CanvasGroup tagIssueBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 createNewTagsElement;
		[SerializeField]
		private CanvasGroup createNewTagsBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 renameAndRemoveTagsElement;
		[SerializeField]
		private CanvasGroup renameAndRemoveTagsBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 editIssueMarkupElement;
		[SerializeField]
		private CanvasGroup editIssueMarkupBlocker;

		[Space]
		[SerializeField]
		private ButtonToggle5 deleteIssueElement;
		[SerializeField]
		private CanvasGroup deleteIssueBlocker;

        /// <summary>
        /// This pair reads and writes the level's edit_issue_filter_preset flag.
        /// </summary>
        [Space]
        [SerializeField]
        private ButtonToggle5 manageSharedIssueFilterPresetsElement;
        [SerializeField]
        private CanvasGroup manageSharedIssueFilterPresetsElementBlocker;

        /// <summary>
        /// This pair reads and writes the level's manage_project_rights flag.
        /// </summary>
        [Space]
        [SerializeField]
        private ButtonToggle5 manageProjectRightsAndInvitePeapleElement;
        [SerializeField]
        private CanvasGroup manageProjectRightsAndInvitePeapleBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 revertProjectToOlderRevisionElement;
        [SerializeField]
        private CanvasGroup revertProjectToOlderRevisionBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 manageSharedSearchSetsElement;

        [SerializeField]
        private CanvasGroup manageSharedSearchSetsBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 manageSharedAppearanceTemplatesElement;
        [SerializeField]
        private CanvasGroup manageSharedAppearanceTemplatesBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 clashTestAdminElement;
        [SerializeField]
        private CanvasGroup clashTestAdminBlocker;

        [Space]
        [SerializeField]
        private ButtonToggle5 viewPublicClashTestsElement;
        [SerializeField]
        private CanvasGroup viewPublicClashTestsBlocker;

        #region public methods

        /// <summary>
        /// SaveHandler raises this instead of saving when the level has assigned users and more
        /// than its name changed. The save goes ahead only if the receiver later calls
        /// ApplyChangesToRightLevel.
        /// </summary>
        public Action<IRightLevel> OnShowEditWarning;
        /// <summary>
        /// DeleteHandler raises this when users hold the level. The receiver can finish the
        /// deletion with DeleteRightLevel, whose replacer argument goes to RemoveRightLevel
        /// together with the level's header.
        /// </summary>
        public Action<IRightLevel> OnShowDeleteWarning;
        /// <summary>
        /// SaveAsHandler raises this when the typed name still equals the saved name, so a new name
        /// must come from elsewhere and be passed to CreateNewLevel.
        /// </summary>
        public Action<IRightLevel> OnShowNewName;

		/// <summary>
		/// Every load, save, create and delete in this class is queued here, and DidDisappear
		/// resets the queue when the panel goes away.
		/// </summary>
		public readonly ProcessesQueue ProcessController = new ProcessesQueue(true);

		public void WillDisappear()
		{
			rightLevelSelector.HideDropDown();
		}

		/// <summary>
		/// The order matters here. Unsubscribing first stops license changes from refilling the
		/// picker of a hidden view. Clearing RightLevel last goes through its setter, which
		/// detaches Refresh and reverts unsaved edits on the old level. The descriptor is kept, so
		/// DidAppear reloads the same level on the next showing.
		/// </summary>
		public void DidDisappear ()
		{
			Unsubscribe();
            messageController.ViewDidDisappear();
			ProcessController.Reset();
			messageController.ClearView();
            RightLevel = null;
		}

		/// <summary>
		/// LicenseManagerInstance may be null, in which case the picker's list is set to null.
		/// </summary>
		public void WillAppear ()
		{
            Subscribe();
            messageController.ViewWillAppear();
            rightLevelSelector.AvailableRights = ProjectTeamManager.LicenseManagerInstance?.AssignableRights;
        }

		/// <summary>
		/// On the first showing no descriptor is set, so the first assignable level is chosen. Its
		/// setter then starts the load, unless the list is empty, in which case nothing loads. On
		/// later showings DidDisappear has already dropped RightLevel, so the kept descriptor is
		/// fetched again.
		/// </summary>
		public void DidAppear ()
		{
            if (RightLevelDescriptor == null) {
                RightLevelDescriptor = NextRightLevel;
                return;
            }
            RefreshRightLevelModel();
        }

		/// <summary>
		/// Runs on every RightLevel change and every OnWasChanged from the loaded level. It is
		/// skipped while the holder is hidden.
		/// </summary>
		public void Refresh ()
		{
            if (!UIHelper.IsVisible (holder)) {
				return;
			}

            if (RightLevelDescriptor != null) {
                rightLevelSelector.TrySelectRights(RightLevelDescriptor);
            } else {
                rightLevelSelector.SetTextUntilUserPick(String.Empty);
            }

            // Assigning the text can raise onValueChanged, which sends the same string back
            // through UpdateLevelName into HeaderModifieredName.
            levelNameElement.text = RightLevel?.HeaderModifieredName ?? String.Empty;

            // Save needs a loaded level with changes and a non-empty saved Header.Name; the typed
            // name is not checked here. Save As only needs a loaded level.
            saveElement.interactable = (RightLevel != null && RightLevel.IsChanged && String.IsNullOrEmpty(RightLevel.Header.Name) == false);
            saveAsElement.interactable = (RightLevel != null);

            messageController.Refresh();
            RefreshRightLevel();
        }

        /// <summary>
        /// Each pair applies the same rule: the toggle shows the permission, the CanvasGroup's
        /// interactable follows the is_enable_ flag, and a null level gives false for both.
        /// </summary>
        private void RefreshRightLevel()
        {
            edit3dElement.SetState(RightLevel?.edit_3d ?? false);
            edit3dBlocker.interactable = RightLevel?.is_enable_edit_3d ?? false;

            commentIssueElement.SetState(RightLevel?.comment_issue ?? false);
            commentIssueBlocker.interactable = RightLevel?.is_enable_comment_issue ?? false;

            editIssueVisibilityElement.SetState(RightLevel?.edit_issue_visibility ?? false);
            editIssueVisibilityBlocker.interactable = RightLevel?.is_enable_edit_issue_visibility ?? false;

            append3dElement.SetState(RightLevel?.append_3d ?? false);
            append3dBlocker.interactable = RightLevel?.is_enable_append_3d ?? false;

            editIssueStatusElement.SetState(RightLevel?.edit_issue_status ?? false);
            editIssueStatusBlocker.interactable = RightLevel?.is_enable_edit_issue_status ?? false;

            tagIssueElement.SetState(RightLevel?.tag_issue ?? false);
            tagIssueBlocker.interactable = RightLevel?.is_enable_tag_issue ?? false;

            edit2dElement.SetState(RightLevel?.edit_2d ?? false);
            edit2dBlocker.interactable = RightLevel?.is_enable_edit_2d ?? false;

            closeIssueElement.SetState(RightLevel?.close_issue ?? false);
            closeIssueBlocker.interactable = RightLevel?.is_enable_close_issue ?? false;

            createNewTagsElement.SetState(RightLevel?.create_new_tags ?? false);
            createNewTagsBlocker.interactable = RightLevel?.is_enable_create_new_tags ?? false;

            append2dElement.SetState(RightLevel?.append_2d ?? false);
            append2dBlocker.interactable = RightLevel?.is_enable_append_2d ?? false;

            editIssueTitleElement.SetState(RightLevel?.edit_issue_title ?? false);
            editIssueTitleBlocker.interactable = RightLevel?.is_enable_edit_issue_title ?? false;

            renameAndRemoveTagsElement.SetState(RightLevel?.rename_and_remove_tags ?? false);
            renameAndRemoveTagsBlocker.interactable = RightLevel?.is_enable_rename_and_remove_tags ?? false;

            exportSheetsToPDFElement.SetState(RightLevel?.export_sheets_to_pdf ?? false);
            exportSheetsToPDFElementBlocker.interactable = RightLevel?.is_enable_export_sheets_to_pdf ?? false;

            editIssuePriorityElement.SetState(RightLevel?.edit_issue_priority ?? false);
            editIssuePriorityBlocker.interactable = RightLevel?.is_enable_edit_issue_priority ?? false;

            editIssueMarkupElement.SetState(RightLevel?.edit_issue_markup ?? false);
            editIssueMarkupBlocker.interactable = RightLevel?.is_enable_edit_issue_markup ?? false;

            addEditViewpointsElement.SetState(RightLevel?.add_edit_viewpoints ?? false);
            addEditViewpointsBlocker.interactable = RightLevel?.is_enable_add_edit_viewpoints ?? false;

            editIssueDeadlineElement.SetState(RightLevel?.edit_issue_deadline ?? false);
            editIssueDeadlineBlocker.interactable = RightLevel?.is_enable_edit_issue_deadline ?? false;

            deleteIssueElement.SetState(RightLevel?.delete_issue ?? false);
            deleteIssueBlocker.interactable = RightLevel?.is_enable_delete_issue ?? false;

            addEditVideoTracksElement.SetState(RightLevel?.add_edit_videotracks ?? false);
            addEditVideoTracksBlocker.interactable = RightLevel?.is_enable_add_edit_videotracks ?? false;

            editIssueAssigneeElement.SetState(RightLevel?.edit_issue_assignee ?? false);
            editIssueAssigneeBlocker.interactable = RightLevel?.is_enable_edit_issue_assignee ?? false;

            manageSharedIssueFilterPresetsElement.SetState(RightLevel?.edit_issue_filter_preset ?? false);
            manageSharedIssueFilterPresetsElementBlocker.interactable = RightLevel?.is_enable_edit_issue_filter_preset ?? false;

            viewPublicIssuesElement.SetState(RightLevel?.view_public_issues ?? false);
            viewPublicIssuesBlocker.interactable = RightLevel?.is_enable_view_public_issues ?? false;

            editIssueReporterElement.SetState(RightLevel?.edit_issue_reporter ?? false);
            editIssueReporterBlocker.interactable = RightLevel?.is_enable_edit_issue_reporter ?? false;

            manageProjectRightsAndInvitePeapleElement.SetState(RightLevel?.manage_project_rights ?? false);
            manageProjectRightsAndInvitePeapleBlocker.interactable = RightLevel?.is_enable_manage_project_rights ?? false;

            createIssueElement.SetState(RightLevel?.create_issue ?? false);
            createIssueBlocker.interactable = RightLevel?.is_enable_create_issue ?? false;

            editIssueWatchersElement.SetState(RightLevel?.edit_issue_watchers ?? false);
            editIssueWatchersBlocker.interactable = RightLevel?.is_enable_edit_issue_watchers ?? false;

            revertProjectToOlderRevisionElement.SetState(RightLevel?.revert_project_to_older_revision ?? false);
            revertProjectToOlderRevisionBlocker.interactable = RightLevel?.is_enable_revert_project_to_older_revision ?? false;

            exportProjectToExeElement.SetState(RightLevel?.export_project_to_exe ?? false);
            exportProjectToExeBlocker.interactable = RightLevel?.is_enable_export_project_to_exe ?? false;
            
            exportProjectToIFCElement.SetState(RightLevel?.export_to_ifc ?? false);
            exportProjectToIFCBlocker.interactable = RightLevel?.is_enable_export_to_ifc ?? false;
            
            manageStampClassesElement.SetState(RightLevel?.manage_issue_preset ?? false);
            manageStampClassesBlocker.interactable = RightLevel?.is_enable_manage_issue_preset ?? false;

            manageSharedSearchSetsElement.SetState(RightLevel?.manage_search_set ?? false);
            manageSharedSearchSetsBlocker.interactable = RightLevel?.is_enable_manage_search_set ?? false;

            manageCustomObjectPropertiesElement.SetState(RightLevel?.manage_object_properties ?? false);
            manageCustomObjectPropertiesBlocker.interactable = RightLevel?.is_enable_manage_object_properties ?? false;

            manageSharedFavoritePropertiesElement.SetState(RightLevel?.manage_favorite_property_set ?? false);
            manageSharedFavoritePropertiesBlocker.interactable = RightLevel?.is_enable_manage_favorite_property_set ?? false;

            manageSharedAppearanceTemplatesElement.SetState(RightLevel?.manage_appearance_templates ?? false);
            manageSharedAppearanceTemplatesBlocker.interactable = RightLevel?.is_enable_manage_appearance_templates ?? false;

            assignCustomObjectPropertiesElement.SetState(RightLevel?.assign_object_properties ?? false);
            assignCustomObjectPropertiesBlocker.interactable = RightLevel?.is_enable_assign_object_properties ?? false;

            syncClashesElement.SetState(RightLevel?.allow_clash_sync ?? false);
            syncClashesBlocker.interactable = RightLevel?.is_enable_allow_clash_sync ?? false;

            clashTestAdminElement.SetState(RightLevel?.clash_test_admin ?? false);
            clashTestAdminBlocker.interactable = RightLevel?.is_enable_clash_test_admin ?? false;

            createClashTestElement.SetState(RightLevel?.create_clash_test ?? false);
            createClashTestBlocker.interactable = RightLevel?.is_enable_create_clash_test ?? false;

            viewPublicClashTestsElement.SetState(RightLevel?.view_public_clash_test ?? false);
            viewPublicClashTestsBlocker.interactable = RightLevel?.is_enable_view_public_clash_test ?? false;
        }

		/// <summary>
		/// Every call adds another listener to each button, the picker, the name field and every
		/// toggle. The method must therefore run once, before the first showing.
		/// </summary>
		public void Initialize()
		{
			saveElement.onClick.AddListener( SaveHandler );
			saveAsElement.onClick.AddListener( SaveAsHandler );
			cancelElement.onClick.AddListener( CancelHandler );
            deleteElement.onClick.AddListener( DeleteHandler );

            // Setting the descriptor does the real work here. Its setter swaps change
            // subscriptions and reloads RightLevel when the new descriptor differs by Equals.
            rightLevelSelector.OnUserSelectedRights += (IRightLevelDescriptor level) =>
            {
                RightLevelDescriptor = level;
            };

			levelNameElement.onValueChanged.AddListener( UpdateLevelName );

            InitializeRightLevelToggles();
		}

		/// <summary>
		/// Nothing in this class is reset here; the call is passed to the FeaturesController
		/// singleton.
		/// </summary>
		private void CancelHandler ()
		{
            Singleton<FeaturesController>.Instance.RevertState();
		}

        /// <summary>
        /// Save As ...
        /// </summary>
		private void SaveAsHandler ()
		{
            // With no level loaded there is nothing to copy, which matches Refresh disabling Save
            // As in that state.
            if (RightLevel == null)
            {
                return;
            }
            // If the typed name differs from the saved one, the level is created at once under the
            // typed name. For example, saved "Viewer" and typed "Viewer 2" create "Viewer 2" from
            // the current settings. With no rename, a name is requested through OnShowNewName.
            if (RightLevel.HeaderModifieredName != RightLevel.Header.Name)
            {
                CreateNewLevel(RightLevel.HeaderModifieredName);
                return;
            }

            OnShowNewName?.Invoke(RightLevel);
        }

        /// <summary>
        /// Executed on save button handler
        /// </summary>
		private void SaveHandler ()
		{
            // An unchanged or missing level makes this a no-op, as Refresh's Save rule already
            // suggests.
            if (RightLevel == null || !RightLevel.IsChanged)
            {
                return;
            }

            // For a level with three assigned users, a pure rename is applied directly, but any
            // toggled right raises the warning. A level with zero users is always applied
            // directly.
            if (RightLevel.NumberOfAssignedUsers > 0 && !RightLevel.IsOnlyNameChanged)
            {
                OnShowEditWarning?.Invoke(RightLevel);
            }
            else
            {
                ApplyChangesToRightLevel();
            }
        }

        /// <summary>
        /// The guard is checked again because this method is public and can run after a warning,
        /// when the level may already be gone or reverted.
        /// </summary>
        public void ApplyChangesToRightLevel()
        {
            if (RightLevel == null || !RightLevel.IsChanged)
            {
                return;
            }

            // The name is captured before queuing, so the message names the level as it was saved
            // before this change, even when the change renames it.
            var originalName = RightLevel.Header.Name;

            // The finisher only logs the outcome; it neither reloads nor reassigns RightLevel.
            // Null or unfinished processes are ignored.
            Action<IAsyncProcess> finisher = (process) =>
            {
                if (process == null || !process.IsCompleted)
                {
                    return;
                }

                var message = String.Format(process.Result.IsOk ? UserText.GetLocalizedString("'{0}' was updated successfully") : UserText.GetLocalizedString("Can't update '{0}'"), originalName);

                if (process.Result.IsOk)
                {
                    Trace.Information(message);
                }
                else
                {
                    Trace.Error(message);
                }
            };

            // The process is wrapped with the finisher before being queued, so the queue holds the
            // wrapper rather than the bare ApplyChanges process.
            var process = RightLevel.ApplyChanges();

            process = new AsyncProcessWithFinisher(process, finisher);

            ProcessController.QueueProcess(process);
        }

        public void CreateNewLevel(string name)
        {
            CreateNewLevel(name, null);
        }

        /// <summary>
        /// A null level or an empty name returns at once, without calling externalFinalizer.
        /// </summary>
        public void CreateNewLevel(string name, Action<Result> externalFinalizer)
        {
            if (RightLevel == null || String.IsNullOrEmpty(name))
            {
                return;
            }

            // The new level is built from a copy of the current one, carrying its unsaved flag
            // edits, so the loaded level itself is never sent to CreateRightLevel.
            var clonedLevel = new RightLevel(RightLevel as RightLevel);
            // The source is kept in a local because RightLevel may point elsewhere by the time the
            // finisher runs, yet it is the source that gets reverted on success.
            var sourceLevel = RightLevel;

            clonedLevel.HeaderModifieredName = name;

            Action<IAsyncProcess> finisher = (process) =>
            {
                // The external finalizer is wrapped in an ActionDisposer in a using block. Its
                // disposal at the block's end, on the early-return path too, gives the caller the
                // result code, or default(Result) when there is no process.
                using (new ActionDisposer(() => 
                {
                    externalFinalizer?.Invoke(process?.Result.res ?? default(Result));
                }))
                {
                    if (process == null || !process.IsCompleted)
                    {
                        return;
                    }

                    // There are three outcomes. Success gives the created text. The
                    // SCMD_STAMPCLASS_NAME_EXISTS code gives the duplicate-name text, whose format
                    // has no placeholder, so the name argument is ignored. Any other failure gives
                    // the generic cannot-create text.
                    var message = String.Format(process.Result.IsOk ? UserText.GetLocalizedString("'{0}' was created successfully") : process.Result.res == Result.SCMD_STAMPCLASS_NAME_EXISTS ? UserText.GetLocalizedString("User access level with the same name already exists. Please use different name") : UserText.GetLocalizedString("Can't create '{0}'"), name);                    
                    
                    if (process.Result.IsOk)
                    {
                        Trace.Information(message);
                    }
                    else
                    {
                        Trace.Error(message);
                    }
                    
                    if (process.Result.IsOk)
                    {
                        // The source's unsaved edits now live in the created level, so the source
                        // is reverted to its stored state.
                        sourceLevel.Revert();

                        var resultRightLevel = process.ResultObject as IRightLevel;

                        rightLevelSelector.Refresh();
                        // The backing field is set directly so the setter does not queue another
                        // GetRightLevel; the created level object is already at hand and is
                        // assigned next.
                        _rightLevelDescriptor = resultRightLevel.Header;
                        // The RightLevel setter then detaches from the old level, attaches to the
                        // new one and calls Refresh.
                        RightLevel = resultRightLevel;
                    }
                }
            };

            var process = ProjectTeamManager.Instance.LicenseManager.CreateRightLevel(clonedLevel);

            process = new AsyncProcessWithFinisher(process, finisher);

            ProcessController.QueueProcess(process);
        }

        private void DeleteHandler ()
		{
            if (RightLevel == null)
            {
                return;
            }

            // A level nobody holds is removed with no replacer. If users hold it, the decision
            // goes to the OnShowDeleteWarning receiver.
            if (RightLevel.NumberOfAssignedUsers > 0)
            {
                OnShowDeleteWarning?.Invoke(RightLevel);
            }
            else
            {
                DeleteRightLevel(null);
            }
        }

        /// <summary>
        /// A null replacer is passed straight through to RemoveRightLevel.
        /// </summary>
        public void DeleteRightLevel(IRightLevelDescriptor replacer)
        {
            if (RightLevel == null)
            {
                return;
            }

            var originalName = RightLevel.Header.Name;

            Action<IAsyncProcess> finisher = (process) =>
            {
                if (process == null || !process.IsCompleted)
                {
                    return;
                }

                var message = String.Format(process.Result.IsOk ? UserText.GetLocalizedString("'{0}' was deleted") : UserText.GetLocalizedString("Can't delete '{0}'"), originalName);

                if (process.Result.IsOk)
                {
                    // NextRightLevel skips entries equal to the deleted descriptor, because that
                    // descriptor is still current here. For example, deleting B from [A, B, C]
                    // selects A, and deleting A selects B. When nothing else remains, the
                    // descriptor becomes null and the load is cleared.
                    RightLevelDescriptor = NextRightLevel;
                    Trace.Information(message);
                }
                else
                {
                    Trace.Error(message);
                }
            };

            // The header is read when the request is built, before the queue runs it, so a later
            // change of RightLevel does not change which level is removed.
            var process = ProjectTeamManager.Instance.LicenseManager.RemoveRightLevel(RightLevel.Header, replacer);

            process = new AsyncProcessWithFinisher(process, finisher);

            ProcessController.QueueProcess(process);
        }
        
        #endregion public methods

        /// <summary>
        /// Returns the first assignable level that is not equal to the current descriptor, or any
        /// first entry when nothing is selected. It returns null when the list is missing, empty,
        /// or holds only the current level; for example, [A] with A selected gives null.
        /// </summary>
        private IRightLevelDescriptor NextRightLevel
        {
            get
            {
                var levels = ProjectTeamManager.LicenseManagerInstance?.AssignableRights;

                if (levels == null || levels.Count == 0)
                {
                    return null;
                }

                foreach (var level in levels)
                {
                    if (RightLevelDescriptor == null || !RightLevelDescriptor.Equals(level))
                    {
                        return level;
                    }
                }

                return null;
            }
        }

        #region private methods

        /// <summary>
        /// Without a license manager no handler is attached, and Unsubscribe applies the same
        /// guard.
        /// </summary>
        private void Subscribe()
		{
			if( ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null )
			return;

            ProjectTeamManager.Instance.LicenseManager.OnWasChanged += RefreshRightLevelSelectorModel;
        }

		private void Unsubscribe()
		{
			if( ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null )
			return;
            
			ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= RefreshRightLevelSelectorModel;
        }

        /// <summary>
        /// This replaces the picker's whole list with the manager's current AssignableRights, which
        /// may be null.
        /// </summary>
        private void RefreshRightLevelSelectorModel()
        {
            rightLevelSelector.AvailableRights = ProjectTeamManager.LicenseManagerInstance?.AssignableRights;
        }

        /// <summary>
        /// Each callback flips one flag on the loaded level and does nothing when none is loaded.
        /// The toggles are not redrawn here; RefreshRightLevel re-reads them whenever the level
        /// raises OnWasChanged.
        /// </summary>
        private void InitializeRightLevelToggles()
        {
            edit3dElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_3d = !RightLevel.edit_3d;
                }
            };
            commentIssueElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.comment_issue = !RightLevel.comment_issue;
                }
            };
            editIssueVisibilityElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_visibility = !RightLevel.edit_issue_visibility;
                }
            };
            append3dElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.append_3d = !RightLevel.append_3d;
                }
            };
            editIssueStatusElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_status = !RightLevel.edit_issue_status;
                }
            };
            tagIssueElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.tag_issue = !RightLevel.tag_issue;
                }
            };
            edit2dElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_2d = !RightLevel.edit_2d;
                }
            };
            closeIssueElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.close_issue = !RightLevel.close_issue;
                }
            };
            createNewTagsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.create_new_tags = !RightLevel.create_new_tags;
                }
            };
            append2dElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.append_2d = !RightLevel.append_2d;
                }
            };
            editIssueTitleElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_title = !RightLevel.edit_issue_title;
                }
            };
            renameAndRemoveTagsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.rename_and_remove_tags = !RightLevel.rename_and_remove_tags;
                }
            };
            exportSheetsToPDFElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.export_sheets_to_pdf = !RightLevel.export_sheets_to_pdf;
                }
            };
            editIssuePriorityElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_priority = !RightLevel.edit_issue_priority;
                }
            };
            editIssueMarkupElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_markup = !RightLevel.edit_issue_markup;
                }
            };
            addEditViewpointsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.add_edit_viewpoints = !RightLevel.add_edit_viewpoints;
                }
            };
            editIssueDeadlineElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_deadline = !RightLevel.edit_issue_deadline;
                }
            };
            deleteIssueElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.delete_issue = !RightLevel.delete_issue;
                }
            };
            addEditVideoTracksElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.add_edit_videotracks = !RightLevel.add_edit_videotracks;
                }
            };
            editIssueAssigneeElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_assignee = !RightLevel.edit_issue_assignee;
                }
            };
            manageSharedIssueFilterPresetsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_filter_preset = !RightLevel.edit_issue_filter_preset;
                }
            };
            viewPublicIssuesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.view_public_issues = !RightLevel.view_public_issues;
                }
            };
            editIssueReporterElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_reporter = !RightLevel.edit_issue_reporter;
                }
            };
            manageProjectRightsAndInvitePeapleElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_project_rights = !RightLevel.manage_project_rights;
                }
            };
            createIssueElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.create_issue = !RightLevel.create_issue;
                }
            };
            editIssueWatchersElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.edit_issue_watchers = !RightLevel.edit_issue_watchers;
                }
            };
            revertProjectToOlderRevisionElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.revert_project_to_older_revision = !RightLevel.revert_project_to_older_revision;
                }
            };
            exportProjectToExeElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.export_project_to_exe = !RightLevel.export_project_to_exe;
                }
            };
            exportProjectToIFCElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.export_to_ifc = !RightLevel.export_to_ifc;
                }
            };
            manageStampClassesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_issue_preset = !RightLevel.manage_issue_preset;
                }
            };
            manageSharedSearchSetsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_search_set = !RightLevel.manage_search_set;
                }
            };
            manageCustomObjectPropertiesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_object_properties = !RightLevel.manage_object_properties;
                }
            };
            manageSharedFavoritePropertiesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_favorite_property_set = !RightLevel.manage_favorite_property_set;
                }
            };
            manageSharedAppearanceTemplatesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.manage_appearance_templates = !RightLevel.manage_appearance_templates;
                }
            };
            assignCustomObjectPropertiesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.assign_object_properties = !RightLevel.assign_object_properties;
                }
            };
            syncClashesElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.allow_clash_sync = !RightLevel.allow_clash_sync;
                }
            };
            clashTestAdminElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.clash_test_admin = !RightLevel.clash_test_admin;
                }
            };
            createClashTestElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.create_clash_test = !RightLevel.create_clash_test;
                }
            };
            viewPublicClashTestsElement.clickCallback += () =>
            {
                if (RightLevel != null)
                {
                    RightLevel.view_public_clash_test = !RightLevel.view_public_clash_test;
                }
            };
        }

        //we stay connected to the model
        private void UpdateLevelName(string value)
        {
            // Only HeaderModifieredName changes; Header.Name keeps the saved name until a save.
            // SaveAsHandler compares exactly these two.
            if (RightLevel != null)
            {
                RightLevel.HeaderModifieredName = value;
            }
        }

        /// <summary>
        /// The descriptor currently picked, which may stay set while no level is loaded, for
        /// example after the view disappears or while a load is pending.
        /// </summary>
        private IRightLevelDescriptor _rightLevelDescriptor;

        public IRightLevelDescriptor RightLevelDescriptor
        {
            get
            {
                return _rightLevelDescriptor;
            }
            set
            {
                // The same reference is ignored. A different object that Equals the old one swaps
                // the change subscriptions but skips the reload, because isModified is worked out
                // before the swap.
                if (_rightLevelDescriptor == value) { return; }

                var isModified = (_rightLevelDescriptor == null || !_rightLevelDescriptor.Equals(value));

                // The picker is refreshed whenever the chosen descriptor reports a change. That
                // only works if every descriptor given here implements IChangeable; the cast is
                // not checked.
                if (_rightLevelDescriptor != null)
                {
                    ((IChangeable)_rightLevelDescriptor).OnWasChanged -= rightLevelSelector.Refresh;
                }

                _rightLevelDescriptor = value;

                if (_rightLevelDescriptor != null)
                {
                    ((IChangeable)_rightLevelDescriptor).OnWasChanged += rightLevelSelector.Refresh;
                }

                // Setting null from a non-null value still counts as modified, so
                // RefreshRightLevelModel runs and clears the loaded level without starting a load.
                if (!isModified) { return; }

                RefreshRightLevelModel();
            }
        }

        /// <summary>
        /// RightLevel is cleared first, which reverts unsaved edits on the previous level and
        /// redraws the empty state, so the grid never shows a stale level while the fetch is
        /// queued.
        /// </summary>
        private void RefreshRightLevelModel()
        {
            RightLevel = null;

            messageController.ClearView();

            if (_rightLevelDescriptor == null || ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null)
            {
                return;
            }

            Action<IAsyncProcess> finisher = (process) =>
            {
                if (process == null || !process.IsCompleted) { return; }

                // A failed load leaves RightLevel null. The cast expects the concrete RightLevel
                // type, so any other result object also gives null.
                RightLevel = process.Result.IsOk ? process.ResultObject as RightLevel : null;

                if (!process.Result.IsOk)
                {
                    // The name comes from the descriptor current when the load finishes, which can
                    // differ from the one requested if the selection changed in the meantime.
                    Trace.Error(String.Format(UserText.GetLocalizedString("Can't load access level '{0}'"), _rightLevelDescriptor != null ? _rightLevelDescriptor.Name : String.Empty));
                }
            };

            var process = ProjectTeamManager.Instance.LicenseManager.GetRightLevel(_rightLevelDescriptor);

            process = new AsyncProcessWithFinisher(process, finisher);

            ProcessController.QueueProcess(process);
        }

        private IRightLevel _rightLevel;

        private IRightLevel RightLevel
        {
            get
            {
                return _rightLevel;
            }
            set
            {
                // Reassigning the same object is ignored, so it is neither reverted nor refreshed
                // again.
                if (_rightLevel == value) { return; }

                if (_rightLevel != null)
                {
                    _rightLevel.OnWasChanged -= Refresh;
                    // Moving off a level discards its unsaved edits. Picking another level, a
                    // failed reload or DidDisappear all lose pending changes unless they were
                    // applied first.
                    _rightLevel.Revert();
                }

                _rightLevel = value;

                if (_rightLevel != null)
                {
                    _rightLevel.OnWasChanged += Refresh;
                }

                // Refresh runs for null as well, so clearing the level resets the name field, the
                // buttons and every toggle.
                Refresh();
            }
        }

        #endregion
    }
}
