/*
 * Holds the host's sheet tree and the sheet selection dialog. CreateSheetsArray builds
 * m_root_container from the host's nested JSON and leaves out folders that end up empty. OnExport2
 * reads the tree for all-sheets exports, GetSheetDIR finds a sheet's folder path in it, and
 * OnSheets shows it in SheetsWindow and sends the chosen guids back as export parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using vim;
using LitJson;
using DorviLin;


namespace Evvirel
{
    #region IApiEvvirel

    // *******************************************************
    // Sheets
    // *******************************************************

    public partial class BridgeVIM5
    {

        [ComVisible(true)]
        public void ExportPhaseFilters(string jstring)
        {
        }
        /// <summary>
        /// The tree is replaced only when the whole JSON parses; on any error the old tree stays
        /// and the error is traced.
        /// </summary>
        [ComVisible(true)]
        public void CreateSheetsArray(string jstring)
        {
            try
            {
                JsonData sheets = JsonMapper.ToObject(jstring);
                m_root_container = CreateRecursiveSheetContainer(sheets);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"CreateSheetsArray: {e.Message}, stack: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Each node needs m_item_name, m_sheets (items with m_name, m_guid and m_number) and
        /// m_child. Sheets are added before child folders, and a child for which isEmpty is true is
        /// not added.
        /// </summary>
        private SheetContainer CreateRecursiveSheetContainer(JsonData sheet_item)
        {
            SheetContainer container = new SheetContainer(sheet_item["m_item_name"].GetString());
            foreach (JsonData item in sheet_item["m_sheets"])
            {
                var sheet = new vim.SSheet
                {
                    name = item["m_name"].GetString(),
                    guid = item["m_guid"].GetString(),
                    number = item["m_number"].GetString()

                };
                container.Add(sheet);
            }
            foreach (JsonData item in sheet_item["m_child"])
            {
                SheetContainer child_container = CreateRecursiveSheetContainer(item);
                if (!child_container.isEmpty())
                {
                    container.Add(child_container);
                }
            }
            return container;
        }

        /// <summary>
        /// Depth-first search starting from container, or from the root when container is null. It
        /// returns the folder names from the top down to the folder holding the sheet, or null if
        /// the sheet is not found. For example, with root &gt; Plans &gt; Level 1 holding the
        /// sheet, the search first yields [Level 1]; Plans is then inserted to give [Plans, Level
        /// 1], and the container named "root" is skipped. A sheet held directly by the starting
        /// container returns that container's own name.
        /// </summary>
        public List<string> GetSheetDIR(string guid, SheetContainer container)
        {

            if (container == null)
                container = m_root_container;
            if (container == null)
                return null;
            foreach (var sheet in container.m_sheets)
            {
#pragma warning disable
                if (sheet.guid == guid)
#pragma warning restore
                    return new List<string> { container.m_name };
            }

            foreach (var cont in container.m_childs)
            {
                var dir = GetSheetDIR(guid, cont);
                if (dir != null)
                {
                    //skip empty root dir
                    if (container.m_name != "root")
                        dir.Insert(0, container.m_name);
                    return dir;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the same export command as ShowExportDialog, but without storing any host
        /// callbacks.
        /// </summary>
        [ComVisible(true)]
        public void ShowSheetSelectorDialog(string jstring)
        {
            try
            {
                ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdExport(null);

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"ShowSheetSelectorDialog: {e.Message}, stack: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Queues the dialog at Background priority on the dispatcher of the calling thread, so
        /// this method returns at once and answer is called from that dispatcher after the dialog
        /// closes. If no tree has been received yet, nothing is answered.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var args = ExportSheetsDialog.Deserialize(data);
                var export_params = args.export_params;
                System.Windows.Threading.Dispatcher.CurrentDispatcher
                    .BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        var preselectionSheets = new List<string>();
                        if (export_params.string_sheets != null)
                        {
                            preselectionSheets = export_params.string_sheets;
                        }
                        if (m_root_container == null)
                        {
                            return;
                        }
                        var sheetsWindow = new SheetsWindow(m_root_container, preselectionSheets, export_params);
                        sheetsWindow.sing0.updateProperties(args.is_online, args.avatarUrl);
                        var response = sheetsWindow.ShowDialog();

                        var prev = false;
                        var selectedSheets = sheetsWindow.GetSelectedSheets(ref prev);

                        // No selection clears both the list and all_sheets. Otherwise all_sheets
                        // is true only when every sheet in the tree was chosen; for example, 5 of
                        // 5 sets it, but 3 of 5 does not.
                        if (selectedSheets.Count == 0)
                        {
                            export_params.string_sheets = null;
                            export_params.all_sheets = false;
                        }
                        else
                        {
                            export_params.string_sheets = new List<string>(selectedSheets.Count);
                            foreach (var sheet in selectedSheets)
                            {
                                export_params.string_sheets.Add(sheet.guid);
                            }
                            var count = 0;
                            m_root_container.GetSheetsCount(ref count);

                            export_params.all_sheets = count == export_params.string_sheets.Count;
                        }

                        // Closing the dialog without accepting it counts as a cancel, unless the
                        // window's prev flag is set, in which case is_prev is sent instead.
                        var selectone = new ExportSheetsDialog
                        {
                            export_params = export_params,
                            is_cancel = response != true && !sheetsWindow.prev,
                            is_prev = sheetsWindow.prev,
                        };

                        answer(ExportSheetsDialog.SerializeToBytes(selectone));
                    }));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"OnSheets: {e.Message}, stack: {e.StackTrace}");
            }
        }
    }
    #endregion
}
