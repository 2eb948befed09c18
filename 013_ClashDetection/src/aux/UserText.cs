/*
 * Supplies user-facing message text as static read-only string properties of a partial class. Most
 * getters pass an English sentence or a key constant to GetLocalizedString and return its result,
 * re-evaluated on every read, since nothing is cached here. Many results are composite format
 * strings with numbered placeholders that callers fill through string.Format, so each caller must
 * pass enough arguments to cover the highest index used. A few properties return date patterns,
 * version strings or titles directly and skip GetLocalizedString, so their text is the same in
 * every language. versionShort derives its value from versionFull through shortVertionRegex, so
 * those two members have to stay consistent with each other.
 */
using System.Text.RegularExpressions;

namespace aux
{
	public static partial class UserText
	{
		/// <summary>
		/// The English literal is the exact argument GetLocalizedString receives, so rewording it
		/// changes the lookup as well as the wording; {0} takes whatever the caller formats in, for
		/// example "Unable to delete Plan!" for the argument "Plan".
		/// </summary>
		public static string CantDeleteItem
		{
			get
			{
				return GetLocalizedString("Unable to delete {0}!");
			}
		}

		public static string CantArchiveItem
		{
			get
			{
				return GetLocalizedString("Unable to archive {0}!");
			}
		}

		/// <summary>
		/// Two placeholders mean string.Format needs at least two arguments, and passing one throws
		/// FormatException; with the English text, ("A1", "denied") gives "Unable to delete sheet
		/// A1! Result: denied".
		/// </summary>
		public static string CantDeleteSheet
		{
			get
			{
				return GetLocalizedString("Unable to delete sheet {0}! Result: {1}");
			}
		}

		public static string reallyDelete
		{
			get
			{
				return GetLocalizedString("Delete? Are you sure?");
			}
		}

		public static string reallyArchive
		{
			get
			{
				return GetLocalizedString("The project will be archived on the cloud and removed from this device. It can be restored later through Evvirel Workspace. Are you sure you want to archive this project now?");
			}
		}

		/// <summary>
		/// {0} receives the count, so formatting with 4 yields "Delete 4 items? Are you sure?" in
		/// English; with no argument at all, string.Format throws FormatException.
		/// </summary>
		public static string reallyDeleteGroup
		{
			get
			{
				return GetLocalizedString("Delete {0} items? Are you sure?");
			}
		}

		public static string reallyClearCache
		{
			get
			{
				// The two \n escapes leave an empty line between the warning paragraph and the
				// closing question; the text has no placeholders, so it can be shown without
				// formatting.
				return GetLocalizedString("If you clear the cache of the project, all project files will be wiped from your device. All unsynced changes/issues and export scheduler settings of the project will be lost. Next time you open this project in Evvirel, project files will be re-downloaded.\n\nAre you sure you want to clear the cache now?");
			}
		}

		public static string reallyUnsubscribe
		{
			get
			{
				return GetLocalizedString("The project will be removed from your cloud gallery. You will not be able to open the project unless owner shares it with you again. Do you want to unsubscribe from this project?");
			}
		}

		public static string cantUnsubscribe
		{
			get
			{
				return GetLocalizedString("Unable to unsubscribe from {0}!");
			}
		}

		public static string cantClearCache
		{
			get
			{
				return GetLocalizedString("Unable to clear cache {0}!");
			}
		}

		/// <summary>
		/// This getter returns a single word with no placeholder, so it is used as is, unlike
		/// reallyDelete, which holds a full question.
		/// </summary>
		public static string reallyDeleteWnd
		{
			get
			{
				return GetLocalizedString("Delete");
			}
		}

		public static string reallyOverwrite
		{
			get
			{
				return GetLocalizedString("Overwrite? Are you sure?");
			}
		}

		public static string reallyOverwriteWnd
		{
			get
			{
				return GetLocalizedString("Overwrite");
			}
		}

		public static string projectDlgFilterName
		{
			get
			{
				return GetLocalizedString("Evvirel project");
			}
		}

		public static string jpgFilterName
		{
			get
			{
				return GetLocalizedString("JPG files");
			}
		}

		public static string marker_UNKNOWN_USER_NAME
		{
			get
			{
				return GetLocalizedString("unknown");
			}
		}

		public static string marker_DELETE_QUASTION
		{
			get
			{
				return GetLocalizedString("Are you sure you want to delete selected marker?");
			}
		}

		public static string ApplicationQuit
		{
			get
			{
				return GetLocalizedString("Are you sure you want to quit?");
			}
		}

		public static string updater_UpdateAvailable
		{
			get
			{
				return GetLocalizedString("New version of the Evvirel Viewer available for installation. Would you like to download it now?");
			}
		}

		public static string updater_UpdateAvailableShort
		{
			get
			{
				return GetLocalizedString("New version available");
			}
		}

		/// <summary>
		/// Three placeholders take three values in order, and {2} is wrapped in literal single
		/// quotes, so ("Name", "role", "Site") gives "You are logged in as Name (role). The project
		/// 'Site' will be closed!".
		/// </summary>
		public static string UnloadWhileLogoutConfirmation
		{
			get
			{
				return GetLocalizedString("You are logged in as {0} ({1}). The project '{2}' will be closed!");
			}
		}

