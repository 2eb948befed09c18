/*
 * Drives a WPF panel that edits a scheduled (night) export job. Show loads an ImportLocalLocation
 * and its ExportParams into the controls, and ActualizeNightParams writes the control state back
 * into those same objects. The caller passes a NightAnswerDelegate to Show. Whichever of the OK,
 * cancel, change or window-closed paths runs first takes that delegate, clears the Answer field
 * and invokes it, so each Show gives at most one answer. The host application id, taken from the
 * args, decides which controls are visible, and that visibility in turn decides which controls
 * ActualizeNightParams reads. The schedule is stored as a day bitmask plus a time-of-day tick
 * count, which is translated to and from 12-hour text fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using vim;
using static ralveto.Utils;
using BribeRo.Tabs.Overrides;
using DorviLin;

namespace BribeRo.Tabs
{
    /// <summary>
    /// Interaction logic for NightTab.xaml
    /// </summary>
    public partial class NightTab : UserControl, IExportParamsHolder
    {
        /// <summary>
        /// ok is true for OK and change, false for cancel, and null when the window closes. relink
        /// is true only from the change button, which passes no parameters.
        /// </summary>
        public delegate void NightAnswerDelegate(bool? ok, ImportLocalLocation night_params, bool relink);
        /// <summary>
        /// Pending callback set by Show; non-null means an answer is still owed. Each handler
        /// copies and clears it before invoking, so a second click, or a close after an answer,
        /// does nothing.
        /// </summary>
        internal NightAnswerDelegate Answer;
        /// <summary>
        /// Job being edited. It is assigned in Show and changed in place by ActualizeNightParams,
        /// so the object handed to the callback is the instance the caller passed in.
        /// </summary>
        private ImportLocalLocation night_params;
        /// <summary>
        /// Whether the job already had the active bit before Show forced it on. OK uses it to
        /// record a statistic only for newly scheduled jobs.
        /// </summary>
        private bool night_prevEnabled = false;
        /// <summary>
        /// Flag bit in days_of_week that sits above the seven day bits, 1 (Sunday) through 64
        /// (Saturday), so it can be set and tested without touching the day selection.
        /// </summary>
        public const int night_Active = 128;  // Power of 2.

        /// <summary>
        /// Proxies the job's export_params, so it only works after Show has assigned night_params.
        /// </summary>
        public ExportParams ExportParams { get { return night_params.export_params; } set { night_params.export_params = value; } }

        /// <summary>
        /// Bindable texts for the CAD file display. Both default to empty and are written only in
        /// Show, for hosts that show the file grid.
        /// </summary>
        public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register("FilePath", typeof(string), typeof(NightTab), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty FullFilePathProperty = DependencyProperty.Register("FullFilePath", typeof(string), typeof(NightTab), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty MultipleFilesProperty = DependencyProperty.Register("MultipleFiles", typeof(bool), typeof(NightTab), new FrameworkPropertyMetadata(false));

        public string FilePath { get { return (string)GetValue(FilePathProperty); } private set { SetValue(FilePathProperty, value); } }
        /// <summary>
        /// Falls back to FilePath when the full path is empty, so a binding always has text. For
        /// multiple files it holds one "- path" line per file.
        /// </summary>
        public string FullFilePath
        {
            get
            {
                string fullPath = (string)GetValue(FullFilePathProperty);
                if (!string.IsNullOrEmpty(fullPath))
                    return fullPath;
                return FilePath;
            }
            private set { SetValue(FullFilePathProperty, value); }
        }
        public bool MultipleFiles { get { return (bool)GetValue(MultipleFilesProperty); } private set { SetValue(MultipleFilesProperty, value); } }

        /// <summary>
        /// Invoked by the sheets button with this tab, so the owner can refresh the sheet selection
        /// held in ExportParams.
        /// </summary>
        internal Action<IExportParamsHolder> RequestSheetsUpdate;
        /// <summary>
        /// ExportViewsAndWorksets holds the host's views and worksets, which both Show and
        /// ActualizeNightParams use. FakeViews is passed by ref to OptionsTabs.SetupViewsComboBox,
        /// so that call can replace it.
        /// </summary>
        internal ExportNightViewsAndWorksets ExportViewsAndWorksets, FakeViews;

        public NightTab()
        {
            InitializeComponent();
            // Lets the hosting window size itself to this tab's content in both directions.
            SizeToContentTabOverride.ApplyTo(this, SizeToContent.WidthAndHeight);
        }

        /// <summary>
        /// Asks the owner to relink the job. It answers with ok true, no parameters and relink
        /// true, and it does not read the controls, so edits made on the tab are not copied back.
        /// </summary>
        private void night_button_change_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate Answer1 = Answer;
                Answer = null;
                Answer1.Invoke(true, null, true);
            }
        }
        /// <summary>
        /// Cancel still copies the control state into night_params before answering false, so the
        /// caller receives the edited object and decides what to keep.
        /// </summary>
        private void night_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate Answer1 = Answer;
                Answer = null;
                ActualizeNightParams();
                Answer1.Invoke(false, night_params, false);
            }
        }

        /// <summary>
        /// Called by the owner when the window closes. Like cancel, it saves the control state, but
        /// it answers with null so the caller can tell a close from an explicit cancel.
        /// </summary>
        internal void night_WindowClosed()
        {
            if (Answer != null)
            {
                NightAnswerDelegate Answer1 = Answer;
                Answer = null;
                ActualizeNightParams();
                Answer1.Invoke(null, night_params, false);
            }
        }
        /// <summary>
        /// Opens the workset dialog modally, passing it the shared ExportParams and the host's
        /// workset list. The owner window loses Topmost so it cannot cover the dialog. Topmost is
        /// put back only when the debug Topmost switch is on; otherwise the owner stays
        /// non-topmost.
        /// </summary>
        private void ConfigureWorksets_Click(object sender, RoutedEventArgs e)
        {
            WorksetsWindow worksetsWindow = new WorksetsWindow(ExportParams, ExportViewsAndWorksets.worksets);

            Window window = Window.GetWindow(this);
            window.Topmost = false;

            bool sendToTopmost = ralveto.Utils.Debug.Topmost;
            if (sendToTopmost)
                worksetsWindow.Topmost = true;

            worksetsWindow.ShowDialog();

            if (sendToTopmost)
                window.Topmost = true;
        }

        /// <summary>
        /// Copies the settings back into ExportParams and night_params. It reads the controls set
        /// up by Show and must run before a callback hands night_params out. Sync with central is
        /// forced on every time.
        /// </summary>
        private void ActualizeNightParams()
        {
            ExportParams.night_sync_with_central = true;
            ExportParams.model3d = OptionExportModel3d.IsChecked == true;
            // The texture combo is shown for one host only. There the choice sets both
            // render_appearance and the hi-res flag: Standard gives render_appearance true with
            // the hi-res bit cleared, and NoTextures gives false and also clears the bit.
            if (TexturesBlock.Visibility == Visibility.Visible)
            {
                ExportParams.render_appearance = Textures.TextureNames.NoTextures.CompareTo(TexturesComboBox.SelectedItem) != 0;
                if (Textures.TextureNames.HighResolutionTextures.CompareTo(TexturesComboBox.SelectedItem) == 0)
                {
                    ExportParams.exportFlags |= ExportParams.ExportFlags.EF_HI_RES_TEXTURES;
                }
                else
                {
                    ExportParams.exportFlags &= ~ExportParams.ExportFlags.EF_HI_RES_TEXTURES;
                }
            }
            else
            {
                // Other hosts use the plain checkbox and leave the hi-res flag unchanged.
                ExportParams.render_appearance = ExportTexturesCheckBox.IsChecked == true;
            }
            ExportParams.sheets = SheetsCheckBox.IsChecked == true;
            ExportParams.views = ExportViewpointsCheckBox.IsChecked == true;
            ExportParams.rooms = ExportRoomsCheckBox.IsChecked == true;
            ExportParams.areas = ExportAreasCheckBox.IsChecked == true;
            ExportParams.grids = ExportGridsCheckBox.IsChecked == true;
            ExportParams.lines = ExportLinesCheckBox.IsChecked == true;
            ExportParams.levels = true; // forcely export levels - otherwise evvirel-bridge does not import
            ExportParams.point_cloud = PointCloudCheckBox.IsChecked == true;
            // Converts the combo index to a distance. Show does the reverse with
            // GetClosestDistanceIndex, so a stored value that is not in the list snaps to the
            // nearest entry.
            ExportParams.pointCloudDistance = PointCloudDistance.GetByIndex(PointCloudQualityComboBox.SelectedIndex);
            ExportParams.night_suppress_all_popups = night_suppress_popup.IsChecked == true;

            // commit follows the cloud checkbox even when it is collapsed for local jobs; in that
            // case it keeps the value Show loaded.
            night_params.commit = night_cloud.IsChecked == true;

            // days&hours
            {
                // Each day bit is set or cleared on its own, so the active bit (128) set in Show
                // survives. Example: Monday and Friday checked gives 2 | 32 | 128 = 162.
                if (schedulePicker.cbMonday.IsChecked == true)
                    night_params.days_of_week |= 2;
                else
                    night_params.days_of_week &= ~2;
                if (schedulePicker.cbTuesday.IsChecked == true)
                    night_params.days_of_week |= 4;
                else
                    night_params.days_of_week &= ~4;
                if (schedulePicker.cbWednesday.IsChecked == true)
                    night_params.days_of_week |= 8;
                else
                    night_params.days_of_week &= ~8;
                if (schedulePicker.cbThursday.IsChecked == true)
                    night_params.days_of_week |= 16;
                else
                    night_params.days_of_week &= ~16;
                if (schedulePicker.cbFriday.IsChecked == true)
                    night_params.days_of_week |= 32;
                else
                    night_params.days_of_week &= ~32;
                if (schedulePicker.cbSaturday.IsChecked == true)
                    night_params.days_of_week |= 64;
                else
                    night_params.days_of_week &= ~64;
                if (schedulePicker.cbSunday.IsChecked == true)
                    night_params.days_of_week |= 1;
                else
                    night_params.days_of_week &= ~1;

                //Minutes
                Int32.TryParse(schedulePicker.tbHours.Text, out int hours);
                // Converts the 12-hour text to 24-hour form: the value is clamped to 1..12, 12
                // becomes 0, then PM adds 12. Examples: "12" AM gives 0 (midnight), "12" PM gives
                // 12, "7" PM gives 19. Unparsable text parses as 0 and is clamped to 1.
                if (hours < 1) hours = 1;
                if (hours > 12) hours = 12;
                if (hours == 12) hours = 0;
                if (schedulePicker.night_pm.Visibility == Visibility.Visible) hours += 12;

                // Minutes are clamped to 0..59, and unparsable text becomes 0.
                Int32.TryParse(schedulePicker.tbMinutes.Text, out int minutes);
                if (minutes < 0) minutes = 0;
                if (minutes > 59) minutes = 59;
                // The time is stored as TimeSpan ticks since midnight, which Show splits back into
                // the fields.
                TimeSpan timeSpan = new TimeSpan(hours, minutes, 0);
                night_params.time_of_day = timeSpan.Ticks;
            }

            // The combo index is used directly as an index into ExportViewsAndWorksets.views, so
            // the combo items must be in the same order as that list. With no items or no
            // selection, only the view name is cleared.
            if (night_views.Items.Count > 0 && night_views.SelectedIndex >= 0)
            {
                ExportParams.view = ExportViewsAndWorksets.views[night_views.SelectedIndex].name;
                ExportParams.view_uuid = ExportViewsAndWorksets.views[night_views.SelectedIndex].uuid;
            }
            else
            {
                ExportParams.view = null;
            }

            // With no host worksets, the selection is dropped. If none has been chosen yet, or the
            // load type is All, it is rebuilt from the worksets currently open in the host.
            // Otherwise the existing selection is kept.
            if (ExportViewsAndWorksets?.worksets == null || ExportViewsAndWorksets.worksets.Count == 0)
            {
                ExportParams.night_worksets = null;
            }
            else if (ExportParams.night_worksets == null || ExportParams.night_worksets.Count == 0 || ExportParams.worksets_load_type == (int)ExportParams.WorksetsLoadType.All)
            {
                List<ExportWorkset> tmp = new List<ExportWorkset>();
                foreach (var workset in ExportViewsAndWorksets.worksets)
                {
                    if (workset.open)
                        tmp.Add(new ExportWorkset() { uuid = workset.uuid, name = workset.name, open = workset.open });
                }
                ExportParams.night_worksets = tmp;
            }

            // Unless night_license_bim360 is checked, the other license type is stored, even when
            // the license group is hidden.
            ExportParams.night_license = night_license_bim360.IsChecked == true ? ExportParams.LicenseType.BIM360 : ExportParams.LicenseType.AdLM;

            // Units are read only when the combo is visible, which Show arranges for one host
            // only, so other hosts keep their stored units.
            if (units_comboBox.Visibility == Visibility.Visible)
                ExportParams.units = units_comboBox.SelectedIndex;
        }

        /// <summary>
        /// Inputs for Show. Setting appCad also derives AppType from its config, or -1 when it is
        /// null; Show maps AppType to a host id.
        /// </summary>
        internal class ShowNightArgs
        {
            private AppCadMirrorClient _appCad;
            public AppType AppType;
            public string exportTo;
            public ImportLocalLocation night_params;
            public bool isLocal;
            public ExportNightViewsAndWorksets exportNightViewsAndWorksets;
            public bool enable3d, enable2d, enableView;
            public bool isPointCloudImport;
            public AppCadMirrorClient appCad { get => _appCad; set { _appCad = value; AppType = value != null ? value.config.type : (AppType)(-1); } }
        }
        /// <summary>
        /// Loads night_params into the controls, arranges visibility for the host and stores answer
        /// as the pending callback. Later steps override earlier ones: OptionExportModel3d is first
        /// set from enable3d, then cleared if the host has views but the combo is empty, then
        /// forced on and hidden for hosts that always need a view selection.
        /// </summary>
        internal void Show(ShowNightArgs args, NightAnswerDelegate answer)
        {
            PointCloudDistance.UpdateNames();  // settings language could changed since PointCloudDistance has been called last time

            HostApp.Id hostAppId = AppShareGUIMaster.HostAppId(args.AppType);
            Answer = answer;
            night_params = args.night_params;
            // The hosts listed here have no views, so the view page is hidden, and an empty views
            // combo does not disable 3D export for them.
            bool hasViews = hostAppId != HostApp.Id.Sketchup && hostAppId != HostApp.Id.Rhino && hostAppId != HostApp.Id.Autocad && hostAppId != HostApp.Id.CIVIL3D
                && hostAppId != HostApp.Id.Inventor && hostAppId != HostApp.Id.Archicad && hostAppId != HostApp.Id.DYNAMO_SAP && hostAppId != HostApp.Id.DYNAMO_SANDBOX;
            if (!hasViews)
            {
                night_page_view.Visibility = Visibility.Collapsed;
            }
            // The workset page appears only for the REVIT host id.
            night_page_workset.Visibility = hostAppId == HostApp.Id.REVIT ? Visibility.Visible : Visibility.Collapsed;

            LinkedProjectNameLabel.Text = args.exportTo;

            // The previous active state is captured before the bit is forced on. Opening the tab
            // therefore marks the job active, and OK can still tell a new schedule from an
            // existing one.
            night_prevEnabled = (night_params.days_of_week & NightTab.night_Active) != 0;
            night_params.days_of_week |= NightTab.night_Active;
            ExportViewsAndWorksets = args.exportNightViewsAndWorksets;

            // A disabled capability both unchecks and locks its option, so ActualizeNightParams
            // later stores false for it.
            OptionExportModel3d.IsChecked = args.enable3d && ExportParams.model3d;
            OptionExportModel3d.IsEnabled = args.enable3d;

            ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;

            SheetsCheckBox.IsChecked = args.enable2d && ExportParams.sheets;
            SheetsCheckBox.IsEnabled = args.enable2d;

            ExportViewpointsCheckBox.IsChecked = args.enableView && ExportParams.views;
            if (!args.enableView)
            {
                ExportViewpointsCheckBox.IsEnabled = false;
            }

            ExportRoomsCheckBox.IsChecked = ExportParams.rooms;
            ExportAreasCheckBox.IsChecked = ExportParams.areas;
            ExportGridsCheckBox.IsChecked = ExportParams.grids;
            ExportLinesCheckBox.IsChecked = ExportParams.lines;
            PointCloudCheckBox.IsChecked = ExportParams.point_cloud;

            //visibilityAndHints
            {
                // Per-host visibility for the optional export checkboxes. SetupOptionsBlockVisual
                // later lays out whichever of them end up visible.
                VisualSettings visibilityAndHints = VisualSettings.GetByHost(hostAppId);

                SheetsBlock.Visibility = visibilityAndHints.SheetsBlockVisibility;
                ExportViewpointsCheckBox.Visibility = visibilityAndHints.ViewpointsCheckBoxVisibility;
                ExportRoomsCheckBox.Visibility = visibilityAndHints.RoomsCheckBoxVisibility;
                ExportAreasCheckBox.Visibility = visibilityAndHints.AreasCheckBoxVisibility;
                ExportGridsCheckBox.Visibility = visibilityAndHints.GridsCheckBoxVisibility;
                ExportLinesCheckBox.Visibility = visibilityAndHints.LinesCheckBoxVisibility;
                PointCloudBlock.Visibility = visibilityAndHints.PointCloudBlockVisibility;
            }

            PointCloudQualityComboBox.SelectedIndex = PointCloudDistance.GetClosestDistanceIndex(ExportParams.pointCloudDistance);

            // A point-cloud import shows the point-cloud block even when the host settings hide
            // it.
            if (args.isPointCloudImport)
            {
                PointCloudBlock.Visibility = Visibility.Visible;
            }

            night_cloud.IsChecked = night_params.commit;
            // Local jobs hide the cloud option, but its checked state is still loaded, so
            // ActualizeNightParams writes back the same commit value.
            if (args.isLocal)
            {
                night_cloud.Visibility = Visibility.Collapsed;
            }

            // Inverse of the bit mapping in ActualizeNightParams: Sunday is bit 1, Monday 2, and
            // so on up to Saturday 64.
            schedulePicker.cbMonday.IsChecked = (night_params.days_of_week & 2) != 0;
            schedulePicker.cbTuesday.IsChecked = (night_params.days_of_week & 4) != 0;
            schedulePicker.cbWednesday.IsChecked = (night_params.days_of_week & 8) != 0;
            schedulePicker.cbThursday.IsChecked = (night_params.days_of_week & 16) != 0;
            schedulePicker.cbFriday.IsChecked = (night_params.days_of_week & 32) != 0;
            schedulePicker.cbSaturday.IsChecked = (night_params.days_of_week & 64) != 0;
            schedulePicker.cbSunday.IsChecked = (night_params.days_of_week & 1) != 0;

            // Splits the stored ticks into 12-hour fields. Example: 13:05 shows PM with hours "1",
            // and 00:30 shows AM with hours "12". Minutes are written without zero padding, so 5
            // appears as "5".
            TimeSpan timeSpan = new TimeSpan(night_params.time_of_day);
            schedulePicker.tbMinutes.Text = timeSpan.Minutes.ToString();
            int hours = timeSpan.Hours;
            if (hours < 12)
            {
                schedulePicker.night_am.Visibility = Visibility.Visible;
                schedulePicker.night_pm.Visibility = Visibility.Collapsed;
            }
            else
            {
                schedulePicker.night_am.Visibility = Visibility.Collapsed;
                schedulePicker.night_pm.Visibility = Visibility.Visible;
                hours -= 12;
            }
            if (hours == 0) hours = 12;
            schedulePicker.tbHours.Text = hours.ToString();

            OptionsTabs.SetupViewsComboBox(ref FakeViews, ExportViewsAndWorksets, args.exportNightViewsAndWorksets, ExportParams, "evvirel scheduler", night_views);
            if (hasViews && night_views.Items.Count == 0)
            {
                OptionExportModel3d.IsChecked = false;
                OptionExportModel3d.IsEnabled = false;
            }

            //visualAndBuildLogic
            if (hostAppId == HostApp.Id.CIVIL3D || hostAppId == HostApp.Id.Inventor ||
                    hostAppId == HostApp.Id.DYNAMO_SANDBOX ||
                    hostAppId == HostApp.Id.Archicad || hostAppId == HostApp.Id.DYNAMO_SAP)
            {
                FileAndUnitsGrid.Visibility = Visibility.Visible;
                // For hosts that take files directly, cad_file_path may hold several paths joined
                // by Path.PathSeparator (';' on Windows). Example: "a\x.dwg;b\y.dwg" shows "x.dwg;
                // y.dwg", with a full text of "- a\x.dwg" and "- b\y.dwg" on separate lines.
                if (night_params.cad_file_path.Contains(Path.PathSeparator))
                {
                    MultipleFiles = true;
                    string[] tmp = night_params.cad_file_path.Split(Path.PathSeparator);
                    FilePath = String.Join("; ", tmp.Select(Path.GetFileName));
                    FullFilePath = String.Join("\n", tmp.Select(path => "- " + path));
                }
                else
                {
                    MultipleFiles = false;
                    // A single file shows its name followed by the full path in parentheses.
                    FilePath = Path.GetFileName(night_params.cad_file_path) + " (" + night_params.cad_file_path + ")";
                    FullFilePath = night_params.cad_file_path;
                }

                // Only this host uses the three-way texture combo. Its selection comes from
                // render_appearance plus the hi-res flag, mirroring ActualizeNightParams.
                if (hostAppId == HostApp.Id.CIVIL3D)
                {
                    ImportTextures.Visibility = Visibility.Collapsed;
                    TexturesBlock.Visibility = Visibility.Visible;
                    if (ExportParams.render_appearance)
                    {
                        if (ExportParams.exportFlags.HasFlag(ExportParams.ExportFlags.EF_HI_RES_TEXTURES))
                        {
                            TexturesComboBox.SelectedItem = Textures.TextureNames.HighResolutionTextures;
                        }
                        else
                        {
                            TexturesComboBox.SelectedItem = Textures.TextureNames.StandardTextures;
                        }
                    }
                    else
                    {
                        TexturesComboBox.SelectedItem = Textures.TextureNames.NoTextures;
                    }
                }
                else
                {
                    TexturesBlock.Visibility = Visibility.Collapsed;
                    ExportTexturesCheckBox.Visibility = HostApp.IsPluginSupportRenderAppearence(hostAppId) && !args.isPointCloudImport ? Visibility.Visible : Visibility.Collapsed;
                    ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;
                    ImportTextures.Visibility = hostAppId != HostApp.Id.Inventor && !args.isPointCloudImport ? Visibility.Visible : Visibility.Collapsed;
                }
                // These hosts have no model, link or options section. Collapsing
                // ExportOptionsCheckBoxBlock here is final, because SetupOptionsBlockVisual only
                // ever collapses it.
                OptionExportModel3d.Visibility = Visibility.Collapsed;
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
                LinkGrid.Visibility = Visibility.Collapsed;
                // A point-cloud import replaces the checkbox with a plain label and hides
                // textures.
                if (args.isPointCloudImport)
                {
                    PointCloudCheckBox.Visibility = Visibility.Collapsed;
                    PointCloudLabel.Visibility = Visibility.Visible;
                    ExportTexturesCheckBox.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Other hosts get the model, link and options sections. Textures use the checkbox
                // when the plugin supports render appearance and this is not a point-cloud import.
                FileAndUnitsGrid.Visibility = Visibility.Collapsed;
                OptionExportModel3d.Visibility = Visibility.Visible;
                LinkGrid.Visibility = Visibility.Visible;
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Visible;

                ImportTextures.Visibility = Visibility.Collapsed;
                if (HostApp.IsPluginSupportRenderAppearence(hostAppId) && !args.isPointCloudImport)
                {
                    ExportTexturesCheckBox.Visibility = Visibility.Visible;
                }
                else
                {
                    ExportTexturesCheckBox.Visibility = Visibility.Collapsed;
                }
            }

            night_suppress_popup.IsChecked = ExportParams.night_suppress_all_popups;
            night_suppress_popup.Visibility = HostApp.IsPluginSupportSuppressionOfModelErrors(hostAppId) ? Visibility.Visible : Visibility.Collapsed;

            // The units combo is shown only for the DYNAMO_SANDBOX host, which is also the only
            // case where ActualizeNightParams reads it.
            if (hostAppId == HostApp.Id.DYNAMO_SANDBOX)
            {
                units_comboBox.Visibility = Visibility.Visible;
                units_comboBox.SelectedIndex = ExportParams.units;
            }
            else
            {
                units_comboBox.Visibility = Visibility.Collapsed;
            }

            // The license choice is shown only for the two DYNAMO_BIM hosts, but both radio
            // buttons are always loaded from the stored value.
            night_license.Visibility = hostAppId == HostApp.Id.DYNAMO_BIM_DEVELOPMENT || hostAppId == HostApp.Id.DYNAMO_BIM_PRODUCTION ? Visibility.Visible : Visibility.Collapsed;
            night_license_adlm.IsChecked = ExportParams.night_license == ExportParams.LicenseType.AdLM;
            night_license_bim360.IsChecked = ExportParams.night_license == ExportParams.LicenseType.BIM360;

            // Runs after the earlier 3D settings, so it has the final word on OptionExportModel3d.
            if (HostApp.IsPluginAlwaysNeedExportViewSelection(hostAppId))
            {
                OptionExportModel3d.IsChecked = true;
                OptionExportModel3d.Visibility = Visibility.Collapsed;
            }

            // Must run last, after every checkbox visibility has been decided.
            SetupOptionsBlockVisual();
        }

        /// <summary>
        /// Lays out the visible checkboxes of ExportOptionsCheckBoxBlock row by row across its
        /// column definitions, skipping hidden ones so no gaps remain. Example: with 3 columns and
        /// 4 visible boxes, they take cells (0,0), (0,1), (0,2) and (1,0). If none is visible, the
        /// block is collapsed. A grid with no column definitions gives 0 columns, so each box moves
        /// to a new row in column 0.
        /// </summary>
        private void SetupOptionsBlockVisual()
        {
            int columns = ExportOptionsCheckBoxBlock.ColumnDefinitions.Count;
            int currentColumn = 0, currentRow = 0;
            foreach (var child in ExportOptionsCheckBoxBlock.Children.OfType<CheckBox>())
            {
                if (child.Visibility == Visibility.Visible)
                {
                    Grid.SetRow(child, currentRow);
                    Grid.SetColumn(child, currentColumn);

                    currentColumn++;
                    if (currentColumn >= columns)
                    {
                        currentColumn = 0;
                        currentRow++;
                    }
                }
            }

            if (currentRow == 0 && currentColumn == 0)
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// OK records a scheduling statistic only when the job was not active before Show. It then
        /// saves the controls, refreshes product info on ExportParams and answers ok true with the
        /// edited job.
        /// </summary>
        private void night_ok_Click(object sender, RoutedEventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate Answer1 = Answer;
                Answer = null;
                if (!night_prevEnabled)
                {
                    Dictionary<string, string> param = new Dictionary<string, string>
                    {
                        { "initiator", "exporter" }
                    };
                    amazon.lib.Statistic.Add(StatActionType.ScheduleOnWeb, 0, param);
                }
                ActualizeNightParams();
                ExportParams.updateProductInfo(true);
                Answer1.Invoke(true, night_params, false);
            }
        }

        /// <summary>
        /// Ignored when no answer is pending, that is, outside a Show session or after one has been
        /// answered.
        /// </summary>
        private void SelectSheetsButton_Click(object sender, EventArgs e)
        {
            if (Answer == null)
            {
                return;
            }
            RequestSheetsUpdate?.Invoke(this);
        }
        /// <summary>
        /// Enables the quality combo from the checkbox's current IsChecked value, so the combo is
        /// usable only while point clouds are exported.
        /// </summary>
        private void OptionExportPointCloud_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb1)
            {
                PointCloudQualityComboBox.IsEnabled = cb1.IsChecked == true;
            }
        }
        private void SelectModelsButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
