/*
 * Supplies the clash detection captions, tooltips, warnings and prompts as static read-only string
 * properties on the partial UserText class. Each property is expression-bodied, so every read
 * calls GetLocalizedString again and nothing is stored in this part of the class. Most properties
 * pass a fixed English sentence as the argument. Two pass the named members Info_ClashLevel and
 * NoneLocaleKey instead. Regions group the texts by screen: result panel, test info, issue
 * automation, the create/edit popup, grouping popups, views and screenshots, and issue updates.
 * Where a string holds {0}, {1} or {2} placeholders, no code here fills them.
 */
using System;

namespace aux{
	/// <summary>
	/// А контейнер для текстовых надписей.
	/// Делится на более мелкие контейнеры в соответствии с логикой использования текста.
	/// Это должны быть самые часто используемые надписи и/или не привязанные к конкретному окну.
	/// </summary>
	public static partial class UserText
	{
		#region Clash Detection

		#region Common

		/// <summary>
		/// Header tooltip for the status column, covering both kinds of row. A group shows its
		/// review status or the linked issue's ID and status, depending on sync, while a single
		/// clash shows only whether it is approved. The state-specific tips below cover these cases
		/// separately.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Tip=>GetLocalizedString("For groups: review status (if a group is not synced with the issue tracker), or ID and status of the linked issue (if a group is synced with the issue tracker). For clashes: shows whether the clash is approved.");
		/// <summary>
		/// Group-row tooltips, one string per state named in the column tip above: not reviewed,
		/// reviewed, approved, linked to an issue, and linked to a deleted issue.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_NotReviewed_Tip=>GetLocalizedString("This clash group is not reviewed yet.");
		public static string ClashDetection_ResultPanel_Headers_Status_Reviewed_Tip=>GetLocalizedString("This clash group was reviewed. It will be sent to the issue tracker during the next sync with the issue tracker.");
		/// <summary>
		/// Takes two values in wording order: {0} is the approver and {1} the approval time. For
		/// example, a user U and a time T give "This clash group was approved by U at T."
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Approved_Tip=>GetLocalizedString("This clash group was approved by {0} at {1}.");
		/// <summary>
		/// Issue-linked counterpart of the state tips. {0} takes the issue ID and {1} the issue
		/// status, in that order.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Issue_Tip=>GetLocalizedString("This clash group is linked to issue ID {0}. The issue status is {1}.");
		public static string ClashDetection_ResultPanel_Headers_Status_DeletedIssue_Tip=>GetLocalizedString("This clash group is linked to a deleted issue.");

		/// <summary>
		/// Context-menu tooltips describe the act of setting a status, while the tips above
		/// describe a status already on a row. They are separate strings even where both cover the
		/// same state, so changing one wording leaves the other untouched.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_NotReviewed_ContextMenu_Tip=>GetLocalizedString("Use this status for clash groups that are not reviewed yet.");
		public static string ClashDetection_ResultPanel_Headers_Status_Reviewed_ContextMenu_Tip=>GetLocalizedString("Use this status for clash groups that will be sent to the issue tracker. Setting this status is not necessary, as you have the option to send unreviewed issues to the issue tracker as well.");
		/// <summary>
		/// This text tells users that approved groups are never sent to the issue tracker. The
		/// property only returns wording and enforces nothing, so the sentence must be kept in step
		/// with the sync behaviour if either changes.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Approved_ContextMenu_Tip=>GetLocalizedString("Use this status to mark clash groups as non-issues. Approved groups are never sent to the issue tracker.");

		/// <summary>
		/// Per-clash version of the approval tip. It uses the same order as the group version ({0}
		/// approver, {1} time), so the same two arguments suit either string.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_Tip=>GetLocalizedString("This clash was approved by {0} at {1}.");

		/// <summary>
		/// Among these strings, a single clash has only two context-menu entries, clear and
		/// approved. Groups also have not reviewed and reviewed.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Clear_ContextMenu_Tip=>GetLocalizedString("Clear the status of this clash.");
		public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_ContextMenu_Tip=>GetLocalizedString("Use this status to mark clashes as unimportant. They won't be treated as active clashes even if they are still clashing.");

		/// <summary>
		/// Stamp, priority, assignee and deadline headers describe fields of the linked issue
		/// rather than of the clash itself.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Stamp_Tip=>GetLocalizedString("Stamp of the linked issue.");

		public static string ClashDetection_ResultPanel_Headers_Priority_Tip=>GetLocalizedString("Priority of the linked issue.");

