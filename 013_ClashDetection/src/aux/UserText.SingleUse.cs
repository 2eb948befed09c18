/*
 * Supplies the display texts for the clash detection UI as static read-only properties of the
 * partial class UserText, grouped by the screen or feature that shows them: property data types,
 * category and transform pickers, units, user property editing, level, grid and zone setup, search
 * set problems, the clash test panel and the results panel. Each property passes a fixed English
 * key to GetLocalizedString and returns what that call gives back. Most keys are string literals,
 * and a few come from named members of the class. Many texts hold composite format placeholders
 * such as {0} and {1} for a caller to fill. The file keeps no state and needs no call order.
 */
namespace aux {

	/// <summary>
	/// Here goes only UserText for things which used in only one place, 
	/// other UserText entries goes to resources
	/// </summary>
	public static partial class UserText {

		// -- Props Pickers --

		public static string PropertyDataTypeLong => GetLocalizedString("Integer");
		/// <summary>
		/// Each getter here is expression-bodied, so every read calls GetLocalizedString again and
		/// nothing is cached. Property names and keys differ in this group (Long asks for
		/// "Integer", Double for "Float", DisplayString for "Text", Time for "DateTime", Linear for
		/// "Length"), so match entries by key, not by name.
		/// </summary>
		public static string PropertyDataTypeDouble => GetLocalizedString("Float");
		public static string PropertyDataTypeBool => GetLocalizedString("Boolean");
		public static string PropertyDataTypeDisplayString => GetLocalizedString("Text");
		public static string PropertyDataTypeTime => GetLocalizedString("DateTime");
		public static string PropertyDataTypeLinear => GetLocalizedString("Length");
		public static string PropertyDataTypeAngle => GetLocalizedString("Angle");
		/// <summary>
		/// The key "Area" is also passed by ClashDetection_ResultPanel_Headers_Area. Both
		/// properties therefore always ask for the same entry, and one needs a new key before the
		/// two texts can differ.
		/// </summary>
		public static string PropertyDataTypeArea => GetLocalizedString("Area");
		public static string PropertyDataTypeVolume => GetLocalizedString("Volume");

		// -- ModelCategoryPickerTemplateControl --

		public static string MCP_Context_CreateNewElement => GetLocalizedString("New");
		/// <summary>
		/// MCP_Context_CreateNewElement above asks for the key "New", the same key the property New
		/// in the clash test panel group uses, so that one entry feeds both.
		/// </summary>
		public static string MCP_Category => GetLocalizedString("Category");
		public static string MCP_Merge => GetLocalizedString("Merge");
		public static string MCP_Select => GetLocalizedString("Select");

		// -- Transform Picker --

		public static string Transform_CoordinateSystem_BySharedCoordinates => GetLocalizedString("Shared Coordinates");
		/// <summary>
		/// The seven coordinate system labels pass keys that differ from the property names. For
		/// example, BySharedCoordinates asks for "Shared Coordinates". Any change to a key's
		/// spacing or case changes which entry GetLocalizedString is asked for.
		/// </summary>
		public static string Transform_CoordinateSystem_ProjectOrigin => GetLocalizedString("Project Origin");
		public static string Transform_CoordinateSystem_ProjectBasePoint => GetLocalizedString("Project Base Point");
		public static string Transform_CoordinateSystem_BasePoint => GetLocalizedString("Base Point");
		public static string Transform_CoordinateSystem_UserOrigin => GetLocalizedString("User Origin");
		public static string Transform_CoordinateSystem_SurveyPoint => GetLocalizedString("Survey Point");
		public static string Transform_CoordinateSystem_SiteLocation => GetLocalizedString("Site Location");

		/// <summary>
		/// The key holds one {0} placeholder directly after "Origin", with no space before the
		/// parenthesis. Formatting it with "A" gives "Origin(A)". If it is shown without
		/// formatting, the braces stay in the text.
		/// </summary>
		public static string Transform_Origin => GetLocalizedString("Origin({0})");

		/// <summary>
		/// Neither rotation text holds a placeholder. Any angle value or vector shown next to it
		/// must be joined outside these properties.
		/// </summary>
		public static string Transform_Rotation_Deg=> GetLocalizedString("degrees about vector");
		public static string Transform_Rotation_Rad => GetLocalizedString("rad about vector");

