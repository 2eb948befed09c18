/*
 * Supplies user-facing text for issue tracking, viewpoints, collaboration events, project
 * creation, settings transfer, working-folder moves and appearance tools as read-only static
 * string properties. Almost every property hands an English literal or a named key member to
 * GetLocalizedString on each read and returns that result; three return a fixed literal without
 * the call. Many texts carry composite-format slots such as {0} and {1}, which callers fill with
 * string.Format, and the slots in a text set how many arguments a caller must pass. The members
 * share no state and need no call order, because each getter is evaluated on its own.
 */
using JetBrains.Annotations;
using RTLTMPro;
using UnityEngine;

namespace aux
{
    public static partial class UserText
    {
        /// <summary>
        /// Each member is an expression-bodied getter, not a stored field, so the lookup runs again
        /// on every read, and a caller that keeps the returned string keeps the text of that
        /// moment. The worked examples here take the returned text to be the English literal. The
        /// single slot takes the viewpoint name, so string.Format(text, "Level 2") puts Level 2
        /// between the single quotes.
        /// </summary>
        public static string ErrorWhileDeletingViepoint => GetLocalizedString("ERROR: Can't delete viewpoint '{0}'.");
        /// <summary>
        /// The plural counterpart of the line above takes a count instead of a name, so
        /// string.Format(text, 4) gives ERROR: Can't delete 4 viewpoints. No viewpoint names appear
        /// in this text.
        /// </summary>
        public static string ErrorWhileDeletingViepoints => GetLocalizedString("ERROR: Can't delete {0} viewpoints.");
        public static string ErrorWhileChangingViepoint => GetLocalizedString("ERROR: Can't change viewpoint '{0}'.");
        public static string ErrorWhileSettingHomeViepoint => GetLocalizedString("ERROR: Can't set home viewpoint '{0}'.");
        /// <summary>
        /// The escaped \" marks are part of the literal, so the saved name appears in straight
        /// double quotes, not the single quotes of the error texts above. A name of North view
        /// gives Viewpoint saved as "North view".
        /// </summary>
        public static string ViewPointSaved => GetLocalizedString("Viewpoint saved as \"{0}\"");
        
        /// <summary>
        /// From here on most properties carry [Constant] and JetBrains [NotNull]. NotNull is only
        /// an analysis hint with no runtime check, so the non-null promise holds only as far as
        /// GetLocalizedString never returns null. These four texts begin in lowercase and have no
        /// subject, unlike most texts in this class.
        /// </summary>
        [Constant][NotNull]public static string RequestingControl => GetLocalizedString("requesting control");
        [Constant][NotNull]public static string IsOnline => GetLocalizedString("is online");
        [Constant][NotNull]public static string StartedNewSession => GetLocalizedString("started new session");
        [Constant][NotNull]public static string QuitTheSession => GetLocalizedString("quit the session");

        /// <summary>
        /// These settings labels have no slots. Each read returns the lookup result for the exact
        /// literal, so editing even the casing of a literal changes the argument passed to
        /// GetLocalizedString.
        /// </summary>
        [Constant][NotNull]public static string CDEAttachments => GetLocalizedString("CDE attachments");
        [Constant][NotNull]public static string PinVisibility => GetLocalizedString("Pin visibility");
        [Constant][NotNull]public static string LinkToProcore => GetLocalizedString("Link to Procore");
        [Constant][NotNull]public static string StampScale => GetLocalizedString("Stamp scale");
        [Constant][NotNull]public static string StampAbbreviation => GetLocalizedString("Stamp abbreviation");
        [Constant][NotNull]public static string StampColor => GetLocalizedString("Stamp color");
        [Constant][NotNull]public static string InternalProperties => GetLocalizedString("Internal properties");
        [Constant][NotNull]public static string Parent3DScene => GetLocalizedString("Parent 3D scene");

        [Constant][NotNull]public static string ScenePhaseSettings => GetLocalizedString("3D scene phase settings");
        [Constant][NotNull]public static string SceneColorSettings => GetLocalizedString("3D scene color settings");
        [Constant][NotNull]public static string SceneTransparencySettings => GetLocalizedString("3D scene transparency settings");
        [Constant][NotNull]public static string ClashParameters => GetLocalizedString("Clash parameters");