		/// <summary>
		/// The location headers share one sentence pattern: a value appears only if that location
		/// kind is configured and the row falls within one. Grid differs by saying "near a specific
		/// grid intersection" instead of "located in".
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Level_Tip=>GetLocalizedString("Level of the group or clash. It is displayed if levels are configured and the group or clash is located at a specific level.");
		public static string ClashDetection_ResultPanel_Headers_Grid_Tip=>GetLocalizedString("Grid of the group or clash. It is displayed if grids are configured and the group or clash is located near a specific grid intersection.");
		public static string ClashDetection_ResultPanel_Headers_Room_Tip=>GetLocalizedString("Room of the group or clash. It is displayed if rooms are configured and the group or clash is located in a specific room.");
		public static string ClashDetection_ResultPanel_Headers_Area_Tip=>GetLocalizedString("Area of the group or clash. It is displayed if areas are configured and the group or clash is located in a specific area.");
		public static string ClashDetection_ResultPanel_Headers_Zone_Tip=>GetLocalizedString("Zone of the group or clash. It is displayed if zones are configured and the group or clash is located in a specific zone.");
		public static string ClashDetection_ResultPanel_Headers_Space_Tip=>GetLocalizedString("Space of the group or clash. It is displayed if spaces are configured and the group or clash is located in a specific space.");

		/// <summary>
		/// Header tips for the columns that hold the approver and approval time, the same two
		/// values the approval tooltips take as {0} and {1}.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_ApprovedBy_Tip=>GetLocalizedString("Person who approved the group or clash.");
		public static string ClashDetection_ResultPanel_Headers_ApprovedAt_Tip=>GetLocalizedString("Date and time when the group or clash was approved.");

		/// <summary>
		/// Says "Date", while the ApprovedAt tip says "Date and time". The wordings differ as
		/// written.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_FoundAt_Tip=>GetLocalizedString("Date when this clash was first found.");
		public static string ClashDetection_ResultPanel_Headers_Assignee_Tip=>GetLocalizedString("Assignee of the linked issue.");
		public static string ClashDetection_ResultPanel_Headers_Deadline_Tip=>GetLocalizedString("Deadline of the linked issue.");

		
		/// <summary>
		/// Passes "Approved", the same word the status tips use for approval, as the caption for
		/// this result state.
		/// </summary>
		public static string ClashDetection_ResultPanel_Ignored=>GetLocalizedString("Approved");
		/// <summary>
		/// Resolved and Clashing are the other result-state captions alongside the approval caption
		/// above.
		/// </summary>
		public static string ClashDetection_ResultPanel_Resolved=>GetLocalizedString("Resolved");
		public static string ClashDetection_ResultPanel_Clashing=>GetLocalizedString("Clashing");
		/// <summary>
		/// Prompt wording that asks the user for a name. The rename caption and the new-group
		/// caption are separate strings.
		/// </summary>
		public static string ClashDetection_ResultPanel_RenameCaption=>GetLocalizedString("Please enter the name of the selected element");
		public static string ClashDetection_ResultPanel_CreateGroup=>GetLocalizedString("Create group");
		public static string ClashDetection_ResultPanel_EnterGroupName=>GetLocalizedString("Please enter the name of the new group");
		public static string ClashDetection_ResultPanel_NewEmptyGroup=>GetLocalizedString("New empty group");
		/// <summary>
		/// Passes the same text "Group" as ClashDetection_GroupingPopups_Group. Both properties
		/// therefore share whatever GetLocalizedString returns for it, and giving one a different
		/// wording needs a different argument.
		/// </summary>
		public static string ClashDetection_ResultPanel_Group=>GetLocalizedString("Group");
		/// <summary>
		/// "Ungroup" is also passed by ClashDetection_ResultsPanel_RemoveFromGroup_Tip, so the menu
		/// item and the tooltip share one argument.
		/// </summary>
		public static string ClashDetection_ResultPanel_Ungroup=>GetLocalizedString("Ungroup");
		public static string ClashDetection_ResultPanel_ArchiveTest=>GetLocalizedString("Archive test");
		public static string ClashDetection_ResultPanel_ResetClashView=>GetLocalizedString("Reset clash view");
		public static string ClashDetection_ResultPanel_ExportTest=>GetLocalizedString("Export test");
		public static string ClashDetection_ResultPanel_RegroupNonmanualClashGroups=>GetLocalizedString("Regroup non-manual clash groups");
		public static string ClashDetection_ResultPanel_ImportSettingsFromAnotherTest=>GetLocalizedString("Import settings from another test");
		/// <summary>
		/// Relinquish, discard-unsynced and force-relinquish are three separate menu labels for
		/// releasing a checked-out test.
		/// </summary>
		public static string ClashDetection_ResultPanel_RelinquishTest=>GetLocalizedString("Relinquish test");
		public static string ClashDetection_ResultPanel_DiscardUnsyncedChanges=>GetLocalizedString("Discard unsynced changes");
		public static string ClashDetection_ResultPanel_ForceRelinquishTest=>GetLocalizedString("Force relinquish test");
		/// <summary>
		/// {0} sits between escaped quotes, so the inserted text appears quoted. For example, a
		/// test named Walls yields the prompt ending in "Walls".
		/// </summary>
		public static string ClashDetection_ResultPanel_WantToArchiveClashTest=>GetLocalizedString("Do you really want to archive the clash tests \"{0}\"");
		public static string ClashDetection_ResultPanel_CantChangeClashWithIssue=>GetLocalizedString("It's not possible to change clashes that are linked to the issue");
		/// <summary>
		/// Question text whose two answer labels are the next two properties: "All selected" and
		/// "Visible selected".
		/// </summary>
		public static string ClashDetection_ResultPanel_WarningActionWithVisibleOrAllClashes=>GetLocalizedString("Do you wish to apply this action only to the selected clashes that are visible or to all selected clashes?");
		public static string ClashDetection_ResultPanel_WarningAnsw_AllSelected=>GetLocalizedString("All selected");
		public static string ClashDetection_ResultPanel_WarningAnsw_VisibleSelected=>GetLocalizedString("Visible selected");