		/// <summary>
		/// Meters, Millimeters, Feet and Inches take their keys from the members MetersLocaleKey,
		/// MillimetersLocaleKey, FeetLocaleKey and InchesLocaleKey instead of literals. Changing
		/// one of those members changes this label and every other place that uses the same member.
		/// </summary>
		public static string Transform_Units_Meters => GetLocalizedString(MetersLocaleKey);
		/// <summary>
		/// The remaining unit labels pass literal keys, each naming the unit in the plural form.
		/// </summary>
		public static string Transform_Units_Centimeters => GetLocalizedString("Centimeters");
		public static string Transform_Units_Millimeters => GetLocalizedString(MillimetersLocaleKey);
		public static string Transform_Units_Feet => GetLocalizedString(FeetLocaleKey);
		public static string Transform_Units_Inches => GetLocalizedString(InchesLocaleKey);
		public static string Transform_Units_Yards => GetLocalizedString("Yards");
		public static string Transform_Units_Kilometers => GetLocalizedString("Kilometers");
		public static string Transform_Units_Miles => GetLocalizedString("Miles");
		public static string Transform_Units_Micrometers => GetLocalizedString("Micrometers");
		public static string Transform_Units_Mils => GetLocalizedString("Mils");
		public static string Transform_Units_Microinches => GetLocalizedString("Microinches");

		//UI
		public static string ErrorLoadingExistingCategoriesFormat => GetLocalizedString("Error loading existing categories! {0}.");
		/// <summary>
		/// Every error text in this group ends with "{0}." so the argument lands just before the
		/// final period. Formatting with "Timeout" gives "Error loading existing properties!
		/// Timeout.", and an argument that already ends in a period yields two periods.
		/// </summary>
		public static string ErrorLoadingExistingPropertiesFormat => GetLocalizedString("Error loading existing properties! {0}.");
		public static string ErrorRenamingCategoryFormat => GetLocalizedString("Error renaming category! {0}.");
		public static string ErrorRenamingPropertyFormat => GetLocalizedString("Error renaming property! {0}.");
		public static string ErrorSettingPropertyValueForItemsFormat => GetLocalizedString("Error setting property value for items! {0}.");
		public static string ErrorCreatingNewPropertyFormat => GetLocalizedString("Error creating new property! {0}.");

		/// <summary>
		/// These two texts take no arguments and can be shown as returned.
		/// </summary>
		public static string NoLoadedProject => GetLocalizedString("No loaded project");
		public static string NoCategorySelected => GetLocalizedString("No category selected");

		/// <summary>
		/// The escaped \" sequences put literal double quotes around {0}. Formatting with Walls
		/// gives: User defined category with the name "Walls" already exists in the project.
		/// </summary>
		public static string UserCategoryAlreadyExistsFormat => GetLocalizedString("User defined category with the name \"{0}\" already exists in the project.");
		public static string UserPropertyAlreadyExistsFormat => GetLocalizedString("User defined property with the name \"{0}\" already exists in the project.");
		/// <summary>
		/// Like the two texts above, these wrap the {0} name in literal quotes. Only the first asks
		/// for a property name that is not user defined, and only the second for a selected
		/// property that could not be found.
		/// </summary>
		public static string PropertyIsNotUserPropertyFormat => GetLocalizedString("Property \"{0}\" is not a user defined property");
		public static string SelectedPropertyNotFoundFormat => GetLocalizedString("Selected property \"{0}\" not found");


		/// <summary>
		/// The property name says UserProperty while the key says "custom property". Search by the
		/// key when matching this entry to a translation.
		/// </summary>
		public static string SetUserProperty => GetLocalizedString("Set custom property");
		public static string CreateNewUserProperty => GetLocalizedString("Create new property");

		/// <summary>
		/// Each of these action labels takes no placeholder.
		/// </summary>
		public static string RenameUserCategory => GetLocalizedString("Rename category");
		public static string RenameUserProperty => GetLocalizedString("Rename property");
		public static string EditUserPropertyValue => GetLocalizedString("Edit property value");

		/// <summary>
		/// These short "another" labels have no object in the text, so the word they refer to must
		/// be clear from where they are shown.
		/// </summary>
		public static string CreateAnotherUserProperty => GetLocalizedString("Create another");
		public static string SetAnotherUserProperty => GetLocalizedString("Set another");

		/// <summary>
		/// The two name labels start each word with a capital, unlike the sentence-case labels
		/// above.
		/// </summary>
		public static string CategoryName => GetLocalizedString("Category Name");
		public static string PropertyName => GetLocalizedString("Property Name");



		//LevelsConfigControl

		//Messages
		public static string ProjectLevelsAreNotConfigured => GetLocalizedString("Project levels are not configured.");
		/// <summary>
		/// These messages for an unconfigured levels setup each end with a period and hold no
		/// placeholder.
		/// </summary>
		public static string CustomLevelsAreNotConfigured => GetLocalizedString("Custom levels are not configured.");
		public static string NoLevelsModelSpecified => GetLocalizedString("No levels model specified.");

		//Buttons
		public static string EditProjectLevels => GetLocalizedString("Edit project levels");
		public static string EditCustomLevels => GetLocalizedString("Edit custom levels");

		//Fail messages
		public static string LevelsModelIsMissing => GetLocalizedString("Previously configured levels model {0} is not found in the project.");
		/// <summary>
		/// {0} sits right before the final period. Formatting with "A" gives "Using levels from
		/// model A.".
		/// </summary>
		public static string UsingLevelsFromModel => GetLocalizedString("Using levels from model {0}.");