        /// <summary>
        /// These issue field and section names are bare nouns without slots, so callers can show
        /// them directly without string.Format.
        /// </summary>
        [Constant][NotNull]public static string Sheet => GetLocalizedString("Sheet");
        [Constant][NotNull]public static string SectionCut => GetLocalizedString("Section cut");
        [Constant][NotNull]public static string SectionBox => GetLocalizedString("Section box");
        [Constant][NotNull]public static string NewSectionBox => GetLocalizedString("New section box");
        [Constant][NotNull]public static string ObjectSelection => GetLocalizedString("Object selection");
        [Constant][NotNull]public static string Snapshot => GetLocalizedString("Snapshot");
        [Constant][NotNull]public static string CameraPosition => GetLocalizedString("Camera position");
        [Constant][NotNull]public static string Markup => GetLocalizedString("Markup");
        [Constant][NotNull]public static string Privacy => GetLocalizedString("Privacy");
        [Constant][NotNull]public static string Header => GetLocalizedString("Header");
        [Constant][NotNull]public static string Lines => GetLocalizedString("Lines");
        [Constant][NotNull]public static string Deadline => GetLocalizedString("Deadline");
        [Constant][NotNull]public static string Priority => GetLocalizedString("Priority");
        [Constant][NotNull]public static string Status => GetLocalizedString("Status");
        [Constant][NotNull]public static string Tags => GetLocalizedString("Tags");
        [Constant][NotNull]public static string Visibility => GetLocalizedString("Visibility");
        [Constant][NotNull]public static string Assignee => GetLocalizedString("Assignee");
        [Constant][NotNull]public static string Reporter => GetLocalizedString("Reporter");
        [Constant][NotNull]public static string Watchers => GetLocalizedString("Watchers");
        [Constant][NotNull]public static string IAmWatchingThis => GetLocalizedString("I am watching this");
        /// <summary>
        /// This passes the AbbreviationCapital member instead of an inline literal, so the text
        /// follows whatever value that member holds. Any other property that passes the same member
        /// gets the same lookup result.
        /// </summary>
        [Constant][NotNull]public static string Abbreviation => GetLocalizedString(AbbreviationCapital);
        [Constant][NotNull]public static string Color => GetLocalizedString("Color");
        /// <summary>
        /// Singular and plural forms are separate properties, such as watcher/watchers and
        /// tag/tags, so the caller picks the form by count. Each ends with a colon and leaves the
        /// names to be written after it.
        /// </summary>
        [Constant][NotNull]public static string AddedWatcher => GetLocalizedString("Added watcher:");
        [Constant][NotNull]public static string AddedWatchers => GetLocalizedString("Added watchers:");
        [Constant][NotNull]public static string AddedTag => GetLocalizedString("Added tag:");
        [Constant][NotNull]public static string AddedTags => GetLocalizedString("Added tags:");
        [Constant][NotNull]public static string RemovedTag => GetLocalizedString("Removed tag:");
        [Constant][NotNull]public static string RemovedTags => GetLocalizedString("Removed tags:");
        /// <summary>
        /// The three sentences are split by \n, so they show on separate lines wherever the text
        /// renderer honours newlines. The slot takes the count: 3 gives You are about to remove 3
        /// tags from the project. on the first line.
        /// </summary>
        [Constant][NotNull]public static string RemoveTagsConfirm => GetLocalizedString("You are about to remove {0} tags from the project.\nThey will also be removed from all issues that reference these tags.\nIf these tags are duplicates of the same tag, you can merge them with that tag instead of removing them.");
        /// <summary>
        /// {0} appears twice, and string.Format puts the same first argument into both places. A
        /// single tag name such as Steel therefore fills the first and third sentences with one
        /// argument.
        /// </summary>
        [Constant][NotNull]public static string RemoveTagConfirm => GetLocalizedString("You are about to remove the tag {0} from the project.\nIt will also be removed from all issues that reference this tag.\nIf {0} is a duplicate, you can merge it with any existing tag instead of removing it.");
        /// <summary>
        /// These are two versions of the empty-tag message. The second adds the hint to type a name
        /// in the search bar, and neither has a slot.
        /// </summary>
        [Constant][NotNull]public static string NoTagsInProject => GetLocalizedString("Currently there are no tags in the project.");
        [Constant][NotNull]public static string NoTagsInProjectInputToCreate => GetLocalizedString("Currently there are no tags in the project. Type tag name in the search bar to create it.");
        /// <summary>
        /// Each FromTo text needs two arguments, old value first and new value second.
        /// string.Format(ChangedStatusFromTo, "Open", "Closed") gives Changed status from Open to
        /// Closed. Passing only one argument makes string.Format throw FormatException, because {1}
        /// has nothing to bind to.
        /// </summary>
        [Constant][NotNull]public static string ChangedStampAbbreviationFromTo => GetLocalizedString("Changed abbreviation from {0} to {1}");
        [Constant][NotNull]public static string ChangedStampColorFromTo => GetLocalizedString("Changed color from {0} to {1}");
        [Constant][NotNull]public static string ChangedStatusFromTo => GetLocalizedString("Changed status from {0} to {1}");
        [Constant][NotNull]public static string ChangedPriorityFromTo => GetLocalizedString("Changed priority from {0} to {1}");
        [Constant][NotNull]public static string ChangedTitle => GetLocalizedString("Changed title");
        /// <summary>
        /// The To texts have one slot, for the new value only, so the previous assignee, reporter
        /// or visibility is not part of the message.
        /// </summary>
        [Constant][NotNull]public static string ChangedAssigneeTo => GetLocalizedString("Changed assignee to {0}");
        [Constant][NotNull]public static string ChangedReporterTo => GetLocalizedString("Changed reporter to {0}");
        [Constant][NotNull]public static string ChangedDeadlineFromTo => GetLocalizedString("Changed deadline from {0} to {1}");
        [Constant][NotNull]public static string ChangedVisibilityTo => GetLocalizedString("Changed visibility to {0}");
        /// <summary>
        /// Public and Private are bare words. A caller can pass one of them as the argument to
        /// ChangedVisibilityTo, which gives Changed visibility to Private.
        /// </summary>
        [Constant][NotNull]public static string Public => GetLocalizedString("Public");
        [Constant][NotNull]public static string Private => GetLocalizedString("Private");
        [Constant][NotNull]public static string StartWatchingThisIssue => GetLocalizedString("Started watching this issue");
        [Constant][NotNull]public static string QuitWatchingThisIssue => GetLocalizedString("Quit watching this issue");
        [Constant][NotNull]public static string ViaClashSync => GetLocalizedString("via clash sync");
        /// <summary>
        /// This passes NoneLocaleKey instead of a literal, so the text depends on that member's
        /// value, unlike the inline literals around it.
        /// </summary>
        [Constant][NotNull]public static string None => GetLocalizedString(NoneLocaleKey);
        [Constant][NotNull]public static string RemovedFromWatchers => GetLocalizedString("Removed from watchers:");
        [Constant][NotNull]public static string Pending => GetLocalizedString("Pending");