		public static string ClashDetection_RelinquishTests=>GetLocalizedString("Clash tests relinquish.");
		/// <summary>
		/// Written in lower case, unlike the neighbouring captions.
		/// </summary>
		public static string ClashDetection_Relinquish=>GetLocalizedString("relinquishing");

		

		/// <summary>
		/// Checkout status messages, one string per lock state of a test: new and never synced, not
		/// locked with or without edit rights, locked by you, locked by another user, and locked by
		/// you on another machine.
		/// </summary>
		public static string ClashDetection_ResultsPanel_Checkout_NewClashTest=>GetLocalizedString("This is a new clash test and it has not been synced to the cloud yet.");
		public static string ClashDetection_ResultsPanel_Checkout_NotBlockedHasRights=>GetLocalizedString("Clash test is opened in a view mode, to edit you have to check out it first.");
		public static string ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights=>GetLocalizedString("You don't have enough access rights to edit this clash test.");
		public static string ClashDetection_ResultsPanel_Checkout_LockedByUser=>GetLocalizedString("Clash test is being edited by you. Only you can edit the clash test until you relinquish it.");
		/// <summary>
		/// {0} takes the other editor's name and appears inside escaped quotes.
		/// </summary>
		public static string ClashDetection_ResultsPanel_Checkout_LockedByAnotherUser=>GetLocalizedString("Clash test is being edited by \"{0}\". They have to relinquish it before anyone else can edit the clash test again");
		/// <summary>
		/// The word "you" sits between {0} and {1}. A caller must supply two values that surround
		/// it, and both placeholders need an argument.
		/// </summary>
		public static string ClashDetection_ResultsPanel_Checkout_LockedByUserOnAnotherDevice=>GetLocalizedString("Clash test is being edited by {0}you{1} on another machine. You have to relinquish it to be able to edit here");

		/// <summary>
		/// Label for the check-out action that the view-mode message above asks the user to
		/// perform.
		/// </summary>
		public static string ClashDetection_ResultsPanel_Checkout=>GetLocalizedString("Check out");

		/// <summary>
		/// Tooltip texts for two group actions: "Ungroup", which shares its argument with the
		/// result-panel menu item, and "Explode".
		/// </summary>
		public static string ClashDetection_ResultsPanel_RemoveFromGroup_Tip=>GetLocalizedString("Ungroup");
		public static string ClashDetection_ResultsPanel_ExplodeGroup_Tip=>GetLocalizedString("Explode");
		#endregion
		

		#region ClashTestInfo

		/// <summary>
		/// Short warning forms for the test info pane. They parallel the longer checkout messages
		/// in the region above.
		/// </summary>
		public static string ClashTestInfo_Warning_NoPermissionToEdit=>GetLocalizedString("No permissions to edit.");
		/// <summary>
		/// {0} takes the editor's name, the same role it plays in the longer "being edited by"
		/// message.
		/// </summary>
		public static string ClashTestInfo_Warning_ViewOnlyIsEditingByXFormat=>GetLocalizedString("View mode. Being edited by {0}.");
		/// <summary>
		/// The \n is part of the argument passed to GetLocalizedString, so the two-line layout
		/// travels with the text. Editing the break changes the argument.
		/// </summary>
		public static string ClashTestInfo_Warning_ViewModeCheckoutToEdit=>GetLocalizedString("View mode.\nCheck out to edit.");
		public static string ClashTestInfo_Warning_ViewModeIsEditedByYouOnAnotherDevice=>GetLocalizedString("View mode.\nIs being edited by you on another device.");
		
		public static string ClashTestInfo_Name=>GetLocalizedString("Clash test name");

