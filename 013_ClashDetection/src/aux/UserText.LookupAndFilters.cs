/*
 * Supplies the user-facing strings of the clash detection UI. GetLocalizedString sends a key to
 * LocalizationImpl.Instance and, when no localization instance exists, hands the key back
 * unchanged, so the English phrases used as keys also serve as fallback text. Each
 * expression-bodied property repeats that lookup on every read, so nothing is cached and a
 * language switch shows on the next read. The plain static string fields and dict hold
 * untranslated keys and captions that pass through no lookup here. shortVertionRegex takes the
 * leading dotted number from a version string.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Daltalia.Localization;

namespace aux
{
	public static partial class UserText
	{
		/// <summary>
		/// Extension form of the lookup: "Status".GetLocalizedString() asks the current
		/// localization for "Status" and returns "Status" itself while LocalizationImpl.Instance is
		/// null; the instance is read on each call, not stored.
		/// </summary>
		public static string GetLocalizedString(this string key)
		{
			var localization = LocalizationImpl.Instance;
			// Without a localization instance the key itself is returned; since most keys below
			// are English phrases, the UI then shows those phrases.
			if (localization is null)
				return key;
			return localization.Localize(key);
		}

		/// <summary>
		/// The same lookup by its simple name, for the files that import UserText with `using static`
		/// (an extension method is not found that way); a context names the caller in the log of missing phrases.
		/// </summary>
		public static string GetLocalizedString(string key, string context = null)
		{
			var localization = LocalizationImpl.Instance;
			if (localization is null)
				return key;
			// A null context takes the one-argument Localize, so GetLocalizedString(key) and
			// key.GetLocalizedString() make the same call; only a non-null context reaches the
			// two-argument overload.
			return context is null ? localization.Localize(key) : localization.Localize(key, context);
		}
		
		/// <summary>
		/// Holds a lookup key, not translated text: reading the field yields
		/// "TeamInviteLicenseOverflow2" itself, and display text needs a separate
		/// GetLocalizedString call. As a plain static field it can be reassigned at run time.
		/// </summary>
		public static string TeamInviteLicenseOverflowKey = "TeamInviteLicenseOverflow2";

		/// <summary>
		/// Anchored at the start, it needs at least two dot-separated digit runs and captures all
		/// of them in the group versionShort; e.g. "2.10.3-rc" gives "2.10.3", "7" fails for lack
		/// of a dot, and "v2.1" fails because of the anchor. CultureInvariant keeps matching
		/// independent of the current culture.
		/// </summary>
		static Regex shortVertionRegex = new Regex( "^(?<versionShort>[0-9]{1,}\\.[0-9]{1,}(\\.[0-9]{1,})*)", RegexOptions.CultureInvariant);

		/// <summary>
		/// The fields from here to IgnoreNotificationsSortKey store raw keys for filter, sort and
		/// sheet-naming choices; unlike the properties further down they are not looked up, so
		/// their values stay the same whatever language is active.
		/// </summary>
		public static string SourceFilesFilterKey = "Source file name";
    
		/// <summary>
		/// Its value equals the key that Filters_Tags looks up, so passing this field to
		/// GetLocalizedString gives the same translation as reading Filters_Tags.
		/// </summary>
		public static string TagsFilterKey = "Tags";
    
		public static string LastRevisionFilterKey = "Last Version";
    
		public static string NoTagFilterKey = "No Tags";
    
		public static string OverlayFilterKey = "By Overlay";
    
		public static string HasLocalChangesKey = "Has Local Changes";

		public static string HasIssuesFilterKey = "Has Issues";
    
		public static string HasOverlayKey = "Has Overlay";
    
		public static string NoOverlayKey = "No Overlay";
		
		public static string AscendingSortKey = "Ascending";
		
		/// <summary>
		/// The three sheet-naming keys are "Name + Page", "Page label" and "Parsed Filename"; the
		/// strings themselves, with their spacing and case, are the keys.
		/// </summary>
		public static string SheetNamingFullFileNameKey = "Name + Page"; 
		
		public static string SheetNamingPageLableKey = "Page label"; 
		
		public static string NewSheetNamingParsedFilenameKey = "Parsed Filename";
		
		public static string DescendingSortKey = "Descending";
		
		public static string NotificationFirstSortKey = "Notification First";
		
		public static string IgnoreNotificationsSortKey = "Ignore Notifications";

		/// <summary>
		/// Maps settings keys to fixed English captions without any localization lookup, so these
		/// captions do not change with the language. The dictionary is mutable and shared by every
		/// caller, and reading it with the indexer throws KeyNotFoundException for a key that is
		/// not listed, e.g. "settings_tab_audio".
		/// </summary>
		public static Dictionary<string, string> dict = new Dictionary<string, string>()
		{
			{ "settings_menu", "Settings" },
			{ "settings_revert", "Revert to Default Settings" },
			{ "settings_tab_navigation", "Navigation" },
			{ "settings_tab_graphics", "Graphics" },
			{ "settings_tab_camera", "Camera" },
			{ "navigation_mode_game", "Game" },
			{ "navigation_mode_revit", "Revit" },
			{ "navigation_mode_sketchup", "SketchUp" },
			{ "navigation_mode_hybrid", "Hybrid" },
			{ "mouse_inertia", "Mouse inertia" },
			{ "mouse_sensivity", "Mouse sensivity" },
			{ "keyboard_sensivity", "Keyboard sensivity" },
			{ "inverse_mouse", "inverse Mouse" }
		};

		/// <summary>
		/// Each property below is computed on every read: the literal is both the key and the
		/// fallback text, so "Top A to top B" is shown as is when no translation exists. Two
		/// properties with the same literal share one translation.
		/// </summary>
		public static string ClashDetection_Surface_TopToTop => GetLocalizedString("Top A to top B");
    
		public static string ClashDetection_Surface_TopToBottom => GetLocalizedString("Top A to bottom B");

		public static string ClashDetection_Surface_BottomToTop => GetLocalizedString("Bottom A to top B");

		public static string ClashDetection_Surface_BottomToBottom => GetLocalizedString("Bottom A to bottom B");

		public static string ClashTestRevision_LocalChanges => GetLocalizedString("Local changes");

		public static string ClashTestRevision_Revert => GetLocalizedString("Revert");

		public static string ClashTestRevision_DiscardLocalChanges => GetLocalizedString("Discard local changes");

		/// <summary>
		/// Returns a composite format string, not finished text: {0} and {1} still need
		/// string.Format, and string.Format throws FormatException if a translated text refers to
		/// an index beyond the arguments supplied.
		/// </summary>
		public static string ClashTestRevision_AfterRevisionMessage => GetLocalizedString("Clash test \"{0}\" was reverted to version {1}. Other team members will see this once you relinquish this test.");

		/// <summary>
		/// The _Single and _Multi texts are separate keys; the _Multi one carries {0} and {1} for
		/// counts and needs formatting, while the _Single one has no placeholders.
		/// </summary>
		public static string ClashTestRevision_ConfirmationRevertRevisionMessage_Single => GetLocalizedString(
			"Are you sure you want to revert the clash test to the selected revision? This action will discard the local changes for the clash test and cannot be undone.");

		public static string ClashTestRevision_ConfirmationRevertRevisionMessage_Multi => GetLocalizedString(
			"Are you sure you want to revert {0} clash tests to the selected revision? This action will discard the local changes for {1} clash tests and cannot be undone.");
		
		public static string ClashTestRevision_ConfirmationRevertRevisionButtonCaption => GetLocalizedString(
			"Discard local changes and revert");
		
		/// <summary>
		/// The trailing space after "revision." is part of the key, as it is in the _Multi variant,
		/// so a translation entry has to match it including that space.
		/// </summary>
		public static string ClashTestRevision_ConfirmationDiscardLocalChangesMessage_Single => GetLocalizedString(
			"Are you sure you want to discard the local changes? This action cannot be undone. The clash test will be reverted to the last cloud revision. ");

		public static string ClashTestRevision_ConfirmationDiscardLocalChangesMessage_Multi => GetLocalizedString(
			"Are you sure you want to discard the local changes for {0} tests? This action cannot be undone. Each clash test will be reverted to the last cloud revision. ");

		/// <summary>
		/// Same English text as ClashTestsRevisions_CouldNotCompleteOperation, so both properties
		/// look up one key and show the same translation.
		/// </summary>
		public static string ClashTestRevision_CouldNotCompliteOperation => GetLocalizedString("Could not complete operation, reason: {0}");
		
		/// <summary>
		/// {0} takes the number of restored tests; the whole sentence is a single key, so each
		/// translation has to carry its own wording around that number.
		/// </summary>
		public static string ArchivedClashTest_AfterRestoringMessage => GetLocalizedString("{0} clash tests has been restored and now accessible in the list of clash tests.");

		public static string ArchivedClashTest_ArchivedClashTests => GetLocalizedString("{0} archived clash tests");

		public static string ClashTestsRevisions_DiscardLocalChanges => GetLocalizedString("Local changes will be discarded for {0} tests"); 

		public static string ClashTestsRevisions_ArchivedDidntExist => GetLocalizedString("{0} tests will be archived because didn't exist at that time");

		public static string ClashTestsRevisions_ArchivedRevision => GetLocalizedString("{0} tests will be archived because they were archived at that time");

		public static string ClashTestsRevisions_ConfirmationCaption => GetLocalizedString(
			"Are you sure you want to revert {0} clash tests to the selected revision?");
		
		public static string ClashTestsRevisions_AfterRevertCaption => GetLocalizedString(
			"Clash Tests has been reverted to {0}. It is considered as local changes until you sync it.");

		public static string ClashTestsRevisions_RevertToCaption => GetLocalizedString("Revert all {0} tests to {1}");

		/// <summary>
		/// The placeholders sit directly against the text with no spaces around {0}{1} and before
		/// {2}, so any extra spacing has to come from the arguments; e.g. formatting with "5", ""
		/// and "" gives "Displaying versions of 5 selected tests".
		/// </summary>
		public static string ClashTestsRevisions_DisplayingVersionsCaption => GetLocalizedString(
			"Displaying versions of {0}{1} selected tests{2}");

		public static string ClashTestsRevisions_CouldNotCompleteOperation => GetLocalizedString("Could not complete operation, reason: {0}");

		public static string ClashTestsRevisions_ClashTestsWereArchivedAndSycned => GetLocalizedString("{0} clashtests were archived and synced.");




		public static string IgnoreClashes_Rule_SamePropertiesMenuOption => GetLocalizedString("Both objects have the same property value");

		public static string IgnoreClashes_Rule_SameSearchSetsMenuOption =>
			GetLocalizedString("Both objects are in the same search set");

		public static string IgnoreClashes_Rule_SpecifiedSearchSetsMenuOption =>
			GetLocalizedString("Object A and object B each is in the specified search set");

		/// <summary>
		/// The singular form takes one search set name in {0}; the X variant on the next property
		/// takes a count in {0} and a list of names in {1}.
		/// </summary>
		public static string IgnoreClashes_NotSharedSearchsetFormat => GetLocalizedString("It is only possible to use shared search sets for ignore clashes. Share the root folder of a search set {0} or put it into an already shared folder.");

		public static string IgnoreClashes_XNotSharedSearchsetsFormat => GetLocalizedString("It is only possible to use shared search sets for ignore clashes. Share the root folder(s) of the following {0} search sets: {1}; or put them into an already shared folder.");

		public static string IgnoreClashes_ProblematicSearchsetFormat => GetLocalizedString("There is a problem with search set {0}.");

		public static string IgnoreClashes_ProblematicSearchsetReferToPickerFormat => GetLocalizedString(
			"There is a problem with search set {0}. Refer to the search set picker for details.");

		/// <summary>
		/// The plain and ReferToPicker variants differ only by the trailing sentence, yet they are
		/// separate keys and are translated separately.
		/// </summary>
		public static string IgnoreClashes_XProblematicSearchsetsFormat => GetLocalizedString(
			"There are some problems with {0} search sets: {1}.");

		public static string IgnoreClashes_XProblematicSearchsetsReferToPickerFormat => GetLocalizedString(
			"There are some problems with {0} search sets: {1}. Refer to the search set picker for details.");

		public static string IgnoreClashes_CantRunClashDetectionCaption => GetLocalizedString(
			"Can't run the clash detection.");



		/// <summary>
		/// The escaped quotes around {0} belong to the key, so a translation has to match the text
		/// including those quote marks.
		/// </summary>
		public static string ClashDetection_EvvirelZonePopup_PossibleToUseSharedSS => GetLocalizedString("It is only possible to use shared search sets. Share the root folder of a search set \"{0}\" or put it into already shared folder.");

		public static string ClashDetection_EvvirelZonePopup_PrevSearchSetCouldNotBeFound => GetLocalizedString("Previously specified search set \"{0}\" could not be found in the project"); 



		public static string Measurements_Polyline => GetLocalizedString("Polyline");

		public static string Measurements_Ruler => GetLocalizedString("Ruler");

		/// <summary>
		/// Looks up "Area", the same key as Filters_Area, so the polygon measurement label and the
		/// area filter share one translation.
		/// </summary>
		public static string Measurements_Polygon => GetLocalizedString("Area");

		public static string Measurements_Angle => GetLocalizedString("Angle");

		public static string Measurements_Anglular_Degrees => GetLocalizedString("Degrees");

		public static string Measurements_Anglular_Radians => GetLocalizedString("Radians");

		public static string Measurements_CtrlTipCaption => GetLocalizedString("It is possible to hold \"Ctrl\" to use last measurement mode");

		public static string ReorderTooltip1 => GetLocalizedString("Sheet sorting");

		/// <summary>
		/// The key is the compile-time concatenation of both literals, joined exactly as written
		/// with no character added between them, so the translation table has to hold that combined
		/// text.
		/// </summary>
		public static string ReorderTooltip2 => GetLocalizedString("You can sort the sheets by sheet parameters." +
		                                                           "The sorting will be saved in the project and applied for all project team members.");

		public static string CustomViewports_WholePageViewportName => GetLocalizedString("Page");
		

		/// <summary>
		/// Its second sentence is the entire key of
		/// Measurements_CreateEntireSheetOrSpecificRegionViewport, but the two are separate keys
		/// and are translated separately.
		/// </summary>
		public static string Measurements_NoAnyViewportsOnSheet => GetLocalizedString("This sheet doesn't have any calibrated viewports. Do you wish to set the scale for the entire sheet or for a specific region?");

		public static string Measurements_CreateEntireSheetOrSpecificRegionViewport => GetLocalizedString("Do you wish to set the scale for the entire sheet or for a specific region?");

		public static string Measurements_ChooseSheetsPopup_ApplyViewportsToEditableSheets => GetLocalizedString("Viewport(s) will be applied to {0} selected sheets. This operation can be undone only be reverting the project to the older version. Do you wish to proceed?");

		/// <summary>
		/// Per the message text, {0} counts the sheets that receive the viewports and {1} those
		/// skipped for lack of rights.
		/// </summary>
		public static string Measurements_ChooseSheetsPopup_ApplyViewportsToEditableAndUneditableSheets => GetLocalizedString("Viewport(s) will be applied to {0} selected sheets (and won't be applied to {1} sheets because of the lack of rights). This operation can be undone only be reverting the project to the older version. Do you wish to proceed?");

		public static string Measurements_ChooseSheetsPopup_ApplyToNSheets => GetLocalizedString("Apply to {0} sheets");

		public static string Measurements_CustomViewport_RenameCustomViewport => GetLocalizedString("Rename custom viewport");

		public static string Measurements_CustomViewport_EnterNameOfTheViewport => GetLocalizedString("Enter name of the viewport");

		public static string Measurements_CustomViewport_EntireSheet => GetLocalizedString("Entire sheet");

		public static string Measurements_CustomViewport_SpecificRegion => GetLocalizedString(
			"Specific region");



		/// <summary>
		/// From here the filter captions follow by topic; each pair such as Status and StatusNot
		/// uses two independent keys, neither derived from the other.
		/// </summary>
		public static string Filters_Including => GetLocalizedString("Including");
		public static string Filters_AllOf => GetLocalizedString("All of");
		public static string Filters_AnyOf => GetLocalizedString("Any of");
		/// <summary>
		/// The key comes from the UserText member FilterModeNoneOf rather than a literal, so that
		/// member's value decides which translation is found; Filters_ClashResult_Match_AnyObject,
		/// Filters_ClashResult_Match_NoneObjects, the InProgress and Solved statuses and
		/// Filters_Level work the same way.
		/// </summary>
		public static string Filters_NoneOf => GetLocalizedString(FilterModeNoneOf);
		
		public static string Filters_ClashResult_ApplyTo => GetLocalizedString("Apply to");
		public static string Filters_ClashResult_Groups => GetLocalizedString("Groups");
		public static string Filters_ClashResult_Subclashes => GetLocalizedString("Subclashes");
		public static string Filters_ClashResult_Matches => GetLocalizedString("Matches");
		public static string Filters_ClashResult_Match_BothObjects => GetLocalizedString("Both");
		public static string Filters_ClashResult_Match_AnyObject => GetLocalizedString(FilterModeAny);
		public static string Filters_ClashResult_Match_NoneObjects => GetLocalizedString(NoneLocaleKey);

		public static string Filters_Clashing => GetLocalizedString("Clashing");
		/// <summary>
		/// Filters_IsNew looks up "New" while Filters_XIsNewFormat looks up "New {0}"; the format
		/// version is its own key, not built from the plain one.
		/// </summary>
		public static string Filters_IsNew => GetLocalizedString("New");
		public static string Filters_XIsNewFormat => GetLocalizedString("New {0}");

		
		public static string Filters_Status => GetLocalizedString("Status");
		public static string Filters_StatusNot => GetLocalizedString("Status not");
		public static string Filters_Status_NotReviewed => GetLocalizedString("Not Reviewed");
		public static string Filters_Status_Reviewed => GetLocalizedString("Reviewed");
		public static string Filters_Status_Approved => GetLocalizedString("Approved");
		public static string Filters_Status_Open => GetLocalizedString("Open");
		public static string Filters_Status_InProgress => GetLocalizedString(StatusInProgressLocaleKey);
		public static string Filters_Status_Solved => GetLocalizedString(StatusSolvedLocaleKey);
		public static string Filters_Status_AutoClosed => GetLocalizedString("Auto Closed");
		public static string Filters_Status_ManualClosed => GetLocalizedString("Manually Closed");
		
		public static string Filters_Status_Deleted => GetLocalizedString("Linked issue is deleted");
		public static string Filters_Status_Loading => GetLocalizedString("Loading issue status");
		
		public static string Filters_Grouping => GetLocalizedString("Grouping");
		public static string Filters_Grouped => GetLocalizedString("Grouped");
		public static string Filters_Ungrouped => GetLocalizedString("Ungrouped");
		
		public static string Filters_LinkedToIssue => GetLocalizedString("Linked to issue");
		public static string Filters_Priority => GetLocalizedString("Priority");
		public static string Filters_PriorityNot => GetLocalizedString("Priority not");
		public static string Filters_Assignee => GetLocalizedString("Assignee");
		public static string Filters_AssigneeNot => GetLocalizedString("Assignee not");
		public static string Filters_Tags => GetLocalizedString("Tags");
		public static string Filters_TagsNot => GetLocalizedString("Tags not");
		/// <summary>
		/// Its key text is "Approved by", the same wording family as the Approved status caption.
		/// </summary>
		public static string Filters_IgnoredBy => GetLocalizedString("Approved by");
		public static string Filters_Stamp => GetLocalizedString("Stamp");
		public static string Filters_StampNot => GetLocalizedString("Stamp not");
		public static string Filters_Deadline => GetLocalizedString("Deadline");

		public static string Filters_Deadline_NotSet => GetLocalizedString("Not set");
		/// <summary>
		/// The deadline captions are format strings "Until {0}", "{0} and after" and "{0} - {1}";
		/// e.g. with arguments "A" and "B" and no translation, the range caption becomes "A - B".
		/// </summary>
		public static string Filters_Deadline_UntilXFormat => GetLocalizedString("Until {0}");
		public static string Filters_Deadline_XAndAfterFormat => GetLocalizedString("{0} and after");
		public static string Filters_Deadline_BetweenXYFormat => GetLocalizedString("{0} - {1}");
		public static string Filters_BySelection => GetLocalizedString("By selection");
		public static string Filters_BySelection_FilterNotActive => GetLocalizedString(
			"Filter is currently not active");
        public static string Filters_BySelection_UseCurrent => GetLocalizedString("Use current selection");
        public static string Filters_BySelection_Activate => GetLocalizedString("Activate");
        /// <summary>
        /// {0} takes the number of selected objects the filter is active for.
        /// </summary>
        public static string Filters_BySelection_CurrentlyActiveForXObjectsFormat => GetLocalizedString(
	        "Filter is currently active for selection of {0} objects");
        public static string Filters_BySelection_UpdateWithCurrent => GetLocalizedString(
	        "Update with current selection");
        public static string Filters_SearchSets => GetLocalizedString("Search sets");
		public static string Filters_Level => GetLocalizedString(Info_ClashLevel);
		public static string Filters_LevelNot => GetLocalizedString("Level not");
		public static string Filters_Room => GetLocalizedString("Room");
		public static string Filters_RoomNot => GetLocalizedString("Room not");
		public static string Filters_Area => GetLocalizedString("Area");
		public static string Filters_AreaNot => GetLocalizedString("Area not");
		public static string Filters_Space => GetLocalizedString("Space");
		public static string Filters_SpaceNot => GetLocalizedString("Space not");
		public static string Filters_Zone => GetLocalizedString("Zone");
		public static string Filters_ZoneNot => GetLocalizedString("Zone not");
		public static string Filters_Grid => GetLocalizedString("Grid");
		public static string Filters_On => GetLocalizedString("On");
		public static string Filters_Labels => GetLocalizedString("Labels");
		public static string Filters_LabelsNot => GetLocalizedString("Labels not");
		
		public static string Filters_AdvancedAutomation => GetLocalizedString("Advanced automation");

		public static string Filters_AdvancedAutomationNot => GetLocalizedString("Advanced automation not");

        
        
        /// <summary>
        /// Camera share status texts and general progress captions follow; ProcessingClashTest and
        /// the two indexing captions carry {0} and need formatting.
        /// </summary>
        public static string CameraShare_Connecting => GetLocalizedString("Connecting");
		public static string CameraShare_RequestingControl => GetLocalizedString("Requesting control");
		public static string CameraShare_ViewOnlyMode => GetLocalizedString("This project opened in view-only mode. Camera share is unavailable.");
		public static string ExportingClashesToExcel => GetLocalizedString("Exporting clashes to Excel");
		public static string ProcessingClashTest => GetLocalizedString("Processing {0}");
		public static string WritingDataToFile => GetLocalizedString("Writing data to file...");
		public static string Active => GetLocalizedString("Active");
		public static string PendingApproval => GetLocalizedString("Pending approval");


		/// <summary>
		/// One key covering two sentences; {0} is the number of sheets that are not indexed.
		/// </summary>
		public static string NoFtsSheetsCaption => 
			GetLocalizedString("{0} sheets in your project are not indexed because they were imported in the older version of Evvirel. Their content can't be searched unless you index them.");


		public static string IndexSheetsButtonCaption => GetLocalizedString("Index {0} sheets");

		public static string IndexingSheetsOperationProgress => GetLocalizedString("Indexing {0} sheets");
		public static string FindObjects => GetLocalizedString("Find objects");
		public static string Old => GetLocalizedString("old");
		public static string IfcSpecification => GetLocalizedString("IFC specification");
		public static string ExportIssues  => GetLocalizedString("Export Issues");
		public static string Quality => GetLocalizedString("Quality");

		/// <summary>
		/// The two spaces before {0} are part of the key and of the fallback text.
		/// </summary>
		public static string ApplyQualitySettings => GetLocalizedString("Apply quality settings?  {0}");

		public static string Unknown => GetLocalizedString("Unknown");
		/// <summary>
		/// CurrentLevel looks up the bare word "Current", so it shares a translation with any other
		/// lookup of that key.
		/// </summary>
		public static string CurrentLevel => GetLocalizedString("Current");
	}
}