        /// <summary>
        /// These change notes have no slots. Each names only what changed, with no before or after
        /// value, unlike the FromTo texts above.
        /// </summary>
        [Constant][NotNull]public static string ChangedClashes => GetLocalizedString("Changed clashes");
        [Constant][NotNull]public static string ChangedVisibility => GetLocalizedString("Changed visibility");
        [Constant][NotNull]public static string ChangedSnapshot => GetLocalizedString("Changed snapshot");
        [Constant][NotNull]public static string ChangedSheet => GetLocalizedString("Changed sheet");
        [Constant][NotNull]public static string ChangedCamera => GetLocalizedString("Changed camera");
        [Constant][NotNull]public static string ChangedObjectsColors => GetLocalizedString("Changed objects colors");
        [Constant][NotNull]public static string ChangedSection => GetLocalizedString("Changed section");
        [Constant][NotNull]public static string ChangedSelection => GetLocalizedString("Changed selection");
        [Constant][NotNull]public static string ChangedPhase => GetLocalizedString("Changed phase");

        [Constant][NotNull]public static string ThereAreNoIssues => GetLocalizedString("There are no issues");
        [Constant][NotNull]public static string Issues => GetLocalizedString("Issues");
        [Constant][NotNull]public static string Clashes => GetLocalizedString("Clashes");
        [Constant][NotNull]public static string SelectedIssues => GetLocalizedString("Selected Issues");
        /// <summary>
        /// These count headers differ in slots: xIssues takes one number and xyIssues takes two.
        /// string.Format(xyIssues, 12, 40) gives 12 (40) Issues. SelectedOf with 3 and 10 gives
        /// Selected 3 of 10.
        /// </summary>
        [Constant][NotNull]public static string xIssues => GetLocalizedString("{0} Issues");
        [Constant][NotNull]public static string xyIssues => GetLocalizedString("{0} ({1}) Issues");
        [Constant][NotNull]public static string SelectedOf => GetLocalizedString("Selected {0} of {1}");
        /// <summary>
        /// The wording issue(s) covers any count in one text, so no singular form is needed:
        /// string.Format(DeleteIssues, 1) gives Delete 1 issue(s)?
        /// </summary>
        [Constant][NotNull]public static string DeleteIssues => GetLocalizedString("Delete {0} issue(s)?");
        /// <summary>
        /// The slot takes the number of issues. The warning that it takes longer with more issues
        /// is fixed text and does not change with that number.
        /// </summary>
        [Constant][NotNull]public static string MetatagIssues => GetLocalizedString("Do you wish to calculate location metadata for {0} issue(s)? The more issues are selected the longer it will take.");
        [Constant][NotNull]public static string WillLoad3D => GetLocalizedString("3D scene will be loaded.");
        [Constant][NotNull]public static string MetatagIssuesOnlyOn3d => GetLocalizedString("Issue location tagging is only possible on projects with 3D");
        [Constant][NotNull]public static string DeleteDocuments => GetLocalizedString("Delete {0} document(s)?");
        [Constant][NotNull]public static string Followers => GetLocalizedString("{0} Followers");
        /// <summary>
        /// The # sits before the slot, so the caller passes the bare issue number: 17 gives Sheets
        /// where issue #17 can be seen.
        /// </summary>
        [Constant][NotNull]public static string SheetsWhereIssueCanBeSeen => GetLocalizedString("Sheets where issue #{0} can be seen");
        /// <summary>
        /// The offline and delivering states are separate texts without slots, and the caller picks
        /// which one to show.
        /// </summary>
        [Constant][NotNull]public static string MessageOffline => GetLocalizedString("Will be delivered when online");
        [Constant][NotNull]public static string MessageDelivering => GetLocalizedString("Delivering...");

        [Constant][NotNull]public static string MessageNoScreenshot => GetLocalizedString("Selected issue doesn't have a screenshot");

        [Constant][NotNull]public static string IssueXCreated => GetLocalizedString("Issue '{0}' created");
        [Constant][NotNull]public static string MarkupCreated => GetLocalizedString("Markup created");
        [Constant][NotNull]public static string MarkupChanged => GetLocalizedString("Markup changed");
        [Constant][NotNull]public static string MarkupUntoTip => GetLocalizedString("Use Undo to access previous markup or background image");
        [Constant][NotNull]public static string ShowMarkupScreenshot => GetLocalizedString("Show markup screenshot");