		/// <summary>
		/// This has the same first sentence as UnloadWhileLogoutConfirmation but only {0} and {1},
		/// so a caller may pass three arguments here too, because string.Format ignores extra
		/// arguments that no placeholder uses.
		/// </summary>
		public static string LogoutConfirmation
		{
			get
			{
				return GetLocalizedString("You are logged in as {0} ({1}).");
			}
		}
		public static string screenShotSaved
		{
			get
			{
				// The \" escapes put literal double quotes around the value, so "shot1" formats as
				// Screenshot "shot1" saved in your project.
				return GetLocalizedString("Screenshot \"{0}\" saved in your project");
			}
		}

		public static string exportScreenShot
		{
			get
			{
				return GetLocalizedString("Export Screenshot");
			}
		}
		public static string ExportScreenShotCompleted
		{
			get
			{
				return GetLocalizedString("Screenshot \"{0}\" saved");
			}
		}

		public static string ExportAttachmentCompleted
		{
			get
			{
				return GetLocalizedString("Attachment \"{0}\" saved");
			}
		}

		/// <summary>
		/// The date and time pattern properties return their text directly, without
		/// GetLocalizedString, so the layout stays the same whatever language the other strings
		/// use.
		/// </summary>
		public static string dateFormating
		{
			get
			{
				// Argument 0 is used twice with two different custom patterns, so one DateTime
				// produces two-digit day, month and four-digit year joined by dots, then 24-hour
				// time with seconds. In .NET custom formats each ':' is the culture's time
				// separator placeholder rather than a literal colon.
				return "{0:dd.MM.yyyy} {0:HH:mm:ss}";
			}
		}

		public static string shortDateFormating
		{
			get
			{
				// MMMM writes the full month name, which comes from the format provider the caller
				// uses with string.Format, not from GetLocalizedString.
				return "{0:dd MMMM yyyy}";
			}
		}

		public static string shortTimeFormating
		{
			get
			{
				// HH is the 24-hour clock with a leading zero, so only hours and minutes appear,
				// again separated by the culture's time separator.
				return "{0:HH:mm}";
			}
		}

		/// <summary>
		/// The version-style values below are plain literals returned unchanged; none of them goes
		/// through GetLocalizedString.
		/// </summary>
		public static string helpVersion
		{
			get
			{
				return "4.0";
			}
		}

		public static string tutorialVersion
		{
			get
			{
				return "3.5";
			}
		}

		public static string versionFull
		{
			get
			{
				// versionShort runs shortVertionRegex over this exact text, including the trailing
				// dot, so changing its shape can stop the match and make versionShort return this
				// whole string instead.
				return "5.9.1.";
			}
		}

		public static string CouldntFillTheFollowingFields
		{
			get
			{
				// The text ends with a colon and a space and has no placeholder, so any list of
				// fields has to be appended by the caller rather than formatted in.
				return GetLocalizedString("Couldn't fill the following field(s): ");
			}
		}

		public static string versionShort
		{
			get
			{
				// The match is computed from versionFull on each read, so the result always
				// follows the current literal there.
				Match m = shortVertionRegex.Match(versionFull);
				// On success, Match.Result expands "${versionShort}" to the text captured by the
				// group of that name in shortVertionRegex, which means the pattern has to define a
				// group with exactly that name.
				if (m.Success)
					return m.Result("${versionShort}");
				// The fallback returns versionFull unchanged, so with the current literal, a
				// failed match yields "5.9.1." with its trailing dot.
				return versionFull;
			}
		}

		public static string version
		{
			get
			{
				// The two slots take the version first and the build second, and the literal is
				// returned without localization.
				return "{0} (build {1})";
			}
		}

		public static string selectDropDownListItem
		{
			get
			{
				return GetLocalizedString("Select ...");
			}
		}

		public static string resetSettingsConfirmation
		{
			get
			{
				// {0} sits at the start of the sentence, so the value the caller passes becomes
				// its first word.
				return GetLocalizedString("{0} settings in the program will be reset to default values. Current settings will be lost. Do you want to proceed?");
			}
		}

		public static string progressBarProjectLoading
		{
			get
			{
				// {0,-3} left-aligns the argument and pads it with spaces to at least three
				// characters without ever truncating it, so "7" gives "Loading 7  " and "100"
				// gives "Loading 100".
				return GetLocalizedString("Loading {0,-3}");
			}
		}

		public static string progressBarProjectDownloading
		{
			get
			{
				// {0} comes before {1}, so the position goes first and the total second; for
				// example (2, 5) gives "Downloading model: 2 of 5".
				return GetLocalizedString("Downloading model: {0} of {1}");
			}
		}

		public static string progressBarMarkersDownloading
		{
			get
			{
				return GetLocalizedString("Downloading issues {0}");
			}
		}

		public static string progressBarPrepare
		{
			get
			{
				// This returns the same text as progressBarProjectPrepareCommit, so both getters
				// pass an identical argument to GetLocalizedString and get the same {0,-3}
				// padding.
				return GetLocalizedString("Preparing {0,-3}");
			}
		}

		public static string progressBarProjectUpdate
		{
			get
			{
				return GetLocalizedString("Downloading content: {0} of {1}");
			}
		}

		public static string progressBarProjectUpdateItems
		{
			get
			{
				return GetLocalizedString("Uploading content");
			}
		}

		public static string progressBarProjectPrepareCommit
		{
			get
			{
				// This is the same literal as progressBarPrepare, so the two properties cannot
				// show different text unless one literal is changed.
				return GetLocalizedString("Preparing {0,-3}");
			}
		}

		public static string progressBarProjectCommit
		{
			get
			{
				return GetLocalizedString("Uploading content: {0} of {1}");
			}
		}

