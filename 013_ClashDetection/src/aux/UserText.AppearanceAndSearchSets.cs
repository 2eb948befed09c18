using System;
using System.Linq;
using UnityEngine;
using ICSharpCode.SharpZipLib.GZip;
using System.Runtime.CompilerServices;

namespace aux
{
    public static partial class UserText
    {
#if true   // LOCALIZATION
        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_ApperancePanel controller task presenters
        //

        public static string AP_SelectOperation
        {
            get
            {
                return GetLocalizedString("Select operation");
            }
        }

        public static string AP_Presenters_Selection
        {
            get
            {
                return GetLocalizedString("Selection");
            }
        }

        public static string AP_Presenters_CustomSelection
        {
            get
            {
                return GetLocalizedString("Custom selection");
            }
        }

        public static string AP_Presenters_SectionBox
        {
            get
            {
                return GetLocalizedString("Section box");
            }
        }

        public static string AP_SaveAsNewAppearnceSet
        {
            get
            {
                return GetLocalizedString("Save as new appearance template");
            }
        }

        public static string AP_UpdateExistingAppearanceSet
        {
            get
            {
                return GetLocalizedString("Update existing appearance template");
            }
        }

        public static string AP_UpdateSelectedAppearanceSet // has a parameter
        {
            get
            {
                return GetLocalizedString("Update \"{0}\"");
            }
        }

        public static string AP_NewAppearanceTemplate
        {
            get
            {
                return GetLocalizedString("New appearance template");
            }
        }