		/// <summary>
		/// The property names spell "Unabaliable" while the keys spell "unavailable". The No3D
		/// variant asks for a key that uses the lower-case "3d".
		/// </summary>
		public static string LevelsPreviewUnabaliableNo3D => GetLocalizedString("Levels preview is unavailable when 3d is not opened.");
		public static string LevelsPreviewUnabaliable => GetLocalizedString("Levels preview is currently unavailable.");

		/// <summary>
		/// Both texts put the model name at {0} and differ only in their last clause, one for the
		/// preview and one for the map.
		/// </summary>
		public static string ModelUnloadedNoLevelPreview => GetLocalizedString("The model {0} is currently unloaded. In order to see levels preview, you should load it back.");
		public static string ModelUnloadedNoLevelPreviewInMap => GetLocalizedString("The model {0} is currently unloaded. In order to see the levels in the map, you should load it back.");

		/// <summary>
		/// This text takes no model name, unlike NoLevelsInTheModelFormat below, which puts the
		/// name at {0}.
		/// </summary>
		public static string NoLevelsInTheModel => GetLocalizedString("Selected model has no levels.");

		/// <summary>
		/// Both level texts end with a colon, while their grid and zone counterparts end with a
		/// period. Text placed after them therefore reads as a continuation.
		/// </summary>
		public static string LevelsMetaWontBeCalculated => GetLocalizedString("Level metadata will not be calculated:");
		public static string CantGroupByLevel => GetLocalizedString("Can't group clashes by level:");

		/// <summary>
		/// The key for LevelOfTheClash starts with a space and the key for LevelAboveTheClash does
		/// not, so each must be passed exactly as written to reach its entry.
		/// </summary>
		public static string LevelOfTheClash => GetLocalizedString(" (level of the clash)");
		public static string LevelAboveTheClash => GetLocalizedString("(level above the clash)");

		/// <summary>
		/// Both texts take the levels model name as {0}.
		/// </summary>
		public static string NoLevelsInTheModelFormat => GetLocalizedString("Levels model {0} selected for this project doesn't have any levels.");
		public static string LevelsModelUnloaded => GetLocalizedString("Levels model {0} is unloaded. Load it back to see the levels.");

		//Grids config

		//Messages
		public static string NoGridsModelSpecified => GetLocalizedString("No grid models specified.");
		/// <summary>
		/// These grid messages mirror the level messages above but say "grid models" in the plural.
		/// </summary>
		public static string CustomGridsAreNotConfigured => GetLocalizedString("Custom grids are not configured.");
		public static string ProjectGridsAreNotConfigured => GetLocalizedString("Project grids are not configured.");

		//Buttons
		public static string EditProjectGrids => GetLocalizedString("Edit project grids");
		/// <summary>
		/// Like the level buttons, these two labels take no placeholder.
		/// </summary>
		public static string EditCustomGrids => GetLocalizedString("Edit custom grids");
		//Fail messages

		public static string GridsModelsAreMissingShort => GetLocalizedString("Some grid models are not found in the project.");
		/// <summary>
		/// {0} opens the sentence and {1} comes right after "project". Formatting with 2 and "A"
		/// gives "2 previously configured grid models are not found in the project A.".
		/// </summary>
		public static string GridsModelsAreMissing => GetLocalizedString("{0} previously configured grid models are not found in the project {1}.");

		/// <summary>
		/// The parentheses are part of the key, so the caller must not add its own. Formatting with
		/// 5 gives "(proximity for multi-tagging: 5)".
		/// </summary>
		public static string ProximityForTagging => GetLocalizedString("(proximity for multi-tagging: {0})");

		/// <summary>
		/// Both grid texts end with a period, unlike the level versions, which end with a colon.
		/// </summary>
		public static string GridsMetaWontBeCalculated => GetLocalizedString("Grid metadata will not be calculated.");
		public static string CantGroupByGrid => GetLocalizedString("Can't group clashes by grid.");

		/// <summary>
		/// This notice holds no placeholder and names no model.
		/// </summary>
		public static string SomeGridsLinksAreUnloaded => GetLocalizedString("Some grids models are unloaded from the project.");

		/// <summary>
		/// The singular form takes one model name. The plural below takes a count at {0} and a list
		/// at {1}, and {1} follows the colon with no space. Formatting it with 2 and "X" gives
		/// "Using grids from 2 models:X.".
		/// </summary>
		public static string UsingGridsFromModel => GetLocalizedString("Using grids from model {0}.");
		public static string UsingGridsFromModels => GetLocalizedString("Using grids from {0} models:{1}.");