		public static string CalculatingXofY
		{
			get
			{
				// This uses the same position/total order as the download and upload counters,
				// e.g. (3, 10) gives "Calculating: 3 of 10".
				return GetLocalizedString("Calculating: {0} of {1}");
			}
		}

		public static string progressBarUploadingIssues
		{
			get
			{
				return GetLocalizedString("Uploading Issues");
			}
		}

		public static string ProjectTitleAndVersion
		{
			get
			{
				// {0} takes the title and {1} the value shown after the word "version" in
				// parentheses.
				return GetLocalizedString("{0} (version {1})");
			}
		}

		public static string CantCreateIssueFromCad
		{
			get
			{
				return GetLocalizedString("You don't have enough rights to create an issue in the project {0}.");
			}
		}

		public static string typeIssueTitleHere
		{
			get
			{
				return GetLocalizedString("Type issue title here");
			}
		}

		public static string InstructionPositionPivots
		{
			get
			{
				// {0} and {1} bracket the key combination, so the caller supplies whatever goes
				// before and after it; passing two empty strings gives the plain sentence "Ctrl +
				// Drag pivot point to move it along the sheet".
				return GetLocalizedString("{0}Ctrl + Drag{1} pivot point to move it along the sheet");
			}
		}

		public static string InstructionPositionSheet
		{
			get
			{
				// This follows the same bracketing rule as InstructionPositionPivots, and needs
				// two arguments even when both are empty.
				return GetLocalizedString("{0}Drag{1} pivot points to position the sheet");
			}
		}

		public static string specifyDifferentPath
		{
			get
			{
				return GetLocalizedString("Specify different path");
			}
		}

		public static string copySuffix
		{
			get
			{
				// The argument is an identifier-style string rather than a sentence, and whatever
				// GetLocalizedString returns for it is passed back unchanged.
				return GetLocalizedString("Copy_suffix");
			}
		}
		public static string openLocalCopy
		{
			get
			{
				return GetLocalizedString("Open local copy");
			}
		}
		public static string deleteLocalCopy
		{
			get
			{
				return GetLocalizedString("Delete local copy");
			}
		}

		public static string TryAgain
		{
			get
			{
				return GetLocalizedString("Try Again");
			}
		}
		public static string makeLocalAndOpen
		{
			get
			{
				return GetLocalizedString("Make local copy and open");
			}
		}
		public static string Cloud
		{
			get
			{
				return GetLocalizedString("Cloud");
			}
		}

		public static string Offline
		{
			get
			{
				return GetLocalizedString("Offline");
			}
		}

		public static string Local
		{
			get
			{
				return GetLocalizedString("Local");
			}
		}

		public static string Archived
		{
			get
			{
				return GetLocalizedString("Archived");
			}
		}

		public static string Suspended
		{
			get
			{
				return GetLocalizedString("Suspended");
			}
		}

		public static string SharedLocation
		{
			get
			{
				return GetLocalizedString("Shared location");
			}
		}

		public static string WasUpdated
		{
			get
			{
				return GetLocalizedString("Update available");
			}
		}
		public static string InvitationTooltip
		{
			get
			{
				// The \n puts the quoted value on its own line; {0} fills the first line and {1}
				// sits between the literal single quotes on the second.
				return GetLocalizedString("{0} wants to share the project named\n'{1}' with you");
			}
		}
		public static string XDocuments
		{
			// The literal has two spaces after {0}, and both are kept in the formatted output, so
			// 3 gives "3  Documents".
			get
			{ return GetLocalizedString("{0}  Documents"); }
		}

		public static string XFolders
		{
			get
			{ return GetLocalizedString("{0}  Folders"); }
		}
		public static string FolderInfo
		{
			get
			{ return GetLocalizedString("folder info"); }
		}
		public static string Document
		{
			get
			{ return GetLocalizedString("document"); }
		}
		/// <summary>
		/// The next four getters return their literals directly, so this text is not passed to
		/// GetLocalizedString and stays in English whatever the language.
		/// </summary>
		public static string NavigationTutorialForTabletsTitle
		{
			get { return "Watch how to navigate in Evvirel before get started"; }
		}
		public static string NavigationTutorialTitle
		{
			get { return "Choose your Navigation mode to get started"; }
		}
		public static string CtrlToMoveBackfaceFormat
		{
			// This uses the same {0}/{1} bracketing as InstructionPositionPivots, but without
			// localization.
			get { return "{0}Ctrl{1} to move backface"; }
		}
		public static string MoveBackface
		{
			get
			{ return "Move backface"; }
		}

		public static string ExportVideoCompleted
		{
			get { return GetLocalizedString("Video \"{0}\" saved"); }
		}

		public static string CantExportItem
		{
			get { return GetLocalizedString("ERROR: Unable to export: {0}"); }
		}

		public static string CantDownloadVideo
		{
			get { return GetLocalizedString("Unable to download video: {0}"); }
		}

		public static string videoSaved
		{
			get { return GetLocalizedString("Video \"{0}\" saved in your project"); }
		}

		public static string ExportCompleteWnd
		{
			get { return GetLocalizedString("Save"); }
		}
		public static string multiChangesAppliedLocal
		{
			// {0} is the count of issues the change touched, e.g. 5 gives "Changes have been
			// applied to 5 selected issues".
			get { return GetLocalizedString("Changes have been applied to {0} selected issues"); }
		}

		public static string multiChangesAppliedCloud
		{
			get
			{
				// This has one placeholder for the number of issues; the text describes queued
				// work, not finished work.
				return GetLocalizedString("Changes have been sent to the upload queue. {0} issues will be modified.");
			}
		}