        [Constant][NotNull]public static string CustomFilter => GetLocalizedString("Custom Filter");
        /// <summary>
        /// The broken preset's name fills {0} here. FixPresetExplanation takes a button label in
        /// its own {0}, so if the CleanUp text is passed there, the sentence names Clean up as the
        /// button.
        /// </summary>
        [Constant][NotNull]public static string PresetIsBroken => GetLocalizedString("Preset {0} is broken");
        [Constant][NotNull]public static string CantApplyBrokenPreset => GetLocalizedString("The following filters can't be applied to this project:");
        [Constant][NotNull]public static string FixPresetExplanation => GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all unapplied filters from the preset.");
        [Constant][NotNull]public static string PresetsReorder => GetLocalizedString("Presets will be reordered alphanumerically. You will still be able to drag them manually afterwards.");
        [Constant][NotNull]public static string CleanUp => GetLocalizedString("Clean up");

        [Constant][NotNull]public static string StampTypeIsBroken => GetLocalizedString("Stamp template {0} is broken");
        [Constant][NotNull]public static string StampCategoryIsBroken => GetLocalizedString("Stamp category {0} is broken");
        [Constant][NotNull]public static string TemplateValuesAreNotInProject => GetLocalizedString("The following template values are not in project:");
        /// <summary>
        /// This takes two arguments: the button label in {0} and the stamp template name in {1}.
        /// Calling string.Format with the label alone throws FormatException, because {1} stays
        /// unbound. The category version below works the same way.
        /// </summary>
        [Constant][NotNull]public static string FixStampTypeExplanation => GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all referenced template values from {1} stamp template.");
        [Constant][NotNull]public static string FixStampCategoryExplanation => GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all referenced template values from {1} stamp category.");
        /// <summary>
        /// CleanUpExtended adds a slot after the same words as CleanUp, so 4 gives Clean up 4.
        /// CleanUp has no slot at all.
        /// </summary>
        [Constant][NotNull]public static string CleanUpExtended => GetLocalizedString("Clean up {0}");

        /// <summary>
        /// Both texts include their own parentheses, so they can follow a date label with no extra
        /// punctuation.
        /// </summary>
        [Constant][NotNull]public static string DateDataRelative => GetLocalizedString("(relative)");
        [Constant][NotNull]public static string DateDataAbsolute => GetLocalizedString("(absolute)");

        /// <summary>
        /// This property and the sort labels below pass named key members instead of literals.
        /// Their returned text therefore depends on the values those members hold.
        /// </summary>
        [Constant][NotNull]public static string SourceFilesFilter => GetLocalizedString(SourceFilesFilterKey);
        /// <summary>
        /// The slot takes a count: 5 gives Do this for the next 5 conflicts.
        /// </summary>
        [Constant][NotNull]public static string DoThisForTheNextXConflicts => GetLocalizedString("Do this for the next {0} conflicts");

        [Constant][NotNull]public static string AscendingSort => GetLocalizedString(AscendingSortKey);

        [Constant][NotNull]public static string CurrentSheet => GetLocalizedString("Current Sheet");

        [Constant][NotNull]public static string DescendingSort => GetLocalizedString(DescendingSortKey);

        [Constant][NotNull]public static string NotificationFirstSort => GetLocalizedString(NotificationFirstSortKey);

        [Constant][NotNull]public static string IgnoreNotificationsSort => GetLocalizedString(IgnoreNotificationsSortKey);

        [Constant][NotNull]public static string IssueTracker => GetLocalizedString("Issue Tracker");

        /// <summary>
        /// The literal holds a U+00A0 no-break space before project's. It is part of the argument,
        /// so removing it or retyping it as a plain space changes what is passed to
        /// GetLocalizedString.
        /// </summary>
        [Constant][NotNull]public static string CreateIssueWithDisabledRegularIssuesAndWithoutManageStampRights => GetLocalizedString("No stamp templates are currently defined in the project. Please contact this \u00a0project's administrator.");
        /// <summary>
        /// The text above sends the user to an administrator. This one explains instead that the
        /// project allows stamp issues only, and neither has a slot.
        /// </summary>
        [Constant][NotNull]public static string CreateIssueWithDisabledRegularIssuesAndWithManageStampRights => GetLocalizedString("This project allows to create stamp issues only, but there are currently no stamp templates defined in the project.");
        [Constant][NotNull]public static string ManageStamps => GetLocalizedString("Manage stamps");

        /// <summary>
        /// The enable and disable confirmations are separate whole-sentence texts, and neither has
        /// a slot.
        /// </summary>
        [Constant][NotNull]public static string ManageStamps_EnableRegularIssuesCreationPopup =>
            GetLocalizedString("Are you sure you wish to enable regular issue creation on this project?");
        [Constant][NotNull]public static string ManageStamps_DisableRegularIssuesCreationPopup =>
            GetLocalizedString("Are you sure you wish to disable regular issue creation on this project?");
        /// <summary>
        /// Members whose names start in lowercase are still ordinary public static getters. Their
        /// casing changes neither how they are read nor how the lookup is called.
        /// </summary>
        [Constant][NotNull]public static string issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject =>
            GetLocalizedString("Issue Tracker cannot be opened while you are not logged in or in the demo project");
        [Constant][NotNull]public static string attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject =>
            GetLocalizedString("Attachments cannot be opened while you are not logged in or in the demo project");
        [Constant][NotNull]public static string issuesAreLockedByAnotherProgram => GetLocalizedString("Issues are locked by another program");
        /// <summary>
        /// The getter name spells out the whole message, and its expression continues on the next
        /// line. The value is still produced on each read, like every other member.
        /// </summary>
        [Constant][NotNull]public static string theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance =>
            GetLocalizedString("The collisions for this project were turned off in the Editor for optimization purposes, so it is not possible to measure any distance.");
        [Constant][NotNull]public static string noIssuesInProject => GetLocalizedString("Currently there are no issues in this project.");
        [Constant][NotNull]public static string createFirstIssue => GetLocalizedString("Create your first issue to start the collaboration.");
        [Constant][NotNull]public static string press_2D_or_3D => GetLocalizedString("Press 2D or 3D button on top to view the project.");