		/// <summary>
		/// These property names are lower case, as are their texts, and each is a single word.
		/// </summary>
		public static string unloaded => GetLocalizedString("unloaded");
		public static string missing => GetLocalizedString("missing");

		//Zones config

		//Fail messages
		public static string NoZonesSet => GetLocalizedString("Zones searchset is not specified.");
		/// <summary>
		/// The search set name goes in at {0}.
		/// </summary>
		public static string ZonesSsetMissing => GetLocalizedString("Previously specified search set {0} is not found in the project.");

		/// <summary>
		/// These zone texts match the grid versions in ending with a period.
		/// </summary>
		public static string CantGroupByZone => GetLocalizedString("Can't group clashes by zone.");
		public static string ZonesMetaWontBeCalculated => GetLocalizedString("Zone metadata will not be calculated.");

		/// <summary>
		/// The search set name goes in at {0}. ClashSsetIsNotShared below uses nearly the same
		/// sentence with "clashes" in place of "Zones", so a wording change may be needed in both.
		/// </summary>
		public static string ZonesSsetIsNotShared => GetLocalizedString("It is only possible to use shared search sets for Zones. Share the root folder of a search set {0} or put it into already shared folder.");

		//ClashingConfig
		public static string ClashingSearchsetsProblem => GetLocalizedString("There is a problem with the search sets used for clashing.");
		/// <summary>
		/// The CD variant adds a pointer to the "Selection" section inside escaped literal quotes.
		/// The shorter text above holds neither the pointer nor a placeholder.
		/// </summary>
		public static string ClashingSearchsetsProblemCD => GetLocalizedString("Can't run the clash detection. There is a problem with the search sets used for clashing. Please refer to the \"Selection\" section of the clash test settings.");
		/// <summary>
		/// Each of these takes one search set name or menu name at {0}.
		/// </summary>
		public static string ObjectsFoundBySearchset => GetLocalizedString("Objects found by search set {0}");
		public static string SomeProblemWithASearchSet => GetLocalizedString("There is a problem with a search set {0}");
		public static string CouldBeEditedByAdmin => GetLocalizedString("This can be configured by a project administrator in {0} menu.");
		public static string SearchSetIsMissing => GetLocalizedString("Search set {0} is not found in the project.");
		/// <summary>
		/// {0} takes a count and {1} a list. Formatting with 2 and "A, B" gives "2 search sets are
		/// not found in the project: A, B.".
		/// </summary>
		public static string XSearchSetIsMissing => GetLocalizedString("{0} search sets are not found in the project: {1}.");

		//Common

		public static string XAndYOthersFormat => GetLocalizedString("{0} and {1} others");
		/// <summary>
		/// XAndYOthersFormat above takes a first name and a count. Formatting with "A" and 3 gives
		/// "A and 3 others".
		/// </summary>
		public static string ClashSsetIsNotShared => GetLocalizedString("It is only possible to use shared search sets for clashes. Share the root folder of a search set {0} or put it into already shared folder.");

		/// <summary>
		/// These two texts start with "When" and have no ending punctuation.
		/// </summary>
		public static string WhenTaggingAnIssue => GetLocalizedString("When tagging an issue/clash");
		public static string WhenTaggingAClash => GetLocalizedString("When tagging a clash");

		/// <summary>
		/// The escaped \" sequences put literal quotes around the section names "Grouping" and
		/// "Metadata".
		/// </summary>
		public static string CD_PleaseReferToGrouping => GetLocalizedString("Please refer to the \"Grouping\" section of the clash test settings.");
		public static string CD_PleaseReferToMetadata => GetLocalizedString("Please refer to the \"Metadata\" section of the clash test settings.");

		//ClashDetection
		public static string ClashDetection_CantLoadIssues => GetLocalizedString("Could not load issues");

		/// <summary>
		/// This text holds no placeholder.
		/// </summary>
		public static string ClashDetection_HasntRightsToCreateClashTest => GetLocalizedString("You don't have enough access rights to create clash tests");

		/// <summary>
		/// The single form takes the test name at {0}, inside literal quotes, and a reason at {1}.
		/// The plural form takes a count at {0}. Formatting the single form with "T1" and "Locked"
		/// gives: Can't check out the test "T1". Locked.
		/// </summary>
		public static string ClashDetection_CantCheckoutTest => GetLocalizedString("Can't check out the test \"{0}\". {1}.");
		public static string ClashDetection_CantCheckoutTests => GetLocalizedString("Can't check out {0} tests. {1}.");

		/// <summary>
		/// The single relinquish text ends with a period after {1}, and the plural one ends at {1},
		/// so the same reason argument yields different endings.
		/// </summary>
		public static string ClashDetection_CantRelinquishTest => GetLocalizedString("Can't relinquish the test \"{0}\". {1}.");
		public static string ClashDetection_CantRelinquishTests => GetLocalizedString("Can't relinquish {0} tests. {1}");

