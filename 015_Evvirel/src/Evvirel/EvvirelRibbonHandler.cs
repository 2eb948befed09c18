/*
 * Registers a Navisworks ribbon command plugin whose buttons start the Evvirel features.
 * ExecuteCommand maps each command id to an action, mostly methods on the shared
 * NavisToEvvirel.InternalInstance. CanExecuteCommand enables the buttons only when an open,
 * non-empty document exists, and for the clash buttons only when that document also has clash
 * data. The two issue buttons first broadcast a modal selection marker through appMaster and then
 * run their action.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using vviz = Autodesk.Navisworks.Api.VisualProperty;
using vim;
using Autodesk.Navisworks.Api;
using Timer = System.Windows.Forms.Timer;
using Exception = System.Exception;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using System.Windows;
using Title = Autodesk.Navisworks.Api.Title;
using SelectionA = Autodesk.Navisworks.Api.Selection;
using Application = Autodesk.Navisworks.Api.Application;
using static Autodesk.Navisworks.Api.Clash.DocumentExtensions;
using Evvirel;
using Evvirel.Navisworks;
using Clipboard = System.Windows.Forms.Clipboard;
using DialogResult = System.Windows.Forms.DialogResult;
using DataFormats = System.Windows.DataFormats;

namespace Evvirel
{
    // Ribbon strings and layout come from the named text and XAML resources. Each Command id here
    // must match a constant or literal below exactly for the switches to recognise it.
    // CallCanExecute.Always has Navisworks ask CanExecuteCommand for the state of these buttons.
    [Autodesk.Navisworks.Api.Plugins.Plugin("RalroTec.0.EvvirelHandler", "Daltalia",
        ToolTip = "CommandHandler1 tooltip",
        DisplayName = "CommandHandler1 display name")]
    [Autodesk.Navisworks.Api.Plugins.Strings("EvvirelHandler.txt")]
    [Autodesk.Navisworks.Api.Plugins.RibbonLayout("EvvirelHandler.xaml")]
    
    [Autodesk.Navisworks.Api.Plugins.RibbonTab("ID_Tab_1", DisplayName = "Tab 1 display name")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_1",
        DisplayName = "Button 1 display name",
        Icon = "evvirel_export_16.png", LargeIcon = "export3d.png",
        ToolTip = "Button 1 tooltip",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_2",
        DisplayName = "Button 2 display name",
        Icon = "issue_tracker_16.png", LargeIcon = "issue_tracker.png",
        ToolTip = "Button 2 tooltip",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_3",
        Icon = "new_issue_16.png", LargeIcon = "new_issue.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_4",
        Icon = "clash_export_16.png", LargeIcon = "clash_export.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]
    
    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_5",
        Icon = "clash_list_16.png", LargeIcon = "clash_list.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_6",
        Icon = "sheduler_16.png", LargeIcon = "sheduler.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_7",
        Icon = "link_settings_16.png", LargeIcon = "link_settings.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]

    [Autodesk.Navisworks.Api.Plugins.Command("ID_Tab_1_Panel_1_Button_8",
        Icon = "link_settings_16.png", LargeIcon = "link_settings.png",
        CallCanExecute = CallCanExecute.Always,
        CanToggle = true, LoadForCanExecute = true,
        ShortcutWindowTypes = "")]
    public class EvvirelRibbonHandler : Autodesk.Navisworks.Api.Plugins.CommandHandlerPlugin
    {
        // These ids are shared with the Command attributes above; a mismatch leaves the button
        // doing nothing and its enabled state at the CommandState default.
        private const string Export3dButton = "ID_Tab_1_Panel_1_Button_1";
        private const string IssueTrackerButton = "ID_Tab_1_Panel_1_Button_2";
        private const string NewIssueButton = "ID_Tab_1_Panel_1_Button_3";
        private const string ClashSyncButton = "ID_Tab_1_Panel_1_Button_4";
        private const string IntersectSearchSetsButton = "ID_Tab_1_Panel_1_Button_5";
        private const string ExportSchedulerButton = "ID_Tab_1_Panel_1_Button_6";
        private const string LinkToEvvirelButton = "ID_Tab_1_Panel_1_Button_7";
        // Ids not matched by any case fall through, and the method still returns 0.
        public override int ExecuteCommand(string commandId, params string[] parameters)
        {
            switch (commandId)
            {
                case Export3dButton: NavisToEvvirel.InternalInstance.OnButtonExport(); break;
                case IssueTrackerButton: IssueTrackerRibbonExecute(); break;
                case NewIssueButton: NewIssueRibbonExecute(); break;
                case ClashSyncButton: NavisToEvvirel.InternalInstance.OnButtonClashes(); break;
                // Opens the search set dialog statically rather than through NavisToEvvirel.
                case IntersectSearchSetsButton: ClashSearchSetParser.DoShowDialog(); break;
                case ExportSchedulerButton: NavisToEvvirel.InternalInstance.OnButtonNight(); break;
                case LinkToEvvirelButton: NavisToEvvirel.InternalInstance.OnButtonProjectLink(); break;
            }
            return 0;
        }

        public override CommandState CanExecuteCommand(string commandId)
        {
            var ret = new CommandState();

            // Every command stays visible; only IsEnabled varies with the document state.
            ret.IsVisible = true;

            switch (commandId)
            {
                case Export3dButton:
                case IssueTrackerButton:
                case NewIssueButton:
                case ExportSchedulerButton:
                case LinkToEvvirelButton:
                case "ID_Tab_1_Panel_1_Button_8": ret.IsEnabled = IsDocumentExist(); break;
                case ClashSyncButton:
                // The clash buttons need the document's clash extension, not just an open model.
                case IntersectSearchSetsButton: ret.IsEnabled = IsClashExist(); break;
            }

            return ret;
        }
        public override bool CanExecuteRibbonTab(string name)
        {
            // Keeps the tab available at all times and leaves enablement to CanExecuteCommand.
            return true;
        }

        public override bool TryShowCommandHelp(string name)
        {
            return true;
        }
        public static bool IsDocumentExist()
        {
            try
            {
                // Any exception while reading the main document counts as no document, so the
                // ribbon state query does not throw from here.
                if (Autodesk.Navisworks.Api.Application.MainDocument == null || Autodesk.Navisworks.Api.Application.MainDocument.IsClear)
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }


        public static bool IsClashExist()
        {
            try
            {
                // Same checks as IsDocumentExist plus a non-null clash extension from
                // DocumentExtensions.GetClash; exceptions again yield false.
                if (Autodesk.Navisworks.Api.Application.MainDocument == null || Autodesk.Navisworks.Api.Application.MainDocument.IsClear || Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument) == null)
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }
        public void IssueTrackerRibbonExecute()
        {
            // Returns without effect when the plugin instance has not been set up.
            if (NavisToEvvirel.InternalInstance == null)
                return;
            // The marker is posted before OnButtonActivate runs, so the modal selection setting
            // goes out ahead of the action.
            NavisToEvvirel.InternalInstance.appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.setModalSelection, result = 1 });
            NavisToEvvirel.InternalInstance.OnButtonActivate();
        }
        public void NewIssueRibbonExecute()
        {
            if (NavisToEvvirel.InternalInstance == null)
                return;
            // Same broadcast as the issue tracker path, followed by the new-issue action.
            NavisToEvvirel.InternalInstance.appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.setModalSelection, result = 1 });
            NavisToEvvirel.InternalInstance.OnButtonNewIssue();
        }
    }
}