		public static string ClashTestInfo_Type_HardCollision=>GetLocalizedString("Hard collision");
		/// <summary>
		/// Single-value type labels: {0} takes the clearance or tolerance value.
		/// </summary>
		public static string ClashTestInfo_Type_ClearanceXFormat=>GetLocalizedString("Clearance: {0}");
		public static string ClashTestInfo_Type_ToleranceXFormat=>GetLocalizedString("Tolerance: {0}");
		/// <summary>
		/// These strings use \r\n, while the view-mode warnings use \n. Each break is part of the
		/// argument, so switching styles changes the string passed. {0} is the horizontal value and
		/// {1} the vertical.
		/// </summary>
		public static string ClashTestInfo_Type_SplitClearanceXYFormat=>GetLocalizedString("Clearance\r\nhorizontal: {0}\r\nvertical: {1}");
		public static string ClashTestInfo_Type_SplitToleranceXYFormat=>GetLocalizedString("Tolerance\r\nhorizontal: {0}\r\nvertical: {1}");
		/// <summary>
		/// Takes three values on three lines: {0} and {1} on their own lines, then {2} after
		/// "clearance:".
		/// </summary>
		public static string ClashTestInfo_Type_DirectlyAboveBelowFormat=>GetLocalizedString("{0}\r\n{1}\r\nclearance: {2}");

		/// <summary>
		/// Both prefixes end with a colon. The text that follows is not part of these strings.
		/// </summary>
		public static string ClashTestInfo_GridsLevels_ProjectSetting=>GetLocalizedString("Project setting:");
		public static string ClashTestInfo_GridsLevels_CustomSetting=>GetLocalizedString("Custom setting:");


		/// <summary>
		/// Uses the Info_ClashLevel member as the argument instead of a literal.
		/// ClashDetection_GroupingPopups_Level does the same, so both level captions go through one
		/// argument.
		/// </summary>
		public static string ClashTestInfo_MetaData_Level=>GetLocalizedString(Info_ClashLevel);
		/// <summary>
		/// Grid, Room, Space, Zone and Area pass the same literals as the grouping popup captions,
		/// so each pair shares one argument.
		/// </summary>
		public static string ClashTestInfo_MetaData_Grid=>GetLocalizedString("Grid");
		public static string ClashTestInfo_MetaData_Room=>GetLocalizedString("Room");
		public static string ClashTestInfo_MetaData_Space=>GetLocalizedString("Space");
		public static string ClashTestInfo_MetaData_Zone=>GetLocalizedString("Zone");
		public static string ClashTestInfo_MetaData_Area=>GetLocalizedString("Area");

		/// <summary>
		/// {0} takes the selection choice, which the grouping popups offer as Selection A/B.
		/// </summary>
		public static string ClashTestInfo_Grouping_BySelectionFormat=>GetLocalizedString("By selection: {0}");
		public static string ClashTestInfo_Grouping_ByLevel=>GetLocalizedString("By level");
		public static string ClashTestInfo_Grouping_ByGrid=>GetLocalizedString("By grid");
		public static string ClashTestInfo_Grouping_ByRoom=>GetLocalizedString("By room");
		/// <summary>
		/// The words "Evvirel zone" are part of the key. Other zone captions, such as the plain
		/// "Zone" entries, are looked up under separate keys and are translated separately.
		/// </summary>
		public static string ClashTestInfo_Grouping_ByZone=>GetLocalizedString("By Evvirel zone");
		public static string ClashTestInfo_Grouping_ByArea=>GetLocalizedString("By area");
		public static string ClashTestInfo_Grouping_BySpace=>GetLocalizedString("By space");
		/// <summary>
		/// {0} takes the proximity value.
		/// </summary>
		public static string ClashTestInfo_Grouping_ByProximityFormat=>GetLocalizedString("By proximity {0}");
		/// <summary>
		/// Two values: {0} is the proximity and {1} the maximum chain size.
		/// </summary>
		public static string ClashTestInfo_Grouping_ByChainedProximityFormat=>GetLocalizedString("By chained proximity {0}, max chain size {1}");
		/// <summary>
		/// Three values in order: {0} before the arrow, {1} after it, and {2} after "at".
		/// </summary>
		public static string ClashTestInfo_Grouping_ByPropertyConditionFormat=>GetLocalizedString("By property: {0} -> {1} at {2}");
		/// <summary>
		/// Short form of the all-in-one-group rule. The grouping popups carry the longer wordings
		/// as separate strings.
		/// </summary>
		public static string ClashTestInfo_Grouping_GroupAllTogether=>GetLocalizedString("All together");
		/// <summary>
		/// The A and B labels distinguish the two sides of a clash for element and geometry
		/// grouping.
		/// </summary>
		public static string ClashTestInfo_Grouping_ElementA=>GetLocalizedString("Element A");
		public static string ClashTestInfo_Grouping_ElementB=>GetLocalizedString("Element B");
		public static string ClashTestInfo_Grouping_GeometryA=>GetLocalizedString("Geometry A");
		public static string ClashTestInfo_Grouping_GeometryB=>GetLocalizedString("Geometry B");

		/// <summary>
		/// Names of the two automation types. The switch prompts in the IssueAutomation region
		/// refer to the same two modes.
		/// </summary>
		public static string ClashTestInfo_IssueAutomation_TypeSimple=>GetLocalizedString("Simple");
		public static string ClashTestInfo_IssueAutomation_TypeAdvanced=>GetLocalizedString("Advanced");