        [Constant][NotNull]public static string Size => GetLocalizedString("Size");
        /// <summary>
        /// {0:0.00} applies a custom numeric format, so the argument prints with exactly two
        /// decimals: 2.5 gives 2.50 and 10 gives 10.00. The argument must be numeric for this to
        /// work, because a string argument does not implement IFormattable and the format is
        /// ignored.
        /// </summary>
        [Constant][NotNull]public static string AttachmentTextSizeIsLimited => GetLocalizedString("Attachment textSize is limited to {0:0.00} Mb");
        [Constant][NotNull]public static string AttachmentWillCloseCauseIssueWasDeleted => GetLocalizedString("Target issue was deleted. Attachments will be closed.");

        /// <summary>
        /// Each text takes a count in {0}. ExportCloudWarning also needs the failing IDs in {1}, so
        /// 2 and "14, 19" give 2 issues weren't exported because of errors (IDs 14, 19).
        /// </summary>
        [Constant][NotNull]public static string NIssueChangesOffline => GetLocalizedString("{0} issue changes are offline");
        [Constant][NotNull]public static string ExportLocalWarning => GetLocalizedString("{0} issues weren't exported because of errors");
        [Constant][NotNull]public static string ExportCloudWarning => GetLocalizedString("{0} issues weren't exported because of errors (IDs {1})");

        /// <summary>
        /// Both slots sit inside escaped double quotes: {0} takes the label to click and {1} takes
        /// the key to hold while dragging.
        /// </summary>
        [Constant][NotNull]public static string CtrlDragToCreateNew2dRulerTip => GetLocalizedString("You can create new ruler either by clicking \"{0}\" or dragging while holding \"{1}\"");

        [Constant][NotNull]public static string FailedToImportXIssuesFromBCFDueToFormatErrors =>
            GetLocalizedString("{0} issues failed to import from BCF due to errors in the format of those issues.");

        [Constant][NotNull]public static string MarkerErrorFailedToCreateIssueX => GetLocalizedString("Failed to create issue \"{0}\"");
        /// <summary>
        /// This takes three arguments in order: ID, title and reason. 42, "Roof" and a reason give
        /// Issue ID 42 "Roof" created with error: followed by the reason.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorOnCreateIdTitleReasonFormat => GetLocalizedString("Issue ID {0} \"{1}\" created with error: {2}");
        /// <summary>
        /// This takes four arguments: action, ID, title and reason. If the action text
        /// MarkerErrorActionApplyXChanges is formatted with 3 first and passed as {0} with 42 and
        /// "Roof", the result starts Failed to apply 3 changes for issue ID 42 "Roof" : before the
        /// reason. The space before the colon is part of the literal.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorOnChangeActionsIdTitleReasonFormat => GetLocalizedString("Failed to {0} for issue ID {1} \"{2}\" : {3}");
        /// <summary>
        /// This returns the literal "some" directly without GetLocalizedString, so it reads the
        /// same under any language setting. Placed in the slot of apply {0} changes, it gives apply
        /// some changes.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorChangesSome => "some";
        [Constant][NotNull]public static string MarkerErrorActionApplyXChanges => GetLocalizedString("apply {0} changes");
        [Constant][NotNull]public static string MarkerErrorActionAddXComments => GetLocalizedString("add {0} comments");
        [Constant][NotNull]public static string MarkerErrorActionAttachXFiles => GetLocalizedString("attach {0} files");
        [Constant][NotNull]public static string MarkerErrorActionSetMarkup => GetLocalizedString("set markup");
        [Constant][NotNull]public static string MarkerErrorActionChangeMarkup => GetLocalizedString("change markup");
        /// <summary>
        /// This takes a field name, so "deadline" gives change deadline. The delete action and the
        /// markup actions have no slot and can be used as the action argument as they are.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorActionChangeFieldnameFormat => GetLocalizedString("change {0}");
        [Constant][NotNull]public static string MarkerErrorActionDeleteIssue => GetLocalizedString("delete");
        /// <summary>
        /// These reason texts have no slots. Each is a full sentence that fits the last argument of
        /// the error formats above.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorReasonWrongParameters =>
            GetLocalizedString("Remote server has rejected the operation because of the incorrect format");
        [Constant][NotNull]public static string MarkerErrorReasonNoSuchMarker =>
            GetLocalizedString("Target issue is not available. It could be deleted or hidden from you.");
        /// <summary>
        /// AccessDeniedReason lacks the MarkerErrorReason prefix but is a slot-free reason text
        /// like the ones around it.
        /// </summary>
        [Constant][NotNull]public static string AccessDeniedReason => GetLocalizedString("You don't have enough rights for that operation");
        [Constant][NotNull]public static string MarkerErrorReasonRequestEntityTooLarge => GetLocalizedString("Attachment exceeded the size limit");
        [Constant][NotNull]public static string MarkerErrorReasonIOError => GetLocalizedString("Failed to read the file from disk");
        /// <summary>
        /// This long literal is split across lines only in the source. It is one string argument
        /// with no \n, so any line breaks on screen come from layout.
        /// </summary>
        [Constant][NotNull]public static string MarkerErrorReasonModificationIgnored =>
            GetLocalizedString(
                "Modification was ignored by the server. This could happen if someone did a change later than you, you recently lost your rights or in some other rare cases.");
        [Constant][NotNull]public static string MarkerErrorReasonModificationExpired => GetLocalizedString("Operations expired - the remote server already has newer data");

