/*
 * Shows a table of imported files, lets the user pick a target CAD for each, and returns the
 * choice as a Task. ShowWindow stores a TaskCompletionSource, binds the mapping list and shows the
 * window without blocking. OK completes the task with the edited list, while Cancel or closing
 * completes it with null. Each combo change recomputes every row's AvailableCads, so a CAD already
 * mapped to one file is not offered to the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BribeRo.Tabs;

namespace BribeRo.Windows
{
    public partial class MultiImportSceneLinkingWindow
    {
        /// <summary>
        /// Set on each ShowWindow call and cleared by OK, so the close that follows OK cannot
        /// overwrite its result with null.
        /// </summary>
        private TaskCompletionSource<List<ImportFileMappingItem>> _tcs;

        public MultiImportSceneLinkingWindow()
        {
            InitializeComponent();
            MappingTable.Loaded += SetDefaultWidth;
        }

        /// <summary>
        /// Sample rows, built afresh on each read; the repeated paths give duplicate rows.
        /// </summary>
        public static List<ImportFileMappingItem> DebugData => new List<ImportFileMappingItem>
        {
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house1.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house2.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house3.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house4.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house5.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house2.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\base\\terra.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house3.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house4.ifc" }),
            new ImportFileMappingItem(new vim.Rpc.Model { Path = "C:\\projects\\house5.ifc" }),
        };

        private List<MappedCad> CadList { get; set; }
        private List<ImportFileMappingItem> FileToCadMapping { get; set; }

        public Task<List<ImportFileMappingItem>> ShowWindow(List<MappedCad> cadList, List<ImportFileMappingItem> filesToCadsMapping, CancellationToken cancellationToken)
        {
            _tcs = new TaskCompletionSource<List<ImportFileMappingItem>>();
            // Cancelling the token closes the window through the dispatcher, since the token
            // callback may run on another thread.
            cancellationToken.Register(() => Dispatcher.BeginInvoke(new Action(Close)));

            SignButton.updateProperties();

            CadList = cadList;
            FileToCadMapping = filesToCadsMapping;

            // The caller's list is bound here and later returned as is, so edits made in the grid
            // are visible in the result.
            MappingTable.ItemsSource = FileToCadMapping;

            Show();

            // Returns at once; the task completes only when the window is answered or closed.
            return _tcs.Task;
        }

        private void SetDefaultWidth(object source, EventArgs e)
        {
            foreach (DataGridColumn col in MappingTable.Columns)
            {
                // Every column gets one star, so all columns share the width equally.
                col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
            foreach(var entry in FileToCadMapping)
            {
                // Records one statistic per row: CREATE when no CAD or the null entry is mapped,
                // APPEND otherwise.
                amazon.lib.Statistic.Add(
                    entry.MappedCad?.Cad == null
                        ? vim.StatActionType.DM_IMPORT_CREATE_CAD
                        : vim.StatActionType.DM_IMPORT_APPEND_CAD,
                    0f,
                    null
                );
            }
            // The result is set and then the source is dropped, so the Close below finds _tcs null
            // in CancelLinking and the mapping stands.
            _tcs?.TrySetResult(FileToCadMapping);
            _tcs = null;
            Close();
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Close and CancelLinking may both try to complete the task; TrySetResult turns the
            // second attempt into a no-op.
            Close();
            CancelLinking();
        }

        private void MultiImportSceneLinkingWindow_OnClosed(object sender, EventArgs e)
        {
            CancelLinking();
        }

        private void CancelLinking()
        {
            // A null result means the linking was cancelled; it is ignored when a result already
            // exists.
            _tcs?.TrySetResult(null);
        }

        private void ScenesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAvailableCads(FileToCadMapping, CadList);
        }

        /// <summary>
        /// MappedCad value in AvailableCads list should be the same instance
        /// as the MappedCad value in MappedCad property, to avoid bug where
        /// ComboBox.SelectedValue discards MappedCad.MappedCad value child assignments
        /// https://stackoverflow.com/questions/10457269/selectedvalue-in-combobox-not-working-giving-value-null
        /// </summary>
        internal static void UpdateAvailableCads(List<ImportFileMappingItem> fileToCadMapping, List<MappedCad> cadList)
        {
            foreach (var item in fileToCadMapping)
            {
                // A CAD is offered to a row when it is the null entry, when it is that row's
                // current mapping, or when IsSameCadType accepts the row's app id and path and no
                // row maps it yet. Example: A and B both match two rows and row 1 maps A, so row 1
                // gets null, A, B and row 2 gets null, B.
                item.AvailableCads = cadList.Where(mapped =>
                    mapped?.Cad == null ||
                    mapped == item.MappedCad ||
                    (mapped.Cad.IsSameCadType(item.AppId, item.FilePath) &&
                     fileToCadMapping.All(entry => entry.MappedCad != mapped)));
            }
        }
    }
}