		/// <summary>
		/// No-tags and no-labels messages are separate strings. The labels one also has a variant
		/// that invites the user to type a new label name.
		/// </summary>
		public static string ClashTestInfo_IssueAutomation_SelectedTestsHaveNoTags=>GetLocalizedString("Selected tests have no tags.");
		/// <summary>
		/// Multi-selection warnings are phrased for "some" tests, since they cover a mixed
		/// selection.
		/// </summary>
		public static string ClashTestInfo_MultiSelect_NotEnoughPermissions=>GetLocalizedString("You don't have permission to edit some of the selected tests");
		public static string ClashTestInfo_MultiSelect_LockedByUsers=>GetLocalizedString("Some of the selected tests are being edited by other user(s)");
		public static string ClashTestInfo_NoSelection=>GetLocalizedString("No tests selected.\nSelect a test to view and edit its settings");

		public static string ClashTestInfo_SelectedTestsHaveNoLabels=>GetLocalizedString("Selected tests have no labels.");
		public static string ClashTestInfo_SelectedTestsHaveNoLabelsTypeToCreate=>GetLocalizedString("Selected tests have no labels. Type label name in the search bar to create it.");
		/// <summary>
		/// {0} takes the number of selected tests, e.g. 3 gives "3 tests selected".
		/// </summary>
		public static string ClashTestInfo_XSelectedTestsFormat=>GetLocalizedString("{0} tests selected");

		/// <summary>
		/// {0} takes the count of active ignore rules.
		/// </summary>
		public static string ClashTestInfo_XActiveIgnoreRules=>GetLocalizedString("Active ignore rules: {0}");
		#endregion

	

		#region IssueAutomation


		public static string IssueAutomation_SwitchToSimple=>GetLocalizedString("Switch to simple automation");
		public static string IssueAutomation_SwitchToAdvanced=>GetLocalizedString("Switch to advanced automation");
		/// <summary>
		/// Error text for applying advanced automation while a condition is incomplete.
		/// </summary>
		public static string IssueAutomation_CantApplyAdvanced_ConditionsIncomplete=>GetLocalizedString("Cannot apply advanced automation: some conditions are not complete");

		/// <summary>
		/// {0} takes the filter name, shown in escaped quotes.
		/// </summary>
		public static string IssueAutomation_Advanced_FiltersHintFormat=>GetLocalizedString("You can see what clash groups are being picked up by each condition by using \"{0}\" filter inside the clash test. It is located under \"More\" filters button.");

		/// <summary>
		/// Confirmation that switching to simple automation drops advanced conditions. The text
		/// states this but enforces nothing.
		/// </summary>
		public static string IssueAutomation_Advanced_WarningLoseAdvancedRulesWhenSwitchToSimple=>GetLocalizedString("Are you sure you want to switch to simple automation? All advanced conditions will be lost, only default values will remain in simple automation");

		/// <summary>
		/// The two outcomes an automation condition can lead to.
		/// </summary>
		public static string IssueAutomation_DontCreateIssue=>GetLocalizedString("Don't create issue");
		public static string IssueAutomation_CreateIssue=>GetLocalizedString("Create issue");

		/// <summary>
		/// Nine condition types: three quantifiers (at least one, none, all), each applied to any
		/// object, to objects A only and to objects B only.
		/// </summary>
		public static string IssueAutomation_Advanced_ConditionType_AnyObject=>GetLocalizedString("clash group has at least one object");
		public static string IssueAutomation_Advanced_ConditionType_AnyObjectA=>GetLocalizedString("clash group has at least one object A");
		public static string IssueAutomation_Advanced_ConditionType_AnyObjectB=>GetLocalizedString("clash group has at least one object B");
		public static string IssueAutomation_Advanced_ConditionType_NoObjects=>GetLocalizedString("clash group doesn't have any objects");
		public static string IssueAutomation_Advanced_ConditionType_NoObjectsA=>GetLocalizedString("clash group doesn't have any objects A");
		public static string IssueAutomation_Advanced_ConditionType_NoObjectsB=>GetLocalizedString("clash group doesn't have any objects B");
		public static string IssueAutomation_Advanced_ConditionType_AllObjects=>GetLocalizedString("clash group has all objects");
		public static string IssueAutomation_Advanced_ConditionType_AllObjectsA=>GetLocalizedString("clash group has all objects A");
		public static string IssueAutomation_Advanced_ConditionType_AllObjectsB=>GetLocalizedString("clash group has all objects B");

		/// <summary>
		/// {0} takes the condition's number.
		/// </summary>
		public static string IssueAutomation_Advanced_ConditionX=>GetLocalizedString("Condition {0}");