		public static string noMatchesMessage
		{
			get
			{
				return GetLocalizedString("No Matches Found");
			}
		}
		public static string nobodyInvitedMessage
		{
			get
			{
				return GetLocalizedString("Nobody is invited to this project");
			}
		}
		public static string everyoneOfflineMessage
		{
			get
			{
				return GetLocalizedString("Other project team members are offline");
			}
		}
		public static string noConnectionToServiceMessage
		{
			get { return GetLocalizedString("Unable to reach camera share service, please check internet connection"); }
		}
		/// <summary>
		/// {0} and {1} are joined by a single space ahead of the sentence, so both values are
		/// needed and neither may be left out without a FormatException.
		/// </summary>
		public static string CollaborationRequestTojoin
		{
			get { return GetLocalizedString("{0} {1} invites you to follow his/her camera. Would you like to join?"); }
		}
		public static string CollaborationRequestCameraControll
		{
			// This has the same two leading placeholders as CollaborationRequestTojoin, filled in
			// the same order.
			get { return GetLocalizedString("{0} {1} requests camera control"); }
		}

		public static string CollaborationSwitchToAnotherSession
		{
			get { return GetLocalizedString("Are you sure you want to switch to another session?"); }
		}
		public static string OnlineUserCount
		{
			// The count goes before the word "online", e.g. 2 gives "2 online".
			get
			{ return GetLocalizedString("{0} online"); }
		}
		public static string BreakProgress
		{
			get
			{ return GetLocalizedString("Are you sure you want to cancel current operation?"); }
		}

		public static string ErrorWhileLoadingSheets
		{
			get { return GetLocalizedString("Error happened while opening sheet."); }
		}
		public static string WrongCloudServer
		{
			// {0} sits inside literal single quotes, so the server text is shown quoted in the
			// error.
			get { return GetLocalizedString("Error: Server '{0}' is not a valid Evvirel server or is unreachable at the moment"); }
		}
		public static string EvvirelServerIsDown
		{
			get { return GetLocalizedString("Evvirel server is unreachable at the moment"); }
		}
		public static string AccessDeniedConvert
		{
			get { return GetLocalizedString("You have no rights to convert this project"); }
		}

		public static string No_VR_Rights
		{
			get { return GetLocalizedString("You must have a valid license in order to use Oculus Rift with Evvirel. Please visit our online store for more information."); }
		}

		public static string VR_DisabledOffline
		{
			get { return GetLocalizedString("Can't validate your license while in offline. Oculus Rfit won't be launched."); }
		}
		public static string RestartToActivateVR
		{
			get { return GetLocalizedString("Oculus Rift module is currently turned off. Please restart Evvirel for use with Oculus."); }
		}
		public static string YouDdontHaveAValidEvvirelLicense
		{
			get { return GetLocalizedString("You don't have a valid Evvirel license."); }
		}
		public static string NoEditCloudProjectIfOffline
		{
			get { return GetLocalizedString("Can't launch editor on a cloud or shared location project while offline"); }
		}
		public static string ErrorProjectIsLocked
		{
			get { return GetLocalizedString("Cannot perform the operation because the project is locked by another Evvirel component. Please make sure no other Evvirel component is running before you proceed."); }
		}

		public static string ErrorEditorIsBusy
		{
			get { return GetLocalizedString("Cannot launch the Evvirel Editor because it is busy by another Evvirel component. Please make sure no other Evvirel component is running before you proceed."); }
		}

		public static string MessagesQueueEmpty
		{
			get { return GetLocalizedString("The log is empty"); }
		}
		/// <summary>
		/// The English text matches NoMatchesFound exactly, but noMatchesMessage differs in letter
		/// case, so the three are separate arguments to GetLocalizedString.
		/// </summary>
		public static string MessagesQueueAllElementsFilteredOut
		{
			get { return GetLocalizedString("No matches found"); }
		}

		/// <summary>
		/// The argument is the PrimaryLocaleKey constant rather than inline text, so the displayed
		/// text depends entirely on that constant's value.
		/// </summary>
		public static string Primary
		{
			get
			{ return GetLocalizedString(PrimaryLocaleKey); }
		}

		/// <summary>
		/// This works like Primary but reads SecondaryLocaleKey.
		/// </summary>
		public static string Secondary
		{
			get
			{ return GetLocalizedString(SecondaryLocaleKey); }
		}

		public static string UnreadFirst
		{
			get { return GetLocalizedString("Unread first"); }
		}
		public static string NoSlope
		{
			get { return GetLocalizedString("[No Slope]"); }
		}

		public static string Integrations
		{
			get { return GetLocalizedString("Integrations"); }
		}

		/// <summary>
		/// {0} names the target after "Login to", e.g. "Docs" gives "Login to Docs".
		/// </summary>
		public static string LoginToX
		{
			get { return GetLocalizedString("Login to {0}"); }
		}

		public static string Detach
		{
			get { return GetLocalizedString("Detach"); }
		}

		public static string Disconnect
		{
			get { return GetLocalizedString("Disconnect"); }
		}

		public static string ProjectIntegrations
		{
			get { return GetLocalizedString("Project Integrations"); }
		}


		public static string OpenFileCache
		{
			get { return GetLocalizedString("Open Cache"); }
		}

		public static string NoInternetConnection
		{
			get { return GetLocalizedString("No internet connection"); }
		}