        /// <summary>
        /// Like MarkerErrorChangesSome, these two return fixed literals with no lookup, so they
        /// stay the same under any language setting.
        /// </summary>
        [Constant][NotNull]public static string ImportAndSync => "Import and Sync";
        [Constant][NotNull]public static string Visuals => "Visuals";

        [Constant][NotNull]public static string CreateProjectWindowTitle => GetLocalizedString("New project");
        /// <summary>
        /// Several members here and below have their attributes on a separate line. This placement
        /// does not change what the attributes apply to.
        /// </summary>
        [Constant][NotNull]
        public static string UploadToCloudWindowTitle => GetLocalizedString("Publish project");
        [Constant][NotNull]public static string TitleSettings => GetLocalizedString("Settings");
        [Constant][NotNull]public static string CreateTitle => GetLocalizedString("Create");
        [Constant][NotNull]public static string Created => GetLocalizedString("Created");
        [Constant][NotNull]public static string CreatedBy => GetLocalizedString("Created by");
        [Constant][NotNull]public static string Updated => GetLocalizedString("Updated");
        [Constant][NotNull]public static string LastSync => GetLocalizedString("Last Sync");
        
        [Constant][NotNull]public static string UploadOnTheCloudTitle => GetLocalizedString("Upload");
        /// <summary>
        /// Both progress titles take the file name in {0}. Update file and Import new file are
        /// separate texts, so the caller picks one for each file.
        /// </summary>
        [Constant][NotNull]public static string ProgressTitleUpdateFile => GetLocalizedString("Update file {0}");
        [Constant][NotNull]public static string ProgressTitleImportNewFile => GetLocalizedString("Import new file {0}");

        [Constant][NotNull]public static string Title => GetLocalizedString("Title");
        [Constant][NotNull]public static string Owner => GetLocalizedString("Owner");
        [Constant][NotNull]public static string Thumbnail => GetLocalizedString("Thumbnail");
        [Constant][NotNull]public static string Invite => GetLocalizedString("Invite");
        [Constant][NotNull]public static string CanEdit => GetLocalizedString("Can edit");
        [Constant][NotNull]public static string CanView => GetLocalizedString("Can view");
        /// <summary>
        /// Members takes one count and MembersOf takes two: 5 and 12 give 5 of 12 members.
        /// </summary>
        [Constant][NotNull]public static string Members => GetLocalizedString("{0} members");
        [Constant][NotNull]public static string MembersOf => GetLocalizedString("{0} of {1} members");

        [Constant][NotNull]public static string LoadingTheListOfProjectText => GetLocalizedString("Loading the list of projects...");

        /// <summary>
        /// The edit-rights description contains \n, so it spans two lines where newlines are
        /// rendered. The view-rights description has none.
        /// </summary>
        [Constant][NotNull]public static string ThePersonCanViewProjectAndPlaceMarkers => GetLocalizedString("The person can view the project and create new issues");
        [Constant][NotNull]public static string ThePersonCanEditProjectAndPlaceMarkers => GetLocalizedString("The person can modify the project, administrate issues\nand invite new users");

        [Constant][NotNull]public static string SettingsTransferFailedToLoadProjectList => GetLocalizedString("Failed to load project list");
        [Constant][NotNull]
        public static string SettingsTransferLoadedProjectListIsEmpty =>
            GetLocalizedString("You don't have any Evvirel project from which you can import the settings.");
        [Constant][NotNull]public static string SettingsTransferSelectProject => GetLocalizedString("Select project");
        /// <summary>
        /// The slot takes the number of selected projects: 3 gives 3 projects selected.
        /// </summary>
        [Constant][NotNull]public static string SettingsTransferSelectedProjectsCount => GetLocalizedString("{0} projects selected");

        [Constant][NotNull]public static string SettingsTransferFailedToLoadRights => GetLocalizedString("Failed to determine project rights");
        /// <summary>
        /// None of these settings-transfer failure texts take arguments, so each is shown as it is,
        /// and UnknownError is slot-free too.
        /// </summary>
        [Constant][NotNull]public static string SettingsTransferFailedRightsChangedDuringOP => GetLocalizedString("Your rights changed during the operation. The options were updated according to the relevant rights. Please review the updated configuration and try again.");
        [Constant][NotNull]public static string SettingsTransferFailedServerError => GetLocalizedString("Validation request failed due to server error");
        [Constant][NotNull]public static string SettingsTransferFailedNetworkError => GetLocalizedString("Validation request failed due to network error");
        [Constant][NotNull]public static string SettingsTransferReviewUpdatedOptions => GetLocalizedString("Review updated options");
        [Constant][NotNull]public static string UnknownError => GetLocalizedString("Unknown error");