		/// <summary>
		/// Singular and plural messages come in pairs. The single form takes one search set name as
		/// {0}. The X forms take a count as {0} and a list as {1}, e.g. 2 and "S1, S2" give "2
		/// search sets are not found in the project: S1, S2."
		/// </summary>
		public static string IssueAutomation_Advanced_MissingSearchsetFormat=>GetLocalizedString("Search set {0} is not found in the project.");
		public static string IssueAutomation_Advanced_XMissingSearchsetsFormat=>GetLocalizedString("{0} search sets are not found in the project: {1}.");
		public static string IssueAutomation_Advanced_ProblematicSearchsetFormat=>GetLocalizedString("There is a problem with search set {0}."); 
		public static string IssueAutomation_Advanced_XProblematicSearchsetsFormat=>GetLocalizedString("There are some problems with {0} search sets: {1}."); 
		/// <summary>
		/// Same pairing as above, with a closing sentence that points to the search set picker.
		/// </summary>
		public static string IssueAutomation_Advanced_ProblematicSearchsetReferToPickerFormat=>GetLocalizedString("There is a problem with search set {0}. Refer to the search set picker for details.");
		public static string IssueAutomation_Advanced_XProblematicSearchsetsReferToPickerFormat=>GetLocalizedString("There are some problems with {0} search sets: {1}. Refer to the search set picker for details."); 
		/// <summary>
		/// The single form takes one set name as {0}. The plural form takes a count as {0} and a
		/// list as {1}, ending with the same advice.
		/// </summary>
		public static string IssueAutomation_Advanced_NotSharedSearchsetFormat=>GetLocalizedString("It is only possible to use shared search sets for advanced automation. Share the root folder of a search set {0} or put it into an already shared folder.");
		public static string IssueAutomation_Advanced_XNotSharedSearchsetsFormat=>GetLocalizedString("It is only possible to use shared search sets for advanced automation. Share the root folder(s) of the following {0} search sets: {1}; or put them into an already shared folder.");

		/// <summary>
		/// {0} takes the list of missing sets that will be removed.
		/// </summary>
		public static string IssueAutomation_Advanced_ConfirmRemoveMissingSearchSetsOnEditFormat=>GetLocalizedString("Previously configured search set(s) are not found in the project and will be deleted from the condition: {0}");

		/// <summary>
		/// Shortens a long list: {0} is the first name and {1} the number of others, e.g. "S1" and
		/// 4 give "S1 and 4 others".
		/// </summary>
		public static string IssueAutomation_Advanced_XAndYOthersFormat=>GetLocalizedString("{0} and {1} others");

		/// <summary>
		/// Both take a count as {0} and a list of names as {1}.
		/// </summary>
		public static string IssueAutomation_Advanced_XMissingStampsFormat=>GetLocalizedString("{0} previously configured stamps are not found in the project: {1}.");
		public static string IssueAutomation_Advanced_XMissingAssigneesFormat=>GetLocalizedString("{0} previously configured assignees are not found in the project: {1}.");

		#endregion

		#region CreateEditClashTestPopup
		/// <summary>
		/// The creating text takes the number of other tests as {0}. The editing text takes the
		/// number of already-clashing search set pairs.
		/// </summary>
		public static string CreateEditClashTestPopup_Creating_HasDuplicateCaption=>GetLocalizedString("You are clashing the same search sets in another {0} tests. Creating this test may cause duplicate clashes to appear in the issue tracker.");
		public static string CreateEditClashTestPopup_Editing_HasDuplicateCaption=>GetLocalizedString("{0} search set pairs are already clashing in other clash tests.");
		/// <summary>
		/// Bare one-word names without the region prefix. Their arguments are the single words
		/// shown.
		/// </summary>
		public static string Show=>GetLocalizedString("Show");
		public static string Fix=>GetLocalizedString("Fix");
		/// <summary>
		/// {0} takes the number of missing sets. The next strings are the heading, the suggested
		/// way to resolve it, an extra option for edit mode, and the button label that clears them.
		/// </summary>
		public static string CreateEditClashTestPopup_MissingSearchSets=>GetLocalizedString("{0} search sets belonging to this clash test are not found in this project.");
		public static string CreateEditClashTestPopup_MissingSearchSets_Fix=>GetLocalizedString("{0} search sets are not found in the project:");
		public static string CreateEditClashTestPopup_MissingSearchSets_WayToFix=>GetLocalizedString("This could be fixed by creating search set(s) with exactly the same name in the same folder.");
		public static string CreateEditClashTestPopup_MissingSearchSets_AddWayToFix_EditMode=>GetLocalizedString("Or you can clear all missing search sets from selection.");
		public static string CreateEditClashTestPopup_MissingSearchSets_ClearMissingSearchSets=>GetLocalizedString("Clear missing search set(s)");
		/// <summary>
		/// Both take the count of affected selected sets as {0}.
		/// </summary>
		public static string CreateEditClashTestPopup_BrokenSets => GetLocalizedString("{0} selected search set(s) are broken. Hover the mouse over the warning signs near the search set(s) to understand the reason of the problem and fix it.");
		public static string CreateEditClashTestPopup_PersonalSets => GetLocalizedString("{0} selected search set(s) are personal and can be seen by you only. All search sets used for clash detection must be located in shared folders.");