		public static string UnexpectedErrorSimple
		{
			get { return GetLocalizedString("Unexpected error"); }
		}

		public static string UnexpectedErrorFormat
		{
			// This is the formatted counterpart of UnexpectedErrorSimple; use it only when there
			// is a detail to pass, since string.Format requires an argument for {0}.
			get { return GetLocalizedString("Unexpected error: {0}"); }
		}
		public static string NetworkErrorSimple
		{
			get { return GetLocalizedString("Network error"); }
		}

		public static string NetworkErrorFormat
		{
			// This pairs with NetworkErrorSimple in the same way: one placeholder, filled with the
			// detail text.
			get { return GetLocalizedString("Network error: {0}"); }
		}

		public static string SheetBodyNullSimple
		{
			get { return GetLocalizedString("Sheet is currently empty"); }
		}

		public static string SheetBodyNullFormat
		{
			// The value is placed between literal double quotes, e.g. "S1" gives Sheet "S1" is
			// currently empty.
			get { return GetLocalizedString("Sheet \"{0}\" is currently empty"); }
		}

		public static string DownloadingDocs
		{
			get { return GetLocalizedString("Downloading documents"); }
		}

		public static string Detaching2dFromDocs
		{
			get { return GetLocalizedString("Detaching 2D sheets from Docs"); }
		}

		public static string AttachCDEMultiOpDescription
		{
			get { return GetLocalizedString("Select documents to attach"); }
		}

		public static string SheetOverlaysWillBeLostFormat
		{
			// The sentence begins with {0}, so the caller's value becomes its subject.
			get { return GetLocalizedString("{0} has different source and destination aspect ratio, all 3D overlays will be removed"); }
		}


		public static string ToSheet2DCDEMultiOpDescription
		{
			get { return GetLocalizedString("Select single-page documents to be sent to 2D as sheets"); }
		}

		public static string MAOCDEMultiOpDescription
		{
			get { return GetLocalizedString("Select files and folders that you wish to be kept on your device and be available when offline"); }
		}

		public static string XItemsFormat
		{
			get { return GetLocalizedString("{0} items"); }
		}

		public static string XSelectedFormat
		{
			get { return GetLocalizedString("{0} selected"); }
		}
		public static string Selected_0_1_Total_2_Format
		{
			// {1} sits between the selected count and the word "Total" with no spaces around it,
			// so the caller passes the separator itself; (3, " / ", 10) gives "Selected 3 / Total
			// 10".
			get { return GetLocalizedString("Selected {0}{1}Total {2}"); }
		}

		public static string Total_0_Format
		{
			// This is the same total wording as the tail of Selected_0_1_Total_2_Format, but takes
			// one argument.
			get { return GetLocalizedString("Total {0}"); }
		}

		public static string XEnabledYDisabledFormat
		{
			// The first argument is the enabled count and the second the disabled count, e.g. (4,
			// 1) gives "4 items enabled, 1 items disabled".
			get { return GetLocalizedString("{0} items enabled, {1} items disabled"); }
		}
		public static string XCDEDocsInvalidForSheets
		{
			// {0} is the count that comes first in the sentence, e.g. 2 gives "2 of selected
			// documents are not valid...".
			get { return GetLocalizedString("{0} of selected documents are not valid PDF/DWFX files or have multiple pages and therefore will not be sent to 2D"); }
		}

		public static string NoneCDEDocsValidForSheets
		{
			get { return GetLocalizedString("None of selected documents can be sent to 2D due to errors. The operation will now end."); }
		}

		public static string CDEMAOChangedInformationFormat
		{
			// {0} appears twice, both times inside literal double quotes, so a single argument
			// fills both places with the same action name.
			get { return GetLocalizedString("Offline availability status of documents was updated. Selected documents will be downloaded/updated on this device each time you perform \"{0}\" action. It can be found in the project gallery or in the project menu. Make sure to use \"{0}\" each time before you go offline to keep the documents up to date."); }
		}

		public static string DownloadForField
		{
			get { return GetLocalizedString("Download for field"); }
		}

		public static string LastUpdateForFieldFormat
		{
			// This has one placeholder for the last download moment as text supplied by the
			// caller.
			get { return GetLocalizedString("Last downloaded for field: {0}"); }
		}

		public static string TodayUpdateForFieldFormat
		{
			// The words "today at" are already in the text, so the caller formats in only the time
			// part.
			get { return GetLocalizedString("Last downloaded for field: today at {0}"); }
		}

		public static string UpdateForFieldDescription
		{
			get { return GetLocalizedString("Download all necessary project files and issue contents before each trip to the field so that you can work completely offline."); }
		}

		public static string ProjectBeforeGoOffilineFormat
		{
			// {0} is quoted with literal double quotes and takes the action name, like
			// CDEMAOChangedInformationFormat.
			get { return GetLocalizedString("Don't forget to \"{0}\" before you go offline to have the most recent project content."); }
		}

		public static string ReadyToGoOffline
		{
			get { return GetLocalizedString("You are ready to go offline."); }
		}

		public static string CDEFolderNotFound
		{
			get { return GetLocalizedString("Folder not found. It may be unavailable due to lack of rights or if it was deleted"); }
		}

		public static string CDEFileNotFound
		{
			get { return GetLocalizedString("Document not found. It may be unavailable due to lack of rights or if it was deleted."); }
		}

		public static string CDELoadedFromWrongProject
		{
			get { return GetLocalizedString("Loading canceled because it was started not in current project"); }
		}

