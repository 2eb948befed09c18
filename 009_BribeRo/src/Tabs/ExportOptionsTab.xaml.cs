/*
 * Binds an ExportParams object to a WPF options panel and hands the result back through a one-shot
 * Answer callback. Show copies the parameters into the controls, then hides or forces controls by
 * host app and visual settings, and on its first call lays out the visible checkboxes.
 * FillExportParamsFromForm copies the controls back. Each closing path (OK, Cancel, window close,
 * project or file change) clears Answer before calling it, so one Show yields at most one answer.
 * View, sheet and linked-model lists are fetched on demand through the Request delegates, which
 * this class only invokes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ralveto;
using vim;

namespace BribeRo.Tabs
{
    public partial class ExportOptionsTab : UserControl, IExportParamsHolder
    {
        /// <summary>
        /// Receives the currently selected view name from SelectModelsButton_Click.
        /// </summary>
        internal delegate void RequestLinksUpdateDelegate(string viewName);

        /// <summary>
        /// Pending callback for the current Show; it is null once answered, which turns every later
        /// button or close handler into a no-op until Show runs again.
        /// </summary>
        internal OptionsTabs.AnswerDelegate Answer;
        /// <summary>
        /// Called on the first drop-down to fill the views combo box; the Action it receives ends
        /// the session through ExportOptions_WindowClosed.
        /// </summary>
        internal Action<ComboBox, ExportParams, Action> RequestViewsUpdate;
        internal Action<IExportParamsHolder> RequestSheetsUpdate;
        internal RequestLinksUpdateDelegate RequestLinksUpdate;

        public vim.ExportParams ExportParams { get; set; }
        /// <summary>
        /// Holds the views once RequestViewsUpdate has loaded them; while it is null,
        /// FillExportParamsFromForm falls back to FakeViews, the list passed by ref to
        /// SetupViewsComboBox in Show.
        /// </summary>
        internal vim.ExportNightViewsAndWorksets ExportViewsAndWorksets;
        internal vim.ExportNightViewsAndWorksets FakeViews;
        /// <summary>
        /// Title text as first read, kept so that repeated ShowConfigDiff calls start from it and
        /// do not stack '*' marks.
        /// </summary>
        private string initialTitleContent;
        /// <summary>
        /// Makes SetupOptionsBlockVisual run only on the first Show, since it moves checkboxes into
        /// fixed grid cells.
        /// </summary>
        bool _firstSessionOpen = true;

        public ExportOptionsTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show * postfix and show ToolTip with customized LogFlags and Options if it's there
        /// </summary>
        internal static void ShowConfigDiff(HostApp.Id cadHostId, Label Title, ref string initialTitleContent)
        {
            // The untouched title is cached once and reused afterwards, so a title 'Options'
            // becomes 'Options*' at most, never 'Options**'.
            if (initialTitleContent == null)
            {
                initialTitleContent = Title.Content.ToString();
            }

            var title = initialTitleContent;
            var tooltip = string.Empty;
            var color = Title.Foreground;

            if (Utils.GlobalConfig.LogFlags != Utils.GlobalConfig.LogFlag.None)
            {
                tooltip = $"LogFlags:{Environment.NewLine}  [{Utils.GlobalConfig.LogFlags}]";
                color = Brushes.DarkBlue;
            }

            var diff = Utils.GlobalConfig.ConfigFile.GetDifference(cadHostId);

            // The tooltip has up to two parts, the log flags line and the host's config
            // difference, joined by a newline; with flags set and diff 'A=1' it reads 'LogFlags:',
            // '  [flags]', 'A=1' on three lines.
            if (string.IsNullOrEmpty(tooltip))
            {
                tooltip = diff;
            }
            else if (!string.IsNullOrEmpty(diff))
            {
                tooltip += Environment.NewLine;
                tooltip += diff;
            }

            // Any non-empty tooltip marks the title with '*' and dark blue; with neither part the
            // title keeps its original text and current foreground.
            if (!string.IsNullOrEmpty(tooltip))
            {
                title += "*";
                color = Brushes.DarkBlue;
                Title.ToolTip = tooltip;
            }

            Title.Foreground = color;
            Title.Content = title;
        }

        internal void Show(OptionsTabs.ShowArgs args, OptionsTabs.AnswerDelegate answer)
        {
            PointCloudDistance.UpdateNames();

            // The host id comes from the config type of the CAD app object and drives every
            // visibility choice below.
            var cadHostAppId = AppShareGUIMaster.HostAppId(((DorviLin.AppCommon)args.AppCad).config.type);

            ExportParams = args.ExportParams;
            Answer = answer;

            LinkedProjectNameLabel.Text = args.ExportTo;
            LinkedProjectNameLabel.ToolTip = args.ExportTo;
            // A checkbox is checked only when its feature is both enabled for this call and on in
            // the saved params.
            OptionExportModel3d.IsChecked = args.Enable3d && ExportParams.model3d;
            OptionExportModel3d.IsEnabled = args.Enable3d;
            ShowConfigDiff(cadHostAppId, Title, ref initialTitleContent);

            ChangeLinkedProjectButton.Visibility = Visibility.Visible;
            ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;
            ExportSheetsCheckBox.IsChecked = args.Enable2d && ExportParams.sheets;
            ExportSheetsCheckBox.IsEnabled = args.Enable2d;
            ExportViewpointsCheckBox.IsChecked = args.EnableView && ExportParams.views;
            ExportViewpointsCheckBox.IsEnabled = args.EnableView;
            ExportRoomsCheckBox.IsChecked = ExportParams.rooms;
            ExportAreasCheckBox.IsChecked = ExportParams.areas;
            ExportGridsCheckBox.IsChecked = ExportParams.grids;
            ExportLinesCheckBox.IsChecked = ExportParams.lines;
            // The combo index equals the TriangQual enum value, and FillExportParamsFromForm casts
            // it back the same way, so item order must match the enum.
            CurveTriangulationComboBox.SelectedIndex = (int)ExportParams.Triangulation_Quality;
            ExportPointCloudCheckBox.IsChecked = ExportParams.point_cloud;

            // Show/hide visibility Element
            var visualSettings = VisualSettings.GetByHost(cadHostAppId);
            var pluginSupportViewSelection = HostApp.IsPluginSupportExportViewSelection(cadHostAppId);

            if (!pluginSupportViewSelection)
            {
                ViewsComboBox.Visibility = Visibility.Collapsed;
            }
            if (cadHostAppId == HostApp.Id.PUBLISHER)
            {
                // 3d option is always enabled for it to publish at least one 3d file
                OptionExportModel3d.IsChecked = true;
                OptionsViewBlock.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsImportPlugin(cadHostAppId) || HostApp.IsPluginAlwaysNeedExportViewSelection(cadHostAppId))
            {
                // hide the 3d option for importer plugins, since file importer will be always without 3d options (Cube Layouts, Moves Sheets)
                OptionExportModel3d.IsChecked = true;
                OptionExportModel3d.Visibility = Visibility.Collapsed;

                // parent files don't have the first combobox, so change the text
                SelectViewText.Content = LocResources.Resources.SelectView;
                SelectViewText.Padding = new Thickness(0, 0, 0, 0);

                // move the dropdown below since we have 3d option hidden
                var margin = ViewsComboBox.Margin;
                margin.Left = 0;
                ViewsComboBox.Margin = margin;

                // move all checkboxes below since we have 3d option and the top dropdown hidden
                ExportOptionsBlock.Margin = new Thickness(0, 0, 0, 0);
            }

            if (cadHostAppId == HostApp.Id.EXTERNAL_IMPORT)
            {
                // 'Export Textures' doesn't fit - rename it to 'Import Textures'
                ExportTexturesCheckBox.Content = LocResources.Resources.ImportTextures;
            }

            SheetsBlock.Visibility = visualSettings.SheetsBlockVisibility;
            CurveTriangulationBlock.Visibility = visualSettings.CurveTriangulationBlockVisibility;
            ExportViewpointsCheckBox.Visibility = visualSettings.ViewpointsCheckBoxVisibility;
            ExportRoomsCheckBox.Visibility = visualSettings.RoomsCheckBoxVisibility;
            ExportAreasCheckBox.Visibility = visualSettings.AreasCheckBoxVisibility;
            ExportGridsCheckBox.Visibility = visualSettings.GridsCheckBoxVisibility;
            ExportLinesCheckBox.Visibility = visualSettings.LinesCheckBoxVisibility;
            ExportTexturesCheckBox.Visibility = visualSettings.TexturesCheckBoxVisibility;

            // This runs after the visual settings so that TexturesCheckBoxVisibility cannot
            // overwrite the collapse.
            if (args.IsPointCloudImport)
            {
                ExportTexturesCheckBox.Visibility = Visibility.Collapsed;
            }

            PointCloudBlock.Visibility = visualSettings.PointCloudBlockVisibility;
            // A distance of zero selects index 1; any other value is matched to the nearest entry
            // known to PointCloudDistance.
            ExportPointCloudQualityComboBox.SelectedIndex = ExportParams.pointCloudDistance == 0 ? 1 : PointCloudDistance.GetClosestDistanceIndex(ExportParams.pointCloudDistance);

            // Fills ViewsComboBox; when the host supports view selection but the box ends up
            // empty, 3D export is unchecked and locked.
            OptionsTabs.SetupViewsComboBox(ref FakeViews, ExportViewsAndWorksets, args.ExportViews, ExportParams, "{3D}", ViewsComboBox);
            if (pluginSupportViewSelection && ViewsComboBox.Items.Count == 0)
            {
                OptionExportModel3d.IsChecked = false;
                OptionExportModel3d.IsEnabled = false;
            }

            // Layout runs once, after all visibilities above are set, so it reflects the
            // checkboxes the first Show left visible.
            if (_firstSessionOpen)
            {
                SetupOptionsBlockVisual();
                _firstSessionOpen = false;
            }
        }

        /// <summary>
        /// Rearange visible checkbox in uniform grid layout (reset margin)
        /// example:
        /// ☐ A  ☐ B  ☐ C
        /// ☐ D  ☐ --   --
        /// </summary>
        private void SetupOptionsBlockVisual()
        {
            // Visible checkboxes are placed row by row; with 3 columns and A, B, C, D visible they
            // go to cells (0,0), (0,1), (0,2), (1,0), and hidden ones keep their old cell.
            var colCount = ExportOptionsCheckBoxBlock.ColumnDefinitions.Count;
            var currentCol = 0;
            var currentRow = 0;
            var checkBoxes = ExportOptionsCheckBoxBlock.Children.OfType<CheckBox>();
            foreach (CheckBox child in checkBoxes)
            {
                if (child.Visibility == Visibility.Visible)
                {
                    if (currentRow == 0)
                    {
                        // First-row checkboxes lose their top margin so the grid starts flush.
                        var margin = child.Margin;
                        margin.Top = 0;
                        child.Margin = margin;
                    }

                    Grid.SetRow(child, currentRow);
                    Grid.SetColumn(child, currentCol);

                    currentCol++;
                    if (currentCol >= colCount)
                    {
                        currentCol = 0;
                        currentRow++;
                    }
                }
            }

            // After any checkbox is placed, either the column or the row counter is above zero, so
            // both at zero means none was placed.
            if (currentRow == 0 && currentCol == 0)
            {
                // no visible checkboxes - hide container
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
            }
        }

        private void ViewComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (!(sender is ComboBox viewsComboBox))
                return;
            if (ExportViewsAndWorksets != null) // already populated
                return;
            if (!viewsComboBox.IsDropDownOpen) // this event is called twice - for closing too
                return;
            // The combo is disabled while the request runs; the callback passed ends the session
            // through ExportOptions_WindowClosed.
            viewsComboBox.IsEnabled = false;
            RequestViewsUpdate?.Invoke(viewsComboBox, ExportParams, () => ExportOptions_WindowClosed());
        }

        internal void FillExportParamsFromForm()
        {
            // Each checkbox maps as IsChecked == true, so an indeterminate (null) state counts as
            // off.
            ExportParams.model3d = OptionExportModel3d.IsChecked == true;
            ExportParams.render_appearance = ExportTexturesCheckBox.IsChecked == true;
            ExportParams.sheets = ExportSheetsCheckBox.IsChecked == true;
            ExportParams.views = ExportViewpointsCheckBox.IsChecked == true;
            ExportParams.rooms = ExportRoomsCheckBox.IsChecked == true;
            ExportParams.areas = ExportAreasCheckBox.IsChecked == true;
            ExportParams.grids = ExportGridsCheckBox.IsChecked == true;
            ExportParams.lines = ExportLinesCheckBox.IsChecked == true;
            ExportParams.Triangulation_Quality = (ExportParams.TriangQual)CurveTriangulationComboBox.SelectedIndex;
            // Levels are always exported; no control sets them.
            ExportParams.levels = true;
            ExportParams.point_cloud = ExportPointCloudCheckBox.IsChecked == true;
            ExportParams.pointCloudDistance = PointCloudDistance.GetByIndex(ExportPointCloudQualityComboBox.SelectedIndex);

            // The view fields are cleared first, so with no selection the params carry null rather
            // than a stale view.
            ExportParams.view = null;
            ExportParams.view_uuid = null;

            if (ViewsComboBox.Items.Count > 0 && ViewsComboBox.SelectedIndex >= 0)
            {
                // The selected index is used directly on the views list, so combo items must
                // follow that list's order; loaded views take priority over FakeViews.
                var views = ExportViewsAndWorksets ?? FakeViews;               
                ExportParams.view = views.views[ViewsComboBox.SelectedIndex].name;
                ExportParams.view_uuid = views.views[ViewsComboBox.SelectedIndex].uuid;
            }

            ExportParams.show_editor = DevelopementShowEditorCheckBox.IsChecked == true;
            ExportParams.show_do_import = DevelopementShowDoImportCheckBox.IsChecked == true;
        }

        private void SelectSheetsButton_Click(object sender, EventArgs e)
        {
            // Sheet selection is only offered while an answer is still pending.
            if (Answer == null)
                return;
            RequestSheetsUpdate?.Invoke(this);
        }

        internal void ExportOptions_WindowClosed()
        {
            // Answer is taken and cleared before use, so a re-entrant click or close during the
            // callback finds null and returns.
            if (Answer == null) return;

            var answer = Answer;
            Answer = null;

            FillExportParamsFromForm();

            // Closing the window reports null as the first argument, with the form values still
            // saved into ExportParams.
            answer(null, ExportParams, false);
        }

        private void ImportFileChangeButton_Click(object sender, EventArgs e)
        {
            if (Answer == null) return;

            var answer = Answer;
            Answer = null;

            // Changing the import file answers true with no params and true as the last argument;
            // the form is not read back.
            answer(true, null, true);
        }

        private void ChangeLinkedProjectButton_Click(object sender, EventArgs e)
        {
            if (Answer == null) return;

            var answer = Answer;
            Answer = null;

            // Gives the same answer as ImportFileChangeButton_Click.
            answer(true, null, true);
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (Answer == null) return;

            var answer = Answer;
            Answer = null;

            FillExportParamsFromForm();

            // Cancel still saves the form into ExportParams but answers false.
            answer(false, ExportParams, false);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            if (Answer == null) return;

            var answer = Answer;
            Answer = null;

            FillExportParamsFromForm();
            // Only OK calls updateProductInfo before answering true.
            ExportParams.updateProductInfo(false);

            answer(true, ExportParams, false);
        }

        private void Coordinate_LostFocus(object sender, RoutedEventArgs e)
        {
            var input = e.Source as TextBox;
            if (input == null)
                return;

            double val;
            // The TryParse result is ignored: unparsable text leaves val at 0, so the box shows
            // '0'; in an en-US culture '1,234.50' is rewritten as '1234.5'.
            double.TryParse(input.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentUICulture, out val);
            input.Text = val.ToString(CultureInfo.CurrentUICulture);
        }

        private void DevelopementOptionsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SelectModelsButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the selected view as a string; this is null when nothing is selected.
            RequestLinksUpdate?.Invoke((string)ViewsComboBox.SelectedItem);
        }
    }
}