        /// <summary>
        /// The rights messages come in Project and Projects pairs, whose texts differ only in
        /// target project versus target projects. The caller picks one by the number of targets.
        /// </summary>
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedAdminRightsOnProject =>
            GetLocalizedString("You must have admin rights on the target project");
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedAdminRightsOnProjects =>
            GetLocalizedString("You must have admin rights on the target projects");
        /// <summary>
        /// The license variants add a second sentence. The plural version says current project and
        /// all target projects, so it is not just the singular text with an s added.
        /// </summary>
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject =>
            GetLocalizedString("You must have admin rights on the target project. Both projects should be hosted under the same license");
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects =>
            GetLocalizedString("You must have admin rights on the target projects. Current project and all target projects must be hosted under the same license");
        
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject =>
            GetLocalizedString("You must have a right to manage shared issue filter presets on the target project");
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects =>
            GetLocalizedString("You must have a right to manage shared issue filter presets on the target projects");
        
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedCreateTagRightsOnProject =>
            GetLocalizedString("You must have a right to create new tags on the target project");
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedCreateTagRightsOnProjects =>
            GetLocalizedString("You must have a right to create new tags on the target projects");
        
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject =>
            GetLocalizedString("You must have a right to manage stamp templates on the target project");
        [Constant][NotNull]
        public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects =>
            GetLocalizedString("You must have a right to manage stamp templates on the target projects");


        /// <summary>
        /// Each export-restriction text has one | between what is withheld and why. The character
        /// is inside the literal, so it passes to GetLocalizedString as it is, and no code here
        /// splits on it.
        /// </summary>
        [Constant][NotNull]
        public static string SettingsExportUsersRestrictedNeedAdminRights =>
            GetLocalizedString("Users and user permissions won't be exported to the projects|because you don't have admin rights on them or they are not hosted under the same license as current project");
        [Constant][NotNull]
        public static string SettingsExportFiltersRestrictedNeedRights =>
            GetLocalizedString("Shared issue filters won't be exported to the projects|because you don't have enough rights to manage shared issue filter presets on them");
        [Constant][NotNull]
        public static string SettingsExportTagsRestrictedNeedRights =>
            GetLocalizedString("Issue tags won't be exported to the projects|because you don't have enough rights to create new tags on them");
        [Constant][NotNull]
        public static string SettingsExportStampsRestrictedNeedRights =>
            GetLocalizedString("Stamp templates won't be exported to the projects|because you don't have enough rights to manage stamp templates on them");
        [Constant][NotNull]
        public static string SettingsExportDashboardsRestrictedNeedAdminRights =>
            GetLocalizedString("Dashboards won't be exported to the projects|because you don't have admin rights on them");
        /// <summary>
        /// The Limited texts say that only part is exported, while the Restricted texts above say
        /// that nothing is. The reports and dashboards texts follow the same pattern.
        /// </summary>
        [Constant][NotNull]
        public static string SettingsExportReportsLimitedNeedRightsOnProjects =>
            GetLocalizedString("Only your own reports will be exported to the projects|because you don't have admin rights on them");
        /// <summary>
        /// The import and export versions are separate texts that differ only in the verb, and
        /// neither has a | or a slot.
        /// </summary>
        [Constant][NotNull]
        public static string SettingsImportReportsLimitedNeedAllRights =>
            GetLocalizedString("The reports that are not visible to you will not be imported. To import all project reports, you must have admin rights on the source project.");
        [Constant][NotNull]
        public static string SettingsExportReportsLimitedNeedAllRights =>
            GetLocalizedString("The reports that are not visible to you will not be exported. To export all project reports, you must have admin rights on the source project.");

        [Constant][NotNull]
        public static string SettingsExportDashboardsLimitedNeedRightsOnProjects =>
            GetLocalizedString("Only your own dashboards will be exported to the projects|because you don't have admin rights on them");
        [Constant][NotNull]
        public static string SettingsImportDashboardsLimitedNeedAllRights =>
            GetLocalizedString("The dashboards that are not visible to you will not be imported. To import all project dashboards, you must have admin rights on the source project.");
        [Constant][NotNull]
        public static string SettingsExportDashboardsLimitedNeedAllRights =>
            GetLocalizedString("The dashboards that are not visible to you will not be exported. To export all project dashboards, you must have admin rights on the source project.");
        /// <summary>
        /// The slot takes the remaining count: 7 gives and 7 others... The ellipsis is three
        /// periods in the literal, not a single character.
        /// </summary>
        [Constant][NotNull]public static string AndNOthers => GetLocalizedString("and {0} others...");

        [Constant][NotNull]public static string FailedToGetUserLicenseTeam => GetLocalizedString("Failed to get user license team {0}");
        [Constant][NotNull]public static string DirectoryIsNotANetworkPath => GetLocalizedString("Directory '{0}' is not a network path");
        [Constant][NotNull]public static string CantCreateNewProject => GetLocalizedString("Can't create new project");
        /// <summary>
        /// Both texts begin with a space and have no slot, so text joined in front needs no
        /// separator: 5 joined in front gives 5 changes applied. The error text ends with a colon
        /// and a space, so the error message follows it directly.
        /// </summary>
        [Constant][NotNull]public static string ChangesApplied => GetLocalizedString(" changes applied");
        [Constant][NotNull]public static string ChangesFailedWithError => GetLocalizedString(" changes failed with error: ");
        /// <summary>
        /// The slot puts the rejected image type inside single quotes, and \n moves the file-type
        /// hint to a second line.
        /// </summary>
        [Constant][NotNull]public static string WrongImageType => GetLocalizedString("Error: Wrong image type'{0}'.\nSelect *.jpg or *.png");
        [Constant][NotNull]public static string ChangeWorkingFolder => GetLocalizedString("Moving projects to the new working folder...");
        