		public static string CDESearchForXInFolderYFailedForSubfoldersReasonFormat
		{
			// Three arguments are needed: the search text, the folder name, and the reason placed
			// after the fixed sentence and before the closing period.
			get { return GetLocalizedString("Search for \"{0}\" in folder \"{1}\" failed for some of subfolders. {2}."); }
		}

		public static string CDEShortcutDoesNotExist
		{
			get { return GetLocalizedString("Selected shortcut is invalid or does not exist"); }
		}

		public static string Documents
		{
			get { return GetLocalizedString("Documents"); }
		}

		public static string FailedToDownload_File_Reason
		{
			// {0} is the quoted name and {1} the reason after the colon; FailedToDownload_Reason
			// below is the single-argument form for when there is no name.
			get { return GetLocalizedString("Failed to download \"{0}\": {1}"); }
		}

		public static string FailedToDownload_Reason
		{
			get { return GetLocalizedString("Failed to download: {0}"); }
		}

		public static string LoadingFoldersList
		{
			get { return GetLocalizedString("Loading list of folders"); }
		}

		public static string LoadingFilesList
		{
			get { return GetLocalizedString("Loading list of files..."); }
		}
		public static string NoItems
		{
			get { return GetLocalizedString("No items"); }
		}

		public static string DisconnectFolder
		{
			get { return GetLocalizedString("Disconnect folder"); }
		}

		public static string SearchInSubfoldersMayTakeAWhile
		{
			get { return GetLocalizedString("Search in subfolders may take a while"); }
		}

		public static string SearchResultsInFormat
		{
			// The argument is wrapped in literal double quotes, e.g. "pdf" gives Search results in
			// "pdf".
			get { return GetLocalizedString("Search results in \"{0}\""); }
		}

		public static string NoMatchesFoundTrySearchSubfoldersFormat
		{
			// The \n moves the hint to a second line, and the space that follows it is kept at the
			// start of that line.
			get { return GetLocalizedString("No Matches Found in {0}. \n Try searching in subfolders."); }
		}

		public static string DisconnectBoxFolderWarning
		{
			get { return GetLocalizedString("If you disconnect Box folder from Evvirel project, files from that folder won't be seen in the Docs browser of Evvirel anymore. Box based sheets and issue attachments will still be available for everyone who has sufficient rights in Box."); }
		}

		public static string BoxDescription
		{
			// The getters that pass a ...Key constant in this class (this one and those below)
			// depend on the constant's value rather than on visible text.
			get { return GetLocalizedString(BoxDescriptionKey); }
		}

		public static string SelectFolderToConnectToBox
		{
			get { return GetLocalizedString("Select a folder to be connected to Evvirel project"); }
		}

		public static string ConnectingProjectToBoxFolder
		{
			get { return GetLocalizedString("Connecting the project to Box..."); }
		}

		public static string FailedToLoadBoxFoldersList
		{
			get { return GetLocalizedString("Failed to load list of Box folders"); }
		}

		public static string FailedToConnectBoxFolderFormat
		{
			// {0} takes the folder and {1} the reason after the colon.
			get { return GetLocalizedString("Failed to connect project to Box folder {0}: {1}"); }
		}

		public static string FailedToDisconnectBoxFolderFormat
		{
			get { return GetLocalizedString("Failed to disconnect: {0}"); }
		}

		public static string YouAreNotLoggedIn
		{
			// The placeholder comes last, after "You are not logged in" and a space, so the caller
			// supplies the service name to finish the sentence.
			get { return GetLocalizedString("You are not logged in {0}"); }
		}

		public static string ConnectedCoordinationIssueToProcoreComment
		{
			get { return GetLocalizedString("Connected issue to Procore"); }
		}

		public static string ElevatedIssueToProcoreRFIComment
		{
			get { return GetLocalizedString("Elevated issue to Procore RFI"); }
		}

		public static string DetachedFromProcoreComment
		{
			get { return GetLocalizedString("Detached issue from Procore"); }
		}

		public static string ChangedRFISubjectCommentFormat
		{
			// This has one argument, placed directly after "to" with no quotes.
			get { return GetLocalizedString("Changed RFI subject to {0}"); }
		}

		public static string RFIReplyMarkedOfficialCommentFormat
		{
			// The first argument goes after "from" and the second after the colon, so a pair such
			// as ("Lead", "Yes") gives "...response from Lead as accepted: Yes".
			get { return GetLocalizedString("Marked the following response from {0} as accepted: {1}"); }
		}

		public static string FailedToDetachXIssuesFromProcoreWithIdsY
		{
			// {0} is the number of issues and {1} the list of IDs, already joined into one string
			// by the caller.
			get { return GetLocalizedString("Failed to detach {0} issues from Procore. Issue IDs - {1}"); }
		}

		public static string YouMustHaveAdminRightsOnTargetProcoreProject
		{
			// This has no placeholder, and the text begins in lower case, with the inner quotes
			// written as \" escapes.
			get { return GetLocalizedString("you must have \"Admin: Admin\" and \"Directory: Read\" permissions on the target Procore project."); }
		}

		public static string Connected
		{
			get { return GetLocalizedString("Connected"); }
		}

		public static string NotConnected
		{
			get { return GetLocalizedString("Not connected"); }
		}

		public static string EditProjectProcoreModules
		{
			// {0} is wrapped in literal double quotes and takes the project name.
			get { return GetLocalizedString("Edit Procore integration modules for \"{0}\""); }
		}

		public static string ConnectProjectToProcore
		{
			// {0} comes before the fixed words " to ", so the caller's value is the subject of the
			// label.
			get { return GetLocalizedString("Connect {0} to Procore"); }
		}