		/// <summary>
		/// Force relinquish follows the same pattern: a quoted name or a count at {0}, a reason at
		/// {1}, and a closing period only in the single form.
		/// </summary>
		public static string ClashDetection_CantForceRelinquishTest => GetLocalizedString("Can't force relinquish the test \"{0}\". {1}.");
		public static string ClashDetection_CantForceRelinquishTests => GetLocalizedString("Can't force relinquish {0} tests. {1}");

		// ClashTestPanel
		public static string New => GetLocalizedString("New");

		/// <summary>
		/// These status labels hold no placeholder.
		/// </summary>
		public static string ClashTestPanel_NoPermission => GetLocalizedString("No permission");
		public static string ClashTestPanel_YouEditingNow => GetLocalizedString("You editing now");
		/// <summary>
		/// The key "New clash test" is also passed by ClashTestPanel_ContextMenu_NewClashTest, so
		/// the panel label and the context menu item always get the same text.
		/// </summary>
		public static string ClashTestPanel_NewClashTest => GetLocalizedString("New clash test");

		/// <summary>
		/// The create and edit titles are separate entries, one for each popup mode.
		/// </summary>
		public static string ClashTestPanel_EditClashTestPopup_CreateModeTitle => GetLocalizedString("Create clash test");
		public static string ClashTestPanel_EditClashTestPopup_EditModeTitle => GetLocalizedString("Edit clash test");


		// ClashTestPanel :: Context menu
		public static string ClashTestPanel_ContextMenu_NewClashTest => GetLocalizedString("New clash test");
		/// <summary>
		/// Each context menu label takes no arguments.
		/// </summary>
		public static string ClashTestPanel_ContextMenu_Archive => GetLocalizedString("Archive");
		public static string ClashTestPanel_ContextMenu_Relinquish => GetLocalizedString("Relinquish");
		public static string ClashTestPanel_ContextMenu_RunClashDetection => GetLocalizedString("Run clash detection");
		public static string ClashTestPanel_ContextMenu_SyncWithIT => GetLocalizedString("Sync with issue tracker");
		/// <summary>
		/// This label joins the run and sync actions with a literal "+" in the key.
		/// </summary>
		public static string ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT => GetLocalizedString("Run clash detection + sync with issue tracker");
		public static string ClashTestPanel_ContextMenu_RegroupClashes => GetLocalizedString("Regroup clashes");
		public static string ClashTestPanel_ContextMenu_ImportSettingsFromAnotherClashTest => GetLocalizedString("Import settings from another clash test");
		public static string ClashTestPanel_ContextMenu_VersionHistory => GetLocalizedString("Version history");
		public static string ClashTestPanel_ContextMenu_ShowArchivedTests => GetLocalizedString("Show archived tests");
		public static string ClashTestPanel_ContextMenu_DiscardLocalChanges => GetLocalizedString("Discard local changes");
		public static string ClashTestPanel_ContextMenu_ForceRelinquish => GetLocalizedString("Force relinquish");
		/// <summary>
		/// This question takes no count, unlike ClashDetection_ArchiveTests_Warning_Archive below,
		/// which puts the number of tests at {0}.
		/// </summary>
		public static string ClashTestPanel_ContextMenu_WantToArchiveClashTest => GetLocalizedString("Do you really want to archive the selected clash tests");


		// ClashTestPanel :: Headers
		public static string ClashTestPanel_Headers_AssigneeDefault => GetLocalizedString("Assignee default");
		/// <summary>
		/// Each of these column titles matches a "_Tip" text further down with the same stem.
		/// </summary>
		public static string ClashTestPanel_Headers_StampDefault => GetLocalizedString("Stamp default");
		public static string ClashTestPanel_Headers_PriorityDefault => GetLocalizedString("Priority default");
		public static string ClashTestPanel_Headers_DeadlineDefault => GetLocalizedString("Deadline default");

		public static string ClashTestPanel_Headers_IssueTrackerSync => GetLocalizedString("Issue tracker sync");
		/// <summary>
		/// This group uses the suffix "_tip" in lower case, while the clash detection status group
		/// below uses "_Tip", so a search by name needs both spellings.
		/// </summary>
		public static string ClashTestPanel_Headers_IssueTrackerSync_tip => GetLocalizedString("Issue tracker sync status shows whether the clash test results changed since the last sync with the issue tracker.");
		public static string ClashTestPanel_Headers_IssueTrackerSync_Synced_tip => GetLocalizedString("Clash test results did not change since the last sync with the issue tracker.");
		public static string ClashTestPanel_Headers_IssueTrackerSync_NotSynced_tip => GetLocalizedString("Clash test results changed since the last sync with the issue tracker.");