        [Constant][NotNull]public static string DorviLinNotActive => GetLocalizedString("Can't change working folder: Evvirel Service is not active.");
        [Constant][NotNull]public static string PathNotValid => GetLocalizedString("Specified path is not valid!");
        [Constant][NotNull]public static string PathNotEmpty => GetLocalizedString("The target folder is not empty! Please specify a path to an empty folder.");
        /// <summary>
        /// The limit of 120 is written into the literal, not passed as an argument, so a different
        /// limit also needs this text changed.
        /// </summary>
        [Constant][NotNull]public static string PathVeryLong => GetLocalizedString("Specified path is too long! The number of characters in the path must not exceed 120.");
        [Constant][NotNull]public static string PathIsRoot => GetLocalizedString("Please specify a folder to store your working folder!");
        /// <summary>
        /// These path messages have no slots, and each states one reason a folder is rejected.
        /// </summary>
        [Constant][NotNull]public static string PathIncludePreviousPath => GetLocalizedString("The old working folder cannot be a parent folder of the new working folder!");
        [Constant][NotNull]public static string PathIsNetworkPath => GetLocalizedString("Working folder can't be stored in a network location");
        [Constant][NotNull]public static string EvvirelComponetsActive => GetLocalizedString("One of Evvirel components is busy. Make sure export to Evvirel is not running at the moment.");
        
        /// <summary>
        /// The single slot sits between two sentences with no spaces around it, so the caller's
        /// argument alone separates them. string.Format(text, " ") would join them with one space.
        /// </summary>
        [Constant][NotNull]
        public static string CadNotConnectedForSwitchback3DFormat => GetLocalizedString("Currently Evvirel is not connected to an authoring tool. To establish the connection, you should open target authoring tool and activate Issue Tracker from Evvirel 5 ribbon. After that you can use switchback from Evvirel to that authoring tool.{0}Switchback is supported for Revit, Navisworks, AutoCAD, Civil 3D, ArchiCAD, Tekla, Vectorworks, MicroStation.");
        /// <summary>
        /// SwitchbackToFormat takes the target application's name in {0}, while Switchback is the
        /// bare label with no slot.
        /// </summary>
        [Constant][NotNull]public static string SwitchbackToFormat => GetLocalizedString("Switchback to {0}");
        [Constant][NotNull]public static string Switchback => GetLocalizedString("Switchback");

        /// <summary>
        /// The resolution warning and its two button texts are three separate slot-free properties.
        /// </summary>
        [Constant][NotNull]public static string ChatAttachWarningAboutResolution => GetLocalizedString("Adding a markup will decrease the final resolution of the image to the size of Evvirel window. You may want to maximize Evvirel window prior to using this feature. Do you wish to proceed now?");
        [Constant][NotNull]public static string ChatAttachWarningProceed => GetLocalizedString("Proceed");
        [Constant][NotNull]public static string ChatAttachWarningDontRemind => GetLocalizedString("Don't remind me again");
        
        [Constant][NotNull]public static string AP_NoSelectedItems => GetLocalizedString("You don't have any scene object selected");
        /// <summary>
        /// The &lt;b&gt; tags are inside the literal, so the search-set name in {0} shows bold only
        /// where the text component parses rich-text tags.
        /// </summary>
        [Constant][NotNull]public static string AP_SearchSetWin_SearchSetName => GetLocalizedString("Search set \"<b>{0}</b>\"");
        /// <summary>
        /// The slot takes a date. If a DateTime is passed with no format string, string.Format
        /// writes it in the current culture's default date and time format.
        /// </summary>
        [Constant][NotNull]public static string AP_SearchSetWin_SearchSetDate => GetLocalizedString("Conditions as of {0}");
        [Constant][NotNull]public static string AP_SaveAsViewpoint_InEditMode => GetLocalizedString("You have unapplied appearance changes. Do you wish to apply them and create new viewpoint?");
        
        [Constant][NotNull]public static string AP_TestSelection => GetLocalizedString("Test selection");

        /// <summary>
        /// Each conversion label starting with To uses the same words as one of the source labels
        /// below, such as To search set and Search set.
        /// </summary>
        [Constant][NotNull]public static string AP_ToPropertyCondition => GetLocalizedString("To property condition");
        [Constant][NotNull]public static string AP_ToCurrentSelection => GetLocalizedString("To current selection");
        [Constant][NotNull]public static string AP_ToSearchSet => GetLocalizedString("To search set");

        [Constant][NotNull]public static string AP_CurrentSelection => GetLocalizedString("Current selection");
        [Constant][NotNull]public static string AP_SearchSet => GetLocalizedString("Search set");
        [Constant][NotNull]public static string AP_PropertyCondition => GetLocalizedString("Property condition");
        [Constant][NotNull]public static string AP_ApperanceTemplate => GetLocalizedString("Appearance template");
    }
}