		public static string ConnectToProcore
		{
			get { return GetLocalizedString("Connect to Procore"); }
		}

		public static string SelectProcoreOrganization
		{
			get { return GetLocalizedString("Select organization"); }
		}

		public static string SelectProcoreProject
		{
			get { return GetLocalizedString("Select project"); }
		}

		public static string NoProcoreOrganizationsWarning
		{
			// This has one placeholder for the account text; the quoted dialog name is literal
			// text inside the sentence.
			get { return GetLocalizedString("You don't have any valid Procore organization for your Procore account {0}. You can change Procore login details in the \"Account Settings\" dialog of Evvirel."); }
		}

		public static string NoProcoreProjectWarning
		{
			get { return GetLocalizedString("You don't have any Procore projects to connect"); }
		}

		public static string FailedProcoreOrganizationLoading
		{
			get { return GetLocalizedString("Failed to load Procore organizations"); }
		}

		public static string FailedProcoreProjectLoading
		{
			get { return GetLocalizedString("Failed to load Procore projects"); }
		}

		public static string FailedToConnectProcoreProjectFormat
		{
			get { return GetLocalizedString("Failed to connect project to Procore: {0}"); }
		}

		public static string FailedToDisconnectProcoreProject
		{
			get { return GetLocalizedString("Failed to disconnect project from Procore"); }
		}

		public static string FailedToEditProcoreModules
		{
			get { return GetLocalizedString("Failed to edit Procore modules"); }
		}

		public static string DisableProcoreIntegrationFullyWarning
		{
			// This takes its text from the DisableProcoreIntegrationFullyWarningKey constant; the
			// four getters after it follow the same pattern, each with its own constant.
			get { return GetLocalizedString(DisableProcoreIntegrationFullyWarningKey); }
		}

		public static string DisableProcoreCDEOnlyWarning
		{
			get { return GetLocalizedString(DisableProcoreCDEOnlyWarningKey); }
		}

		public static string DisableProcoreRFIOnlyWarning
		{
			get { return GetLocalizedString(DisableProcoreRFIOnlyWarningKey); }
		}

		public static string DisableProcoreCDECheckWarning
		{
			get { return GetLocalizedString(DisableProcoreCDECheckWarningKey); }
		}

		public static string DisableProcoreRFICheckWarning
		{
			get { return GetLocalizedString(DisableProcoreRFICheckWarningKey); }
		}

		public static string ProcoreRFIModule
		{
			get { return GetLocalizedString("RFI"); }
		}

		public static string ProcoreCDEModule
		{
			get { return GetLocalizedString("Access to project documents"); }
		}

		public static string DetachFromProcoreWarning
		{
			// The single and multiple forms use different constants, so each can hold separate
			// wording.
			get { return GetLocalizedString(DetachFromProcoreWarningKey); }
		}

		public static string DetachFromProcoreWarningMultiple
		{
			get { return GetLocalizedString(DetachFromProcoreWarningKeyMultiple); }
		}

		public static string Elevate
		{
			get { return GetLocalizedString("Elevate"); }
		}

		public static string ElevateAllToSingleRFI
		{
			get { return GetLocalizedString("Elevate all to a single RFI"); }
		}

		public static string ElevateIssueToProcoreRFI
		{
			get { return GetLocalizedString("Elevate to RFI"); }
		}

		public static string DetachIssueFromProcore
		{
			get { return GetLocalizedString("Detach from Procore"); }
		}

		public static string DetachMultipleIssuesFromProcore
		{
			get { return GetLocalizedString("Detach elevated issues from Procore"); }
		}

		public static string CancelElevate
		{
			get { return GetLocalizedString("Cancel elevate"); }
		}

		public static string CancelDetach
		{
			get { return GetLocalizedString("Cancel detach"); }
		}

		public static string NotElevated
		{
			get { return GetLocalizedString("Not Elevated"); }
		}

		public static string ElevatedToRFI
		{
			get { return GetLocalizedString("Elevated to RFI"); }
		}

		public static string ElevateAll
		{
			get { return GetLocalizedString("Elevate all"); }
		}

		public static string DetachAll
		{
			get { return GetLocalizedString("Detach all"); }
		}

		public static string LEGACY_ProcoreReadyForReviewStatus
		{
			get { return GetLocalizedString("Ready for Review"); }
		}

		public static string LEGACY_ProcoreReleasedStatus
		{
			get { return GetLocalizedString("Released by"); }
		}

		public static string ProcoreElevatedStatus
		{
			get { return GetLocalizedString("Elevated to"); }
		}

		public static string ProcoreAcceptedStatus
		{
			get { return GetLocalizedString("Accepted reply"); }
		}

		public static string ProcoreDescription
		{
			get { return GetLocalizedString(ProcoreDescriptionKey); }
		}

		public static string ProcoreDraftRFI
		{
			get { return GetLocalizedString("Draft RFI"); }
		}

		public static string RegularIssue
		{
			get { return GetLocalizedString("Regular issue"); }
		}

		public static string GettingFileInfoMsg
		{
			// The '#' is literal in a composite format string, so 3 gives "Getting info for file
			// #3...".
			get { return GetLocalizedString("Getting info for file #{0}..."); }
		}

		public static string ConnectProjectToForge
		{
			// This has the same single-placeholder layout as ConnectProjectToProcore, with a
			// different fixed ending.
			get { return GetLocalizedString("Connect {0} to BIM 360"); }
		}