		/// <summary>
		/// {0} appears in parentheses after the label.
		/// </summary>
		public static string ClashDetection_ShareSetsHelper_ShareParentFolders=>GetLocalizedString("Share parent folders of selected search sets ({0})");

		#endregion

		#region GroupingPopups

		public static string ClashDetection_GroupingPopups_Element=>GetLocalizedString("Element");
		public static string ClashDetection_GroupingPopups_Geometry=>GetLocalizedString("Geometry");
		public static string ClashDetection_GroupingPopups_Group=>GetLocalizedString("Group");
		public static string ClashDetection_GroupingPopups_SelectionAB=>GetLocalizedString("Selection A/B");
		/// <summary>
		/// Lower-case words, unlike the capitalised popup captions around them.
		/// </summary>
		public static string ClashDetection_GroupingPopups_Chained=>GetLocalizedString("chained");
		public static string ClashDetection_GroupingPopups_Regular=>GetLocalizedString("regular");

		public static string ClashDetection_GroupingPopups_Proximity=>GetLocalizedString("Proximity");
		public static string ClashDetection_GroupingPopups_ChainedProximity=>GetLocalizedString("Chained proximity");
		public static string ClashDetection_GroupingPopup_ChainedProximityRuleCaption=>GetLocalizedString("Chained proximity\u00A0{0} max:{1}");

		/// <summary>
		/// Uses Info_ClashLevel, like ClashTestInfo_MetaData_Level.
		/// </summary>
		public static string ClashDetection_GroupingPopups_Level=>GetLocalizedString(Info_ClashLevel);
		public static string ClashDetection_GroupingPopups_Room=>GetLocalizedString("Room");
		public static string ClashDetection_GroupingPopups_Zone=>GetLocalizedString("Zone");
		public static string ClashDetection_GroupingPopups_Space=>GetLocalizedString("Space");
		public static string ClashDetection_GroupingPopups_Area=>GetLocalizedString("Area");
		/// <summary>
		/// Says "Grid intersection", while the metadata caption passes plain "Grid".
		/// </summary>
		public static string ClashDetection_GroupingPopups_GridIntersection=>GetLocalizedString("Grid intersection");
		/// <summary>
		/// Long sentence form and short rule-name form of the all-together grouping. They are
		/// separate strings.
		/// </summary>
		public static string ClashDetection_GroupingPopups_AllClashInOneGroup=>GetLocalizedString("Group all clashes together in one group");
		public static string ClashDetection_GroupingPopups_AllClashesInOneGroup_RuleName => GetLocalizedString("All clashes in one group");
		#endregion

		#region Views and screenshots 
		public static string ClashDetection_ClashIssueViewSettings_White=>GetLocalizedString("White");
		public static string ClashDetection_ClashIssueViewSettings_NoAppearance=>GetLocalizedString("No appearance");
		/// <summary>
		/// Lower-case "colors", unlike the other view-settings captions.
		/// </summary>
		public static string ClashDetection_ClashIssueViewSettings_Colors=>GetLocalizedString("colors");
		public static string ClashDetection_ClashIssueViewSettings_Use=>GetLocalizedString("Use");

		/// <summary>
		/// Screenshot update options. The "none" option passes the NoneLocaleKey member instead of
		/// a literal.
		/// </summary>
		public static string ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged=>GetLocalizedString("For changed clashes");
		public static string ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChangedExceptManual=>GetLocalizedString("Changed except manual");
		public static string ClashDetection_ClashIssueViewSettings_UpdateScreenshots_None=>GetLocalizedString(NoneLocaleKey);

		#region Surroundings

		/// <summary>
		/// The argument is "Rainbow splash", the caption chosen for colouring each group
		/// differently.
		/// </summary>
		public static string ClashDetection_RuntimeClashViewSettings_SelectedColor_EachGroupDifferently=>GetLocalizedString("Rainbow splash");
		public static string ClashDetection_RuntimeClashViewSettings_SelectedColor_ByZone=>GetLocalizedString("By zone");
		public static string ClashDetection_RuntimeClashViewSettings_SelectedColor_ByProperty=>GetLocalizedString("By property");
		public static string ClashDetection_RuntimeClashViewSettings_SelectedColor_BySpace=>GetLocalizedString("By space");

		/// <summary>
		/// Appearance options for objects other than the selected clash.
		/// </summary>
		public static string ClashDetection_RuntimeClashViewSettings_OtherColor_NoHighlight=>GetLocalizedString("No highlight");
		public static string ClashDetection_RuntimeClashViewSettings_OtherColor_Dimmed=>GetLocalizedString("Dimmed");
		public static string ClashDetection_RuntimeClashViewSettings_OtherColor_Grey=>GetLocalizedString("Grey");
		public static string ClashDetection_RuntimeClashViewSettings_OtherColor_Bright=>GetLocalizedString("Bright");