        public static string AP_EnterNewATName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the new template");
            }
        }

        public static string AP_CantCreateSharedATCaption
        {
            get
            {
                return GetLocalizedString("The template will be visible to you only.\r\nYour project permissions don't allow creating shared appearance templates.");
            }
        }

        public static string AP_CreateSharedATCheckboxCaption
        {
            get
            {
                return GetLocalizedString("Share template with all project members");
            }
        }

        public static string VOP_Hide
        {
            get
            {
                return GetLocalizedString("Hide");
            }
        }

        public static string VOP_Unhide
        {
            get
            {
                return GetLocalizedString("Unhide");
            }
        }

        public static string VOP_Isolate
        {
            get
            {
                return GetLocalizedString("Isolate");
            }
        }

        public static string VOP_IsolateInTransparency
        {
            get
            {
                return GetLocalizedString("Isolate in transparency");
            }
        }

        public static string VOP_Transparent
        {
            get
            {
                return GetLocalizedString("Transparency");
            }
        }

        public static string VOP_ResetTransparency
        {
            get
            {
                return GetLocalizedString("Reset transparency");
            }
        }

        public static string VOP_Color
        {
            get
            {
                return GetLocalizedString("Color");
            }
        }

        public static string VOP_ResetColor
        {
            get
            {
                return GetLocalizedString("Reset color");
            }
        }

        public static string VOP_Require
        {
            get
            {
                return GetLocalizedString("Require");
            }
        }

        public static string VOP_Unrequire
        {
            get
            {
                return GetLocalizedString("Unrequire");
            }
        }

        public static string VOP_ResetAllColor
        {
            get
            {
                return GetLocalizedString("Reset all color");
            }
        }

        public static string VOP_ResetAllTransparency
        {
            get
            {
                return GetLocalizedString("Reset all transparency");
            }
        }

        public static string VOP_UnhideAll
        {
            get
            {
                return GetLocalizedString("Unhide all");
            }
        }

        public static string VOP_ShowAll
        {
            get
            {
                return GetLocalizedString("Show all");
            }
        }

        public static string VOP_UnrequireAll
        {
            get
            {
                return GetLocalizedString("Unrequire all");
            }
        }

        public static string GetVisualOperationName(SceneBuilder.VisualOperationEnum vop)
        {
            switch (vop)
            {
                case SceneBuilder.VisualOperationEnum.Hide:
                    return VOP_Hide;

                case SceneBuilder.VisualOperationEnum.Unhide:
                    return VOP_Unhide;

                case SceneBuilder.VisualOperationEnum.Isolate:
                    return VOP_Isolate;

                case SceneBuilder.VisualOperationEnum.IsolateInTransparency:
                    return VOP_IsolateInTransparency;

                case SceneBuilder.VisualOperationEnum.Transparent:
                    return VOP_Transparent;

                case SceneBuilder.VisualOperationEnum.ResetTransparency:
                    return VOP_ResetTransparency;

                case SceneBuilder.VisualOperationEnum.Color:
                    return VOP_Color;

                case SceneBuilder.VisualOperationEnum.ResetColor:
                    return VOP_ResetColor;

                case SceneBuilder.VisualOperationEnum.Require:
                    return VOP_Require;

                case SceneBuilder.VisualOperationEnum.Unrequire:
                    return VOP_Unrequire;

                case SceneBuilder.VisualOperationEnum.ResetAllColor:
                    return VOP_ResetAllColor;

                case SceneBuilder.VisualOperationEnum.ResetAllTransparency:
                    return VOP_ResetAllTransparency;

                case SceneBuilder.VisualOperationEnum.ShowAll:
                    return VOP_ShowAll;

                case SceneBuilder.VisualOperationEnum.UnhideAll:
                    return VOP_UnhideAll;

                case SceneBuilder.VisualOperationEnum.UnrequireAll:
                    return VOP_UnrequireAll;

                default:
                    return GetLocalizedString(vop.ToString());
            }
        }

        public static string AP_WarningWindow_MainText_SearchSetCouldNotBeFound
        {
            get
            {
                return GetLocalizedString("This search set could not be found in the project.");
            }
        }

        public static string AP_WarningWindow_DefaultAdditionalText
        {
            get
            {
                return GetLocalizedString("You could fix and update that search set in \"Find Objects\". Or select another search set for this visual operation.");
            }
        }

        public static string AP_WarningWindow_AdditionalText_WithPath   // two parameters
        {
            get
            {
                return GetLocalizedString("You could fix this by creating a \"{0}\" search set under \"{1}\". Or select another search set for this visual operation.");
            }
        }

        public static string AP_WarningWindow_AdditionalText_InRootFolder
        {
            get     // one parameter
            {
                return GetLocalizedString("You could fix this by creating a \"{0}\" search set. Or select another search set for this visual operation.");
            }
        }

        public static string AP_WarningWindow_AdditionalText_LinkToSharedSet    // one parameter
        {
            get
            {
                return GetLocalizedString("You could fix and update that by sharing search set \"{0}\". Or select another search set for this visual operation.");
            }
        }

        public static string AP_WarningWindow_SelectAnotherSet
        {
            get
            {
                return GetLocalizedString("Select another search set");
            }
        }

        public static string AP_WarningWindow_OpenInFindObjects
        {
            get
            {
                return GetLocalizedString("Open in Find Objects");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // Find Objects panel Appearance sets
        //

        public static string ApperanceTemplate
        {
            get
            {
                return GetLocalizedString("Appearance template");
            }
        }

        public static string AppearanceTemplates_EnterNewSetName
        {
            get
            {
                return GetLocalizedString("Enter new appearance set name");
            }
        }

        public static string AppearanceTemplates_RightClickMenu_SetAsHomeAppearance
        {
            get
            {
                return GetLocalizedString("Set as home appearance");
            }
        }

        public static string AppearanceTemplates_RightClickMenu_SetHomeToNone
        {
            get
            {
                return GetLocalizedString("Set home to none");
            }
        }

        public static string Import
        {
            get
            {
                return GetLocalizedString("Import");
            }
        }

        public static string AppearanceTemplates_RenameSetWindow_Title
        {
            get
            {
                return GetLocalizedString("Rename set");
            }
        }

        public static string AppearanceTemplates_RenameSetWindow_EnterSetName
        {
            get
            {
                return GetLocalizedString("Please enter the new name:");
            }
        }

        public static string AppearanceTemplates_ReorderMessage
        {
            get
            {
                return GetLocalizedString("Appearance templates will be reordered alphanumerically. You will still be able to drag them manually afterwards.");
            }
        }        

        public static string AT_Status_NotFoundInProject
        {
            get
            {
                return GetLocalizedString("Appearance template is not found in the project");
            }
        }

        public static string AT_Status_ContainsLinkToMissingSS
        {
            get
            {
                return GetLocalizedString("Appearance template contains a link to a missing Search set");
            }
        }

        public static string AT_Status_ContainsRecursiveLink
        {
            get
            {
                return GetLocalizedString("Appearance template contains a Search set with a recursive link to itself");
            }
        }

        public static string AT_Status_SharedContainsLinkToPersonal
        {
            get
            {
                return GetLocalizedString("Shared Appearance template contains a link to a personal Search set, and therefore won't work for other project members.");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // Find Objects panel SS Management pages
        //

        public static string AddTo3D
        {
            get
            {
                return GetLocalizedString("Add to 3D");
            }
        }

        public static string SS_NoTopLevelFolders
        {
            get
            {
                return GetLocalizedString("Currently you don't have folders to share.");
            }
        }

        public static string SS_HasntRightsToShare
        {
            get
            {
                return GetLocalizedString("You don't have permission for it.");
            }
        }

        public static string DeleteSelectedItemsMessage
        {
            get
            {
                return GetLocalizedString("Are you sure you want to delete selected items? This operation can't be undone.");
            }
        }     

        public static string SS_NewSearchSet
        {
            get
            {
                return GetLocalizedString("New search set");
            }
        }

        public static string SS_NewFolder
        {
            get
            {
                return GetLocalizedString("New folder");
            }
        }

        public static string SS_EnterNewFolderName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the folder:");
            }
        }

        public static string OpenIn     // has one parameter
        {
            get
            {
                return GetLocalizedString("Open in {0}");
            }
        }

        public static string SS_FindAll
        {
            get
            {
                return GetLocalizedString("Find all");
            }
        }        

        public static string SS_Renaming
        {
            get
            {
                return GetLocalizedString("Rename search set");
            }
        }

        public static string SS_EnterTheNewName
        {
            get
            {
                return GetLocalizedString("Please enter the new name:");
            }
        }

        public static string SS_CreateFolder
        {
            get
            {
                return GetLocalizedString("Create folder");
            }
        }

        public static string Export
        {
            get
            {
                return GetLocalizedString("Export");
            }
        }

        public static string SS_NewSet
        {
            get
            {
                return GetLocalizedString("New set");
            }
        }

        public static string SS_EnterSetName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the set:");
            }
        }

        // this one has parameter
        public static string SS_FolderWithFewProblematicSets
        {
            get
            {
                return GetLocalizedString("This folder contains {0} problematic Search Sets:");
            }
        }

        // this one has parameter
        public static string SS_FolderWithOneProblematicSet
        {
            get
            {
                return GetLocalizedString("This folder contains a problematic search set: {0}");
            }
        }

        public static string SS_CantDownloadSearchSetsForExport
        {
            get
            {
                return GetLocalizedString("Could not download serachset(s). Please check your internet connection");
            }
        }

        /////////////////////////////////////////////////////////////////////////////////
        // 
        // ProjectSearchSetsExtComtainerView messages
        // 

        public static string SSContainsLinkToMissingSSFormat
        {
            get
            {
                return GetLocalizedString("Search Set \"{0}\" contains a link to a missing search set: {1}.");
            }
        }

        public static string SSContainsRecursiveLinkNoPathFormat
        {
            get
            {
                return GetLocalizedString("Search Set \"{0}\" contains recursive link to itself.");
            }
        }

        public static string SSContainsRecursiveLinkToItselfWithPathFormat
        {
            get
            {
                return GetLocalizedString("Search Set \"{0}\" contains recursive link to itself: {1}.");
            }
        }

        public static string SSContainsRecursiveLinkWithPathFormat
        {
            get
            {
                return GetLocalizedString("Search Set \"{0}\" contains link to recursive search set \"{1}\": {2}");
            }
        }

        public static string SSSharedContainsLinkToPersonalSSFormat
        {
            get
            {
                return GetLocalizedString("Shared search set \"{0}\" contains a link to a personal search set \"{1}\", and therefore won't work for other project members.");
            }
        }

        public static string SS_CreateFolder_HasNotRightsToCreateSharedFolder
        {
            get
            {
                return GetLocalizedString("The folder will be visible to you only.\r\nYour project permissions don't allow creating shared folders");
            }
        }

        public static string SS_CreateFolder_CreateFolderInNonsharedFolder // parameter
        {
            get
            {
                return GetLocalizedString("The folder will be visible to you only (defined by the sharing settings of the parent folder \"{0}\")");
            }
        }

        public static string SS_CreateFolder_CreateFolderInSharedFolder // parameter
        {
            get
            {
                return GetLocalizedString("The folder will be visible to all project members (defined by the sharing settings of the parent folder \"{0}\").");
            }
        }

        public static string SS_CreateFolder_EnterFolderName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the folder");
            }
        }

        public static string SS_CreateFolder_CheckboxText
        {
            get
            {
                return GetLocalizedString("Share folder with all project members");
            }
        }

        public static string SS_CreateFolder_NewFolder
        {
            get
            {
                return GetLocalizedString("New folder");
            }
        }

        public static string SS_CreateSearchSet_RootFolderName
        {
            get
            {
                return GetLocalizedString("Root (no folder)");
            }
        }

        public static string SS_CreateSearchSet_InfoNotSharedSet
        {
            get
            {
                return GetLocalizedString("Search set will be visible only to you.\r\nIf you want to make it shared - you should put it into the shared folder.");
            }
        }
        
        public static string SS_CreateSearchSet_InfoSharedSet
        {
            get
            {
                return GetLocalizedString("Search set will be visible to all project members.");
            }
        }

        public static string SS_CreateSearchSet_InfoNoRights
        {
            get
            {
                return GetLocalizedString("Search set will be visible only to you.\r\nYour project permissions don't allow creating shared search sets");
            }
        }

        // Search set picked window
        public static string SSPicker_UserHasntRightsToEditSharedPresets
        {
            get
            {
                return GetLocalizedString("Your project permissions don't allow you to edit selected set");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_Selection controller
        //

        public static string SelectionInspector_LargeCustomSelectionMsg
        {
            get
            {
                return GetLocalizedString("Custom selection is too large, use search sets to narrow down your selection");
            }
        }

        public static string SelectionInspector_LargeMultistampMsgFormat
        {
            get
            {
                return GetLocalizedString("Too many objects selected. Current limit is {0}");
            }
        }
        public static string SelectionInspector_MultistampConfirmationMsgFormat2
        {
            get
            {
                return GetLocalizedString("You are about to create {0} stamp for each selected object. {1} stamps in total. Proceed?");
            }
        }
        public static string SelectionInspector_CreateXStampsFormat
        {
            get
            {
                return GetLocalizedString("Create {0} stamps");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        // Selection inspector

        public static string SelectionInspector_RemoveFromSelection
        {
            get
            {
                return GetLocalizedString("Remove from selection");
            }
        }

        public static string SelectionInspector_CreateStamp
        {
            get
            {
                return GetLocalizedString("Create stamp");
            }
        }

        public static string SelectionInspector_CreateIssue
        {
            get
            {
                return GetLocalizedString("Create issue");
            }
        }
        public static string SelectionInspector_CreateMultipeStamp
        {
            get
            {
                return GetLocalizedString("Create multiple stamps");
            }
        }

        public static string EnterValue
        {
            get
            {
                return GetLocalizedString("Enter value");
            }
        }

        public static string EnteredValueMustBeOfTypeFormat
        {
            get
            {
                return GetLocalizedString("Entered value doesn't match the expected data type ({0})");
            }
        }

        public static string EnteredValueMustBeOfTypeFormatExtended
        {
            get
            {
                return GetLocalizedString("Entered value doesn't match the expected data type ({0} - {1})");
            }
        }

        public static string LoadMore
        {
            get
            {
                return GetLocalizedString("Load more");
            }
        }

        public static string GoToFirstPage
        {
            get
            {
                return GetLocalizedString("Go to first page");
            }
        }

        public static string OnlyXElementsCouldBeSelectedFormat
        {
            get
            {
                return GetLocalizedString("Only {0} elements could be selected");
            }
        }

        public static string EnterXSymbolsFormat
        {
            get
            {
                return GetLocalizedString("Enter {0} symbols");
            }
        }
        public static string BelowSelectedPaths
        {
            get
            {
                return GetLocalizedString("Below selected paths");
            }
        }

        public static string SelectedPathsOnly
        {
            get
            {
                return GetLocalizedString("Selected paths only");
            }
        }

        public static string CannotAddConditionNoSelection
        {
            get
            {
                return GetLocalizedString("Can't add condition: nothing is selected");
            }
        }
        public static string InvalidCondition
        {
            get
            {
                return GetLocalizedString("Invalid condition");
            }
        }

        public static string OperationCannotBeExecutedReasonFormat
        {
            get
            {
                return GetLocalizedString("Operation can't be executed. Reason:{0}{1}");
            }
        }

        public static string NoItemsFoundOnCurrentSearchConditions
        {
            get
            {
                return GetLocalizedString("No items found based on the current search conditions");
            }
        }

        public static string ElementsOnly
        {
            get
            {
                return GetLocalizedString("Elements only");
            }
        }

        public static string NoItemsFoundInObjectsTreeWithElementOnlyEnabled
        {
            get
            {
                return string.Format(GetLocalizedString("You have \"{0}\" filter active. Untick it in the dropdown located to the right of the entry field to search for all objects."), aux.UserText.ElementsOnly);
            }            
        }

        public static string NoItemsFoundInFindItemsWithElementOnlyEnabled
        {
            get
            {
                return string.Format(GetLocalizedString("You have \"{0}\" filter active. Untick it at the bottom of the \"{1}\" panel to search for all objects."), aux.UserText.ElementsOnly, FindObjects);
            }
        }

        public static string Everywhere
        {
            get
            {
                return GetLocalizedString("Everywhere");
            }
        }

        public static string WithinSelection
        {
            get
            {
                return GetLocalizedString("Within selection");
            }
        }

        public static string WithinSearchSet
        {
            get
            {
                return GetLocalizedString("Within search set");
            }
        }

        public static string WithinAnotherSearchSet
        {
            get
            {
                return GetLocalizedString("Within another search set");
            }
        }

        public static string CustomSelection
        {
            get
            {
                return GetLocalizedString("Custom selection");
            }
        }

        public static string AndXMoreFormat
        {
            get
            {
                return GetLocalizedString("and {0} more");
            }
        }

        public static string FailedToLoadSearchSetReasonFormat
        {
            get
            {
                return GetLocalizedString("Couldn't load a search set. {0}");
            }
        }

        public static string FailedToLoadSearchSetNameReasonFormat
        {
            get
            {
                return GetLocalizedString("Couldn't load a search set \"{0}\". {1}");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_FindItemsController
        //
        //////////////////////

        public static string CheckYourInternetConnection
        {
            get
            {
                return GetLocalizedString("Check your internet connection.");
            }
        }

        public static string FI_SaveAsSetDropdown_UpdateCurrentSet
        {
            get
            {
                return GetLocalizedString("Update \"{0}\"");
            }
        }

        public static string FI_SaveUpdate_Tooltip
        {
            get
            {
                return GetLocalizedString("Save / update");
            }
        }

        public static string FI_ClearAll_Tooltip
        {
            get
            {
                return GetLocalizedString("Clear all");
            }
        }

        // Logical operator confusion alert
        public static string FI_ConfusingLogicals_Message
        {
            get
            {
                return GetLocalizedString(
@"Your query has a format similar to ""OR OR AND"" which is possibly an error.
Do you want to group OR conditions together?

Explanation:
In binary logic ""AND"" operator executes before ""OR"" operator.
For example
    condition1 OR condition2 AND condition3
Will be executed this way:
    condition1 OR (condition2 AND condition3)
While it is commonly desired to apply an AND condition after all objects are found with OR:
    (condition1 OR condition2) AND condition3
To achieve that OR conditions have to be grouped.");
            }
        }

        public static string FI_ConfusingLogicals_GroupORConditions
        {
            get
            {
                return GetLocalizedString("Group OR conditions");
            }
        }

        public static string FI_ConfusingLogicals_Skip
        {
            get
            {
                return GetLocalizedString("Skip");
            }
        }

        public static string FI_ConfusingLogicals_SkipDontShowAgain
        {
            get
            {
                return GetLocalizedString("Skip and don't show again");
            }
        }

        public static string FI_ConditionsNotComplete
        {
            get
            {
                return GetLocalizedString("Some conditions are not complete");
            }
        }

        public static string NewValue
        {
            get
            {
                return GetLocalizedString("New value");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_LoadUnloadLinksController
        // AM_SceneAndSchedulerV5Controller
        //

        public static string SceneAndSchedulerV5_Title_SceneAndScheduler
        {
            get
            {
                return GetLocalizedString("Model Management");
            }
        }

        public static string SceneAndSchedulerV5_Title_LoadUnloadLinks
        {
            get
            {
                return GetLocalizedString("Load / Unload models");
            }
        }

        public static string SceneAndSchedulerV5_SelectPreset
        {
            get
            {
                return GetLocalizedString("Select a preset");
            }
        }

        public static string SceneAndSchedulerV5_SaveCurrentSelection
        {
            get
            {
                return GetLocalizedString("This preset has been changed. Save changes?");
            }
        }

        public static string SceneAndSchedulerV5_RemoveScenesConfirmation
        {
            get
            {
                return GetLocalizedString("Are you sure you want to delete {0} selected scenes/models from the project?");
            }
        }

        public static string SceneAndSchedulerV5_ScheduleExport
        {
            get
            {
                return GetLocalizedString("Schedule export to Evvirel");
            }
        }

        public static string SceneAndSchedulerV5_CanNotRemoveHeads
        {
            get
            {
                return GetLocalizedString("Your access level doesn't allow to remove the following models: ");
            }
        }

        // Table columns (captions)
        public static string SceneAndSchedulerV5_Header_LastExported
        {
            get
            {
                return GetLocalizedString("Last exported");
            }
        }

        public static string SceneAndSchedulerV5_Header_LastExportedBy
        {
            get
            {
                return GetLocalizedString("Last exported by");
            }
        }

        public static string SceneAndSchedulerV5_Header_LastSynced
        {
            get
            {
                return GetLocalizedString("Last synced");
            }
        }

        public static string SceneAndSchedulerV5_Header_LastSyncedBy
        {
            get
            {
                return GetLocalizedString("Last synced by");
            }
        }

        public static string SceneAndSchedulerV5_Header_OriginalName
        {
            get
            {
                return GetLocalizedString("Original name");
            }
        }

        public static string SceneAndSchedulerV5_Header_Size
        {
            get
            {
                return GetLocalizedString("Size");
            }
        }

        public static string SceneAndSchedulerV5_Header_Positioning
        {
            get
            {
                return GetLocalizedString("Positioning");
            }
        }

        public static string SceneAndSchedulerV5_Header_UnitTransform
        {
            get
            {
                return GetLocalizedString("Transform");
            }
        }

        public static string SceneAndSchedulerV5_Header_EvvirelExportVersion
        {
            get
            {
                return GetLocalizedString("Evvirel version");
            }
        }

        public static string SceneAndSchedulerV5_Header_LinkID
        {
            get
            {
                return GetLocalizedString("Model ID");
            }
        }

        public static string SceneAndSchedulerV5_Scheduler_ReexportCAD
        {
            get
            {
                return GetLocalizedString("This file wasn't exported to Evvirel on this computer yet. Please open it in the corresponding program where it comes from, and set up Scheduled Export through Evvirel plugin.");
            }
        }

        public static string SceneAndSchedulerV5_Scheduler_NeedSameCadID
        {
            get
            {
                return GetLocalizedString("For files that are exported to Evvirel via plugins, you can only set up scheduled export for one file at a time. For directly imported files, you can only set up scheduled import for one or multiple files of the same type.");
            }
        }

        public static string SceneAndSchedulerV5_Scheduler_NotSupportedCAD
        {
            get
            {
                return GetLocalizedString("One of selected files was exported from CAD which currently does not support scheduling.");
            }
        }

        public static string SceneAndSchedulerV5_TransformColumn_Pattern
        {
            get
            {
                return GetLocalizedString("({0},{1},{2}) {3}, rotated {4} about ({5},{6},{7}) ");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_LoadUnloadLinks view

        public static string LoadUnloadLinks_CreatingLinksPresetInforamtion
        {
            get
            {
                return GetLocalizedString("Model presets can be created by project administrators only. They are shared across the whole project team.");
            }
        }

        public static string Update
        {
            get
            {
                return GetLocalizedString("Update");
            }
        }

        public static string LoadUnloadLinks_LinkPresetTip
        {
            get
            {
                return GetLocalizedString("Model presets are shared across all project members.");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_IssueTrackerController
        //

        // selected issue inspector
        public static string SelectedByIssue_AbsentLabel
        {
            get
            {
                return GetLocalizedString(" of {0} items absent");
            }
        }

        public static string ProjectsAuthWarning
        {
            get
            {
                return GetLocalizedString("Some of your projects are not showing up here. You will need to pass additional authentication to access them.");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_ActionsPanelController
        //

        public static string FitSectionBox
        {
            get
            {
                return GetLocalizedString("Fit section box around selection");
            }
        }

        public static string ShowProperties
        {
            get
            {
                return GetLocalizedString("Show properties");
            }
        }

        public static string UnselectAll
        {
            get
            {
                return GetLocalizedString("Unselect all");
            }
        }

        public static string EnterMultiselectMode
        {
            get
            {
                return GetLocalizedString("Enter multiselect mode");
            }
        }

        public static string UnhideAll
        {
            get
            {
                return GetLocalizedString("Unhide all");
            }
        }

        public static string ResetTransparencyAll
        {
            get
            {
                return GetLocalizedString("Reset transparency all");
            }
        }

        public static string ResetColorsAll
        {
            get
            {
                return GetLocalizedString("Reset colors all");
            }
        }

        public static string ResetRequireAll
        {
            get
            {
                return GetLocalizedString("Reset require all");
            }
        }

        public static string FocusOnObjects
        {
            get
            {
                return GetLocalizedString("Focus on objects");
            }
        }

        public static string FocusAndIsolateInTransparency
        {
            get
            {
                return GetLocalizedString("Focus and isolate in transparency");
            }
        }

        public static string LoadLinks
        {
            get
            {
                return GetLocalizedString("Load models");
            }
        }

        public static string UnloadLinks
        {
            get
            {
                return GetLocalizedString("Unload models");
            }
        }

        public static string UnloadOtherLinks
        {
            get
            {
                return GetLocalizedString("Unload other models");
            }
        }

        public static string SelectClashes
        {
            get
            {
                return GetLocalizedString("Select clashes");
            }
        }

        public static string SceneTransform
        {
            get
            {
                return GetLocalizedString("Scene transform");
            }
        }

        public static string PlacePointToRotateAround
        {
            get
            {
                return GetLocalizedString("{0}Double-click{1} to place a new rotation point. You can {2}drag{3} the point to adjust it.");
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // AM_EvvirelProjectControllerV2

        public static string OpenInViewonlyMode
        {
            get
            {
                return GetLocalizedString("Open in view-only mode");
            }
        }

        public static string UnarchiveAndOpen
        {
            get
            {
                return GetLocalizedString("Unarchive & open");
            }
        }

        public static string ArchivedProjectWillBeOpenedInViewonlyMode
        {
            get
            {
                return GetLocalizedString("Archived project '{0}' will be opened in view-only mode. Issue Tracker will only display issues cached on this device. In case you need to view all project issues or need to modify the project - you should unarchive it first.");
            }
        }

        public static string ProjectIsAlreadyOpenInEvvirelAtTheMoment
        {
            get
            {
                return GetLocalizedString("Project '{0}' is already open in Evvirel at the moment. If you proceed - it will be opened in view-only mode (no modifications will be allowed and Issue Tracker will only display issues cached on this device). If you don't need a second instance opened, just close this Evvirel app and find another one that has this project opened.");
            }
        }

        public static string SuspendedProjectWillBeOpenedInViewonlyMode
        {
            get
            {
                return GetLocalizedString("Suspended project '{0}' will be opened in view-only mode. Issue Tracker will only display issues cached on this device. In case you need to view all project issues or need to modify the project - you should make sure that project's host license is active.");
            }
        }

        ///////////////////////////////////////////////////////////////////////////////
        // Properties
        //
        public static string Properties_UserAddToSharedPresetWithoutAccess
        {
            get
            {
                return GetLocalizedString("You can't add selected properties to the shared set of favorite properties due to your current permissions. A new set will be created.");
            }
        }

        public static string Properties_AddToFavorites
        {
            get
            {
                return GetLocalizedString("Add to favorites");
            }
        }

        public static string Properties_RemoveFromFavorites
        {
            get
            {
                return GetLocalizedString("Remove from favorites");
            }
        }

        public static string Properties_NameOfNewSet
        {
            get
            {
                return GetLocalizedString("Name of the new set");
            }
        }

        public static string Properties_WantToRemove
        {
            get
            {
                return GetLocalizedString("Do you really want to delete the preset \"{0}\"?");
            }
        }

        public static string Properties_RemoveCustomCategory
        {
            get
            {
                return GetLocalizedString("Do you really want to delete the custom category \"{0}\"?");
            }
        }

        public static string Properties_Favorite
        {
            get
            {
                return GetLocalizedString("Favorite");
            }
        }

        public static string Properties_CantDeletePropertiesFromCategories
        {
            get
            {
                return GetLocalizedString("Can't delete properties from categories {0} because they are not user - defined");
            }
        }
        public static string Default
        {
            get
            {
                return GetLocalizedString("Default");
            }
        }
        public static string CreateNewPreset
        {
            get
            {
                return GetLocalizedString("Create new preset");
            }
        }
        public static string Properties_PresetContext_Edit
        {
            get
            {
                return GetLocalizedString("Edit");
            }
        }
        public static string Unshare
        {
            get
            {
                return GetLocalizedString("Unshare");
            }
        }
        public static string Share
        {
            get
            {
                return GetLocalizedString("Share");
            }
        }
        public static string Rename
        {
            get
            {
                return GetLocalizedString("Rename");
            }
        }
        public static string Duplicate
        {
            get
            {
                return GetLocalizedString("Duplicate");
            }
        }
        public static string Delete
        {
            get
            {
                return GetLocalizedString("Delete");
            }
        }
        public static string Properites_RenamePreset
        {
            get
            {
                return GetLocalizedString("Rename preset");
            }
        }
        public static string Properites_NewPreset
        {
            get
            {
                return GetLocalizedString("New preset");
            }
        }
        public static string Properites_EnterCurrentPresetName
        {
            get
            {
                return GetLocalizedString("Please enter the new name of the currnet preset:");
            }
        }
        public static string Properites_CommonProperties
        {
            get
            {
                return GetLocalizedString("Common properties of {0} selected objects");
            }
        }

        public static string Properties_CategoryWithSameName
        {
            get
            {
                return GetLocalizedString("Category with the same name already exists!");
            }
        }
        public static string Properties_NewCategory
        {
            get
            {
                return GetLocalizedString("New category");
            }
        }
        public static string Properties_EnterNewCategoryName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the new category:");
            }
        }
        public static string Properties_CreateNewSearch
        {
            get
            {
                return GetLocalizedString("Create new search");
            }
        }
        public static string Properties_AddToCurrentSearch
        {
            get
            {
                return GetLocalizedString("Add to current search");
            }
        }
        public static string Properties_FindTheSameProperties
        {
            get
            {
                return GetLocalizedString("Find the same properties");
            }
        }
        public static string Properties_CopyAll
        {
            get
            {
                return GetLocalizedString("Copy all");
            }
        }
        public static string Properties_CopyRows
        {
            get
            {
                return GetLocalizedString("Copy rows");
            }
        }
        public static string Properties_CopyValue
        {
            get
            {
                return GetLocalizedString("Copy value");
            }
        }
        public static string Properties_ExportToCSV
        {
            get
            {
                return GetLocalizedString("Export to CSV");
            }
        }

        public static string Properties_EditCustomProperty
        {
            get
            {
                return GetLocalizedString("Edit custom property");
            }
        }
        public static string Properties_ItemsSelectedMessage
        {
            get
            {
                return GetLocalizedString("{0} items selected");
            }
        }
        public static string Properties_CreateNewProperty
        {
            get
            {
                return GetLocalizedString("Create new property");
            }
        }
        public static string Properties_RenameCategory
        {
            get
            {
                return GetLocalizedString("Rename category");
            }
        }
        public static string Properties_EnterCurrentCategoryName
        {
            get
            {
                return GetLocalizedString("Please enter the new name of the category:");
            }
        }
        public static string Properties_ManageCustomProperties
        {
            get
            {
                return GetLocalizedString("Manage custom properties");
            }
        }
        public static string Properties_AddCustomProperty
        {
            get
            {
                return GetLocalizedString("Add custom property");
            }
        }
        public static string Properties_AddCustomProperty_ToAllSelected
        {
            get
            {
                return GetLocalizedString("all selected items");
            }
        }
        public static string Properties_AddCustomProperty_ToLastInteracted
        {
            get
            {
                return GetLocalizedString("last selected item");
            }
        }

        public static string Properties_DeleteCustomProperties
        {
            get
            {
                return GetLocalizedString("Delete {0} custom properties");
            }
        }
        public static string Properties_WishToDeleteCustomPropertiesFromLastInteracted
        {
            get
            {
                return GetLocalizedString("Do you wish to delete {0} custom properties from last interacted item?");
            }
        }
        public static string Properties_WishToDeleteCustomPropertiesFromSelectedItems
        {
            get
            {
                return GetLocalizedString("Do you wish to delete {0} custom properties from {1} selected items?");
            }
        }
        public static string Properties_WishToDeleteCustomPropertiesFromSelectedItem
        {
            get
            {
                return GetLocalizedString("Do you wish to delete {0} custom properties from selected item?");
            }
        }

        public static string PresetEditor_EnterNewSetName
        {
            get
            {
                return GetLocalizedString("Please enter the name of the new preset");
            }
        }

        public static string PresetEditor_EnterNewSetNameBasedOnDefault
        {
            get
            {
                return GetLocalizedString("Please enter the name of the new set of favorite properties. All selected properties will be added to that set.");
            }
        }

        public static string PresetEditor_CreateNewPreset_CheckboxCapiton
        {
            get
            {
                return GetLocalizedString("Share this preset with all project members");
            }
        }

        public static string PresetEditor_CreateNewPreset_NoRightsToCreateSharedPresetCaption
        {
            get
            {
                return GetLocalizedString("This preset will be visible to you only.\r\nYour project permissions don't allow creating shared favorite property presets.");
            }
        }

        public static string PresetEditor_SetActive
        {
            get
            {
                return GetLocalizedString("Set active");
            }
        }

        public static string PresetEditor_RenemaPresetCaption
        {
            get
            {
                return GetLocalizedString("Please enter the new name of the set of favorite properties.");
            }
        }

        // AM_GetNeedsUserInputGenericDropdown

        public static string TypeToSearchOrCreate
        {
            get
            {
                return GetLocalizedString("Type to search/create");
            }
        }

        public static string TypeToSearch
        {
            get
            {
                return GetLocalizedString("Type to search");
            }
        }

        public static string TypeToCreate
        {
            get
            {
                return GetLocalizedString("Type to create");
            }
        }
#endif
    }
}  // ~ namespace aux
