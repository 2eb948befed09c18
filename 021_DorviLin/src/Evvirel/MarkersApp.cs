using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using DorviLin;
using vim;
using vim.Switchback;
using ralveto;

namespace Evvirel
{
    /// <summary>
    /// The plug-in's side of the local service (ICadExporter, handed to AppMicroStationMaster): the
    /// GUI's export, sheet, view, selection and merge-data requests and the viewer's switchback
    /// requests, on MicroStation's UI thread (dispatcher), where the add-in was started.
    /// </summary>
    public class MarkersApp : ICadExporter, IProgressBarHolder, ISwitchbackSupporter
    {
        public static MarkersApp Instance;
        public Dispatcher dispatcher { get; private set; }
        public AppMicroStationMaster appMaster;
        public ProgressBar exportProgress { get; set; }

        public MarkersApp()
        {
            Instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void ExitApp(bool isOk)
        {
        }

        /// <summary>
        /// Tells the service's other apps which design file is active.
        /// </summary>
        public void PostDocumentActive()
        {
            var file = Session.Instance.GetActiveDgnFile();
            if (file == null)
                return;
            SLog.Write("MarkersApp DocumentActivated: '{0}'", file.GetFileName());
            appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = file.GetFileName(),
                result = (int)SMarkerApi.ResultStatus.Success,
            });
        }

        /// <summary>
        /// The 3D export (Export.DoExport), with the sheets when the request asks for them; the
        /// progress bar answers the GUI when it ends. One export at a time.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            SLog.Flush();
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = ExportArgs.ResCode.ERR_UNKNOWN, error_message = "Protocol conflict" }));
                return;
            }
            ExportArgs export_args;
            try { export_args = ExportArgs.Deserialize(data); }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = ExportArgs.ResCode.ERR_UNKNOWN, error_message = ex.Message }));
                return;
            }

            exportProgress = new ProgressBar(this, answer, progress);
            var result = amazon.lib.ResultInfo.Ok;
            try
            {
                Export.DoExport(export_args, exportProgress);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured: {0}", ex.ToString());
                result = new amazon.lib.ResultInfo(amazon.lib.Result.Exception, "Export 3D: exception " + ex.Message);
            }
            exportProgress?.End(result, "MicroStation");
        }

        /// <summary>
        /// The sheet picker: the active file's sheet models in SheetsWindow; the answer carries the
        /// export parameters with the sheets the user checked.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            ExportParams export_params = args.export_params;
            SheetContainer sheets = BenlteySheets.GetSheetList();
            if (sheets.m_sheets.Count == 0)
            {
                export_params.all_sheets = false;
                export_params.string_sheets = null;
                answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = export_params, is_cancel = false, is_prev = false }));
                return;
            }
            ShowSheetsWindow(sheets, args, answer);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ShowSheetsWindow(SheetContainer sheets, ExportSheetsDialog args, Action<byte[]> answer)
        {
            ExportParams export_params = args.export_params;
            var win = new SheetsWindow(sheets, export_params.string_sheets ?? new List<string>(), export_params);
            win.sing0.updateProperties(args.is_online, args.avatarUrl);
            bool? ok = win.ShowDialog();
            bool all_selected = true;
            List<SSheet> selected = win.GetSelectedSheets(ref all_selected);
            export_params.string_sheets = new List<string>();
            foreach (var sheet in selected)
                export_params.string_sheets.Add(sheet.TempFilePath + "|" + sheet.name);
            export_params.all_sheets = all_selected;
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = export_params, is_cancel = ok != true && !win.prev, is_prev = win.prev }));
        }

        /// <summary>
        /// The view slots of the 3D view groups, for the GUI's view choice.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(ExportNightViewsAndWorksets.SerializeToBytes(ViewPoints.GetListOfView()));
        }

        /// <summary>
        /// Whether the user has selected any element.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            bool is_select = false;
            try
            {
                ElementEnumerator selected = Utilities.ComApp.ActiveDesignFile.DefaultModelReference.GetSelectedElements();
                is_select = selected.MoveNext();
            }
            catch (Exception ex)
            {
                SLog.Write("OnIsSelected exception: {0}", ex.ToString());
            }
            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = is_select } }));
        }

        /// <summary>
        /// The model tree (active model, its displayed attachments and point clouds) that the
        /// linked models of an earlier export are matched against.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            CadMergeData cad_merge_data = null;
            try
            {
                cad_merge_data = MicroStationLinkMerger.GetMergeData();
            }
            catch (Exception ex)
            {
                SLog.Write("OnGetMergeData exception: {0}", ex.ToString());
            }
            answer(cad_merge_data != null ? CadMergeData.SerializeToBytes(cad_merge_data) : null);
        }

        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.OpNewMarker:
                    answer(new SMarkerApi
                    {
                        code = SMarkerApi.Code.OpNewMarker,
                        marker = new SMarker { GUID = Guid.NewGuid(), version = 1 },
                        result = (int)SMarkerApi.ResultStatus.Success,
                    });
                    break;
                default: answer(null); break;
            }
        }

        public PlainResponse From3d(From3d_Request request)
        {
            return Switchback(() => IssueTracker.OpMarkerView(request));
        }

        public PlainResponse FromIssue(From3d_Request request)
        {
            return Switchback(() => IssueTracker.OpMarkerView(request));
        }

        /// <summary>
        /// A clash shows its two elements as an issue does: the camera, then the selection.
        /// </summary>
        public PlainResponse FromClash(FromClash_Request request)
        {
            return Switchback(() => IssueTracker.OpMarkerView(new From3d_Request
            {
                CommonArgs = request.CommonArgs,
                Selected = request.Selected,
                VisualOperation = request.VisualOperation,
            }));
        }

        public PlainResponse From2d(From2d_Request request)
        {
            return Switchback(() => IssueTracker.OnIssue2DShow(request));
        }

        static PlainResponse Switchback(Action op)
        {
            try
            {
                op();
                return new PlainResponse { Result = Result.Success };
            }
            catch (Exception ex)
            {
                SLog.Write("Switchback exception: {0}", ex.ToString());
                return new PlainResponse { Result = Result.Fail };
            }
        }
    }
}