		public static string ClashTestPanel_Headers_ClashDetectionStatus => GetLocalizedString("Clash detection status");
		/// <summary>
		/// The general tip explains the column, and the Synced and NotSynced tips below describe
		/// its two states.
		/// </summary>
		public static string ClashTestPanel_Headers_ClashDetectionStatus_Tip => GetLocalizedString("Clash detection status shows whether your clashes are up to date.");
		public static string ClashTestPanel_Headers_ClashDetectionStatus_Synced_Tip => GetLocalizedString("Clashes are up to date.");
		public static string ClashTestPanel_Headers_ClashDetectionStatus_NotSynced_Tip => GetLocalizedString("Clash detection rerun required. Models or clash test settings changed since the last run.");

		/// <summary>
		/// These date and user column titles pair up with the _Tip texts further down, such as
		/// CreatedAt with ClashTestPanel_Headers_CreatedAt_Tip.
		/// </summary>
		public static string ClashTestPanel_Headers_CreatedAt => GetLocalizedString("Created date");

		public static string ClashTestPanel_Headers_CreatedBy => GetLocalizedString("Created by");

		public static string ClashTestPanel_Headers_ClashDetectionDate => GetLocalizedString("Last clash run date");

		public static string ClashTestPanel_Headers_DetectedBy => GetLocalizedString("Last clash run by");

		public static string ClashTestPanel_Headers_SyncWithITDate => GetLocalizedString("Last issue sync date");

		public static string ClashTestPanel_Headers_SyncWithITBy => GetLocalizedString("Last issue sync by");

		public static string ClashTestPanel_Headers_Resolved => GetLocalizedString("Resolved");

		public static string ClashTestPanel_Headers_Groups => GetLocalizedString("Groups");

		public static string ClashTestPanel_Headers_Clashes => GetLocalizedString("Clashes");


		public static string ClashTestPanel_Headers_Access => GetLocalizedString("Access");
		/// <summary>
		/// Neither the access header nor its tip takes a placeholder.
		/// </summary>
		public static string ClashTestPanel_Headers_Access_Tip => GetLocalizedString("Clash test availability for editing. If another user is editing the test or you do not have enough rights, you can see it here.");

		/// <summary>
		/// Each tip states a count that the matching column shows. Only Clashes counts single
		/// clashes; the rest count clash groups.
		/// </summary>
		public static string ClashTestPanel_Headers_Clashes_Tip => GetLocalizedString("Total number of clashes in the test.");
		public static string ClashTestPanel_Headers_Groups_Tip => GetLocalizedString("Total number of clash groups in the test.");
		public static string ClashTestPanel_Headers_Clashing_Tip => GetLocalizedString("Number of clash groups that are actively clashing.");
		public static string ClashTestPanel_Headers_Resolved_Tip => GetLocalizedString("Number of clash groups that are resolved.");
		public static string ClashTestPanel_Headers_New_Tip => GetLocalizedString("Number of clash groups that appeared after the last clash detection run.");
		public static string ClashTestPanel_Headers_Issues_Tip => GetLocalizedString("Number of unresolved clash groups that are synced with the issue tracker.");

		/// <summary>
		/// Each default-value tip refers to issues created from the clash test.
		/// </summary>
		public static string ClashTestPanel_Headers_StampDefault_Tip => GetLocalizedString("Default stamp template for issues created from the clash test.");

		public static string ClashTestPanel_Headers_AssigneeDefault_Tip => GetLocalizedString("Default assignee for issues created from the clash test.");

		public static string ClashTestPanel_Headers_PriorityDefault_Tip => GetLocalizedString("Default priority for issues created from the clash test.");

		public static string ClashTestPanel_Headers_DeadlineDefault_Tip => GetLocalizedString("Default deadline for issues created from the clash test.");

		/// <summary>
		/// The date and person tips hold no placeholder.
		/// </summary>
		public static string ClashTestPanel_Headers_CreatedAt_Tip => GetLocalizedString("Date when the clash test was created.");

		public static string ClashTestPanel_Headers_CreatedBy_Tip => GetLocalizedString("Person who created the clash test.");

		public static string ClashTestPanel_Headers_ClashDetectionAt_Tip => GetLocalizedString("Date of the last clash detection run.");

		public static string ClashTestPanel_Headers_DetectedBy_Tip => GetLocalizedString("Person who started the last clash detection run.");

		public static string ClashTestPanel_Headers_SyncWithITAt_Tip => GetLocalizedString("Date of the last sync with the issue tracker.");

		public static string ClashTestPanel_Headers_SyncWithITBy_Tip => GetLocalizedString("Person who started the last sync with the issue tracker.");


		/// <summary>
		/// The delete and archive texts take the test count at {0}. The mixed text takes the local
		/// count at {0} and the cloud count at {1}, so formatting it with 2 and 3 reads "delete 2
		/// local tests and archive 3 cloud tests".
		/// </summary>
		public static string ClashDetection_ArchiveTests_Warning_Delete => GetLocalizedString("Are you sure you want to delete {0} tests? This action can not be undone.");
		public static string ClashDetection_ArchiveTests_Warning_Archive => GetLocalizedString("Are you sure you want to archive {0} tests? Archived tests can be restored later.");
		public static string ClashDetection_ArchiveTests_Warning_MixCaption => GetLocalizedString("Are you sure you want to delete {0} local tests and archive {1} cloud tests? Deleting tests can not be undone. Archived tests can be restored later.");