		public static string ClashDetection_RuntimeClashViewSettings_Appearance_Current=>GetLocalizedString("Current");

		/// <summary>
		/// Error text for saving a viewpoint that has no section box.
		/// </summary>
		public static string ClashDetection_RuntimeClashViewSettings_CantSaveViewpointWithoutSectionBox=>GetLocalizedString("Cannot save the viewpoint because the viewpoint does not include a section box.");

		#endregion

		#region Appearance template

		/// <summary>
		/// Each appearance-template message takes the template name as {0}, one string per problem
		/// kind.
		/// </summary>
		public static string ClashDetection_AT_NotFound=>GetLocalizedString("Previously specified screenshot appearance template {0} is not found in the project.");
		public static string ClashDetection_AT_LinkToMissingSearchSet=>GetLocalizedString("Screenshot appearance template {0} contains a link to a missing search set.");
		public static string ClashDetection_AT_LinkToRecursiveSearchSet=>GetLocalizedString("Screenshot appearance template {0} contains a search set with a recursive link to itself.");
		public static string ClashDetection_AT_LinkToLocalSearchSet=>GetLocalizedString("Screenshot appearance template {0} contains a link to a personal search set, and therefore won't work for other project members.");
		public static string ClashDetection_AT_IsLocal=>GetLocalizedString("Screenshot appearance template {0} is personal and can be seen by you only. Appearance template used in clash automation must be shared.");
		/// <summary>
		/// The section name appears in escaped quotes.
		/// </summary>
		public static string ClashDetection_AT_Broken_CommonMessage=>GetLocalizedString("It is not possible to create issue screenshots. There is a problem with appearance template {0} configured for clash issue appearance. Please refer to \"Views & screenshots\" section of the clash test settings.");

		#endregion

		#endregion

		#region Update issues from structure

		public static string ClashDetection_CantCreateIssues=>GetLocalizedString("Can't create issues.");

		/// <summary>
		/// Summary text for search-set problems in advanced automation. It carries no placeholders.
		/// </summary>
		public static string ClashDetection_AdvancedAutomationFilter_ProblemInSearchSets => GetLocalizedString("Some search sets used in advanced automation have problems."); 

		/// <summary>
		/// Written with \" escapes, while the next line uses a verbatim string with doubled quotes.
		/// Both produce the same quote characters in the argument.
		/// </summary>
		public static string CD_ReferToAutomation=>GetLocalizedString("Please refer to \"Issue automation\" section of the clash test settings.");
		public static string CD_ReferToIgnoreClashes => GetLocalizedString(@"Please refer to ""Ignore clashes"" section of the clash test settings.");

		/// <summary>
		/// Each takes the missing stamp's or assignee's name as {0}.
		/// </summary>
		public static string ClashDetection_StampMissing=>GetLocalizedString("Previously configured stamp {0} is not found in the project.");
		public static string ClashDetection_AssigneeMissing=>GetLocalizedString("Previously configured assignee {0} is not found in the project.");
		/// <summary>
		/// The "many" form takes a name as {0} and a count of others as {1}, e.g. "W1" and 5 give
		/// "W1 and 5 other watchers are not found in the project". The "few" form takes one value
		/// as {0}.
		/// </summary>
		public static string ClashDetection_ManyWatchersMissing=>GetLocalizedString("{0} and {1} other watchers are not found in the project");
		public static string ClashDetection_FewWatchersMissing=>GetLocalizedString("{0} watchers are not found in the project");

		/// <summary>
		/// The two choices offered when settings can be imported from another test.
		/// </summary>
		public static string ClashDetection_ImportSettings_ImportAndContinue=>GetLocalizedString("Import and continue");
		public static string ClashDetection_ImportSettings_ContinueWithoutImport=>GetLocalizedString("Continue without import");

		#region Clash tests

		#region Clash types

		/// <summary>
		/// Seven clash type names. The horizontal/vertical variants of clearance and tolerance are
		/// separate strings from the plain ones.
		/// </summary>
		public static string ClashDetection_ClashingType_Hard=>GetLocalizedString("Hard");
		public static string ClashDetection_ClashingType_Clearance=>GetLocalizedString("Clearance");
		public static string ClashDetection_ClashingType_ClearanceHorVert=>GetLocalizedString("Clearance horizontal/vertical");
		public static string ClashDetection_ClashingType_Tolerance=>GetLocalizedString("Tolerance");
		public static string ClashDetection_ClashingType_ToleranceHorVert=>GetLocalizedString("Tolerance horizontal/vertical");
		/// <summary>
		/// Directly above and directly below are two separate type names.
		/// </summary>
		public static string ClashDetection_ClashingType_DirectlyAbove=>GetLocalizedString("Directly above");
		public static string ClashDetection_ClashingType_DirectlyBelow=>GetLocalizedString("Directly below");
		#endregion

		#endregion

		#endregion

		#endregion
	}
}