		public static string ConnectToForge
		{
			get { return GetLocalizedString("Connect to BIM 360"); }
		}

		public static string SelectForgeHub
		{
			get { return GetLocalizedString("Select hub"); }
		}

		public static string SelectForgeProject
		{
			// The literal is identical to SelectProcoreProject, so both getters pass the same
			// argument to GetLocalizedString.
			get { return GetLocalizedString("Select project"); }
		}

		public static string FailedForgeHubLoading
		{
			get { return GetLocalizedString("Failed to load BIM 360 hubs"); }
		}

		public static string FailedForgeProjectLoading
		{
			get { return GetLocalizedString("Failed to load BIM 360 projects"); }
		}

		public static string FailedToConnectForgeProject
		{
			get { return GetLocalizedString("Failed to connect project to BIM 360"); }
		}

		public static string FailedToDisconnectForgeProject
		{
			get { return GetLocalizedString("Failed to disconnect project from BIM 360"); }
		}

		public static string NoForgeHubsWarning
		{
			// This has the same structure as NoProcoreOrganizationsWarning: one placeholder for
			// the account text, with the quoted dialog name kept literal.
			get { return GetLocalizedString("You don't have any valid BIM 360 hub for your BIM 360 account {0}. You can change BIM 360 login details in the \"Account Settings\" dialog of Evvirel."); }
		}

		public static string NoForgeProjectWarning
		{
			get { return GetLocalizedString("You don't have any BIM 360 projects to connect"); }
		}

		public static string ForgeDescription
		{
			get { return GetLocalizedString(ForgeDescriptionKey); }
		}

		public static string DisconnectForgeIntegrationWarning
		{
			get { return GetLocalizedString("If you disconnect this project from BIM 360, files hosted on BIM 360 won't be seen in the Docs browser of Evvirel anymore. BIM 360 based sheets and issue attachments will still be available for everyone who has sufficient rights in BIM 360."); }
		}

		public static string Exporting
		{
			// {0} follows "Exporting" and a space, e.g. "plan.pdf" gives "Exporting plan.pdf".
			get { return GetLocalizedString("Exporting {0}"); }
		}

		public static string Loading
		{
			get { return GetLocalizedString("loading..."); }
		}

		public static string LoadingViewPoints
		{
			get { return GetLocalizedString("Loading Viewpoints. Please wait..."); }
		}

		public static string YouDontHaveAnyProjects
		{
			get { return GetLocalizedString("You don't have any projects"); }
		}

		public static string YouDontHaveAnyInvitations
		{
			get { return GetLocalizedString("You don't have any invitations"); }
		}

		public static string YouDontHaveAnySheets
		{
			// The YouDontHaveAny... project messages each wrap {0} in literal single quotes and
			// take only the project name.
			get { return GetLocalizedString("The project '{0}' doesn't contain any sheets"); }
		}

		public static string YouDontHaveAnyScreenshots
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any screenshots"); }
		}

		public static string YouDontHaveAnyVideotracks
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any videotracks"); }
		}

		public static string YouDontHaveAnyDocuments
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any documents"); }
		}

		public static string YouDontHaveAnyAttachments
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any attachments"); }
		}

		public static string YouDontHaveAnyViewPoints
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any viewpoints"); }
		}

		public static string YouDontHaveAnyRevisions
		{
			get { return GetLocalizedString("The project '{0}' doesn't contain any versions"); }
		}

		public static string NoMatchesFound
		{
			get { return GetLocalizedString("No matches found"); }
		}

		public static string NoMatchesFoundForSheets
		{
			get { return GetLocalizedString("There are no sheets that match selected filters."); }
		}

		public static string NumberOf
		{
			// {0} is the count shown and {1} the whole, e.g. (3, 8) gives "3 of 8".
			get { return GetLocalizedString("{0} of {1}"); }
		}

		public static string NumberOfFilteredItems
		{
			// This is the same order as NumberOf, with " (filtered)" appended after the total.
			get { return GetLocalizedString("{0} of {1} (filtered)"); }
		}

		public static string YouDontSelectAnyScreenshot
		{
			get { return GetLocalizedString("You don't select any screenshot"); }
		}

		public static string YouDontSelectAnyAttachment
		{
			get { return GetLocalizedString("You don't select any attachment"); }
		}

		public static string ErrorWhileBatchDeleting
		{
			// This takes two arguments, the count and the result text, e.g. (2, "busy") gives
			// "Unable to delete 2 elements! Result: busy".
			get { return GetLocalizedString("Unable to delete {0} elements! Result: {1}"); }
		}

		public static string SelectTheModelToUseTheLevelsFrom
		{
			get { return GetLocalizedString("Select the model to use the levels from"); }
		}

		public static string ViewpointsWillBeCreated
		{
			// {0} is the number of viewpoints and {1} the folder name, which sits inside literal
			// double quotes.
			get { return GetLocalizedString("{0} viewpoints will be created and put into Viewpoints \"{1}\" folder. Existing viewpoints with the same name will be replaced."); }
		}

		public static string DefaultFolderTitle
		{
			get { return GetLocalizedString("Folder"); }
		}

		public static string DefaultViewpointTitle
		{
			get { return GetLocalizedString("Viewpoint"); }
		}

		public static string ErrorWhileAddingViepoint
		{
			// {0} sits inside literal single quotes, so the name passed in is shown quoted in the
			// error.
			get { return GetLocalizedString("ERROR: Can't add viewpoint '{0}'."); }
		}
	}
}