		/// <summary>
		/// The test count goes in at {0}.
		/// </summary>
		public static string ClashDetection_DiscardUnsyncedChanges_WarningCaption => GetLocalizedString("Are you sure you want to discard unsynced changes for {0} tests? This action can not be undone.");

		//Clashes sync


		public static string ClashDetectionSync_ReviewedClashes => GetLocalizedString("{0} clashes: {1} in {2} tests");

		/// <summary>
		/// ClashDetectionSync_ReviewedClashes above takes three arguments. This text takes four.
		/// Formatting with "A", "B", 5 and 2 gives "A and B clashes: 5 in 2 tests".
		/// </summary>
		public static string ClashDetectionSync_ReviewedAndNotReviewedClashes => GetLocalizedString("{0} and {1} clashes: {2} in {3} tests");

		/// <summary>
		/// The first text takes one word at {0} before "clashes (None)". The second takes none.
		/// </summary>
		public static string ClashDetectionSync_NoneClashes => GetLocalizedString("{0} clashes (None)");
		public static string ClashDetectionSync_NoIssuesWillBeCreated => GetLocalizedString("No new issues will be created");

		/// <summary>
		/// {0} sits right before "only" with no space after it, so any text put there must bring
		/// its own trailing space. Formatting with "" and "X" gives "Clash automation is available
		/// only on X subscription plan." because the space before {0} stays.
		/// </summary>
		public static string ClashDetection_NoEvvirelPlusCaption => GetLocalizedString("Clash automation is available {0}only on {1} subscription plan.");
		/// <summary>
		/// This text holds just one placeholder, the plan name at {0}.
		/// </summary>
		public static string ClashDetection_NotAvailableOnLocalProjects => GetLocalizedString("Clash automation available only on cloud or shared location projects with {0} subscription.");
		/// <summary>
		/// Like ClashDetection_NoEvvirelPlusCaption, this text has {0} directly before "only" and
		/// the plan at {1}.
		/// </summary>
		public static string IssueLocationTagging_NoEvvirelPlusCaption => GetLocalizedString("Issue location tagging available {0}only on {1} subscription plan.");

		/// <summary>
		/// This is the general form of the two captions above, with the same {0}only and {1}
		/// layout.
		/// </summary>
		public static string SomeFeature_NoEvvirelPlusCaption => GetLocalizedString("This feature available {0}only on {1} subscription plan.");



		// ClashDetection -- ResultsPanel

		public static string ClashDetection_ResultPanel_ForceRelinquish_Multi => GetLocalizedString("Are you sure you want to force relinquish {0} tests? People that have them checked out will lose all unsynced changes. This action cannot be undone.");
		/// <summary>
		/// The multi form takes the number of tests at {0}. The single form takes no argument.
		/// </summary>
		public static string ClashDetection_ResultPanel_ForceRelinquish_Single => GetLocalizedString("Are you sure you want to force relinquish the test? The person who has it checked out will lose all unsynced changes. This action cannot be undone.");



		/// <summary>
		/// These are single-word button labels with no placeholder.
		/// </summary>
		public static string ClashDetection_ResultPanel_Approve => GetLocalizedString("Approve");
		public static string ClashDetection_ResultPanel_Clear => GetLocalizedString("Clear");

		/// <summary>
		/// These status words hold no placeholder.
		/// </summary>
		public static string ClashDetection_ResultPanel_Reviewed => GetLocalizedString("Reviewed");
		public static string ClashDetection_ResultPanel_NotReviewed => GetLocalizedString("Not reviewed");
		public static string ClashDetection_ResultPanel_Approved => GetLocalizedString("Approved");
		public static string ClashDetection_ResultPanel_Deleted => GetLocalizedString("Deleted");
		/// <summary>
		/// Both keys end with a trailing space, so text joined after them needs no extra space.
		/// Formatting is not involved, since neither holds a placeholder.
		/// </summary>
		public static string ClashDetection_ResultPanel_Selected => GetLocalizedString("Selected ");
		public static string ClashDetection_ResultPanel_SelectedInvisible => GetLocalizedString("Selected but not visible ");


		/// <summary>
		/// The singular and plural forms are separate entries, and the choice between them lies
		/// with the caller. Formatting the plural with 3 gives "3 clashes".
		/// </summary>
		public static string ClashDetection_ResultPanel_XClashFormat => GetLocalizedString("{0} clash");
		public static string ClashDetection_ResultPanel_XClashesFormat => GetLocalizedString("{0} clashes");

		/// <summary>
		/// Subclashes follow the same singular and plural pattern as clashes above.
		/// </summary>
		public static string ClashDetection_ResultPanel_XSubClashFormat => GetLocalizedString("{0} subclash");
		public static string ClashDetection_ResultPanel_XSubClashesFormat => GetLocalizedString("{0} subclashes");

		/// <summary>
		/// Both labels end with a colon, so a following value usually comes after a space.
		/// </summary>
		public static string ClashDetection_ResultPanel_Total => GetLocalizedString("Total:");
		public static string ClashDetection_ResultPanel_Viewing => GetLocalizedString("Viewing:");

		public static string ClashDetection_ResultPanel_Headers_ApprovedBy => GetLocalizedString("Approved by");
		public static string ClashDetection_ResultPanel_Headers_Stamp => GetLocalizedString("Stamp");
		/// <summary>
		/// The level header takes its key from the member Info_ClashLevel instead of a literal, so
		/// it changes with that member.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Level => GetLocalizedString(Info_ClashLevel);
		public static string ClashDetection_ResultPanel_Headers_Grid => GetLocalizedString("Grid");
		public static string ClashDetection_ResultPanel_Headers_Room => GetLocalizedString("Room");
		public static string ClashDetection_ResultPanel_Headers_Area => GetLocalizedString("Area");
		public static string ClashDetection_ResultPanel_Headers_Zone => GetLocalizedString("Zone");
		public static string ClashDetection_ResultPanel_Headers_Space => GetLocalizedString("Space");
		public static string ClashDetection_ResultPanel_Headers_ApprovedAt => GetLocalizedString("Approved at");

		public static string CLashDetection_ResultPanel_Headers_Count => GetLocalizedString("Count");

		public static string ClashDetection_ResultPanel_Headers_FoundAt => GetLocalizedString("Found at");

		/// <summary>
		/// The tip spells out the letters A and M, which correspond to the Auto and Manual tips
		/// below.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_AutoManualGroup => GetLocalizedString("Automatic/manual group");
		public static string ClashDetection_ResultPanel_Headers_Viewpoint => GetLocalizedString("Viewpoint");
		public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Tip => GetLocalizedString("Shows whether the group was created automatically (A) or manually (M).");
		public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Auto_Tip => GetLocalizedString("Automatically created group");
		public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Manual_Tip => GetLocalizedString("Manually created group.");
		/// <summary>
		/// The general tip is followed by separate texts for a group and for a single clash.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Viewpoint_Tip => GetLocalizedString("Shows whether the group or clash has a manually created viewpoint.");
		public static string ClashDetection_ResultPanel_Headers_Viewpoint_Group_Tip => GetLocalizedString("This group has a manually created viewpoint.");
		public static string ClashDetection_ResultPanel_Headers_Viewpoint_Clash_Tip => GetLocalizedString("This clash has a manually created viewpoint.");
		/// <summary>
		/// This tip states the ID rule: unique within one clash test and never shared between a
		/// group and a clash.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Number_Tip => GetLocalizedString("Group or clash ID (unique within this clash test; groups and clashes can't have identical IDs).");
		public static string ClashDetection_ResultPanel_Headers_Count_Tip => GetLocalizedString("Total number of clashes in the group.");
		public static string ClashDetection_ResultPanel_Headers_Clashing_Tip => GetLocalizedString("For groups: total number of active clashes in the group. For clashes: clashing status (clashing, approved, or resolved).");
		/// <summary>
		/// The group tip takes the active clash count at {0}. The three subclash texts below cover
		/// the clashing, approved and resolved states.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Clashing_Group_Tip => GetLocalizedString("{0} active clashes in this group.");
		public static string ClashDetection_ResultPanel_Headers_Clashing_ClashingSubclash_Tip => GetLocalizedString("Clashing.");
		/// <summary>
		/// {0} takes who approved and {1} when. Formatting with "A" and "B" gives "Approved by A at
		/// B.".
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_Clashing_ApprovedSubclash_Tip => GetLocalizedString("Approved by {0} at {1}.");
		public static string ClashDetection_ResultPanel_Headers_Clashing_ResolvedSubclash_Tip => GetLocalizedString("Resolved."); 
		/// <summary>
		/// The group tip below takes the new clash count at {0}, while the clash tip holds no
		/// placeholder.
		/// </summary>
		public static string ClashDetection_ResultPanel_Headers_New_Tip => GetLocalizedString("For groups: total number of new clashes in the group. For clashes: shows whether this is a new clash (found during the last clash detection run).");
		public static string ClashDetection_ResultPanel_Headers_New_Group_Tip => GetLocalizedString("{0} new clashes in this group.");
		public static string ClashDetection_ResultPanel_Headers_New_Clash_Tip => GetLocalizedString("New clash (found during the last clash detection run).");
	}
}
