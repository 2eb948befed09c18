/*
 * These handlers serve remote requests: three of them run a start, append and finish protocol for
 * exporting clashes to Excel, and the rest run export or link flows against a CAD mirror client
 * peer. Each handler is async void, resumes through the UI synchronization context before touching
 * shared state, and replies through the answer callback. The Excel handlers share the Exporter
 * field, which is non-null only between an accepted start and a finish. The CAD handlers log any
 * escaping exception, answer null and exit the application with code -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using vim;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        /// <summary>
        /// Opens an Excel clash export. A non-null Exporter means an export is already open, so a
        /// second start gets an Error response instead of replacing it.
        /// </summary>
        private async void OpOnClashesToExcel(byte[] data, Action<byte[]> answer)
        {
            // All three Excel handlers resume here before reading or writing Exporter, so they use
            // that field from the same context.
            await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
            var reqArg = Evvirel.Clashes.StartArgs.Deserialize(data);
            if (Exporter != null)
            {
                var resErr = new Evvirel.Clashes.ExportProtocolResponse { Status = Evvirel.Clashes.ExportProtocolStatus.Error, ErrorMessage = $"" +
                    $"Clashes export to Excel has been already started" };
                answer(Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(resErr));
                return;
            }
            // The exporter is stored before StartToExcel runs. StartToExcel reports its own failures
            // as an error response, and then the field is cleared so a later start request can be
            // accepted.
            Exporter = new ExcelExporter();
            var res = Exporter.StartToExcel(reqArg);
            if (res.Status == Evvirel.Clashes.ExportProtocolStatus.Error)
                Exporter = null;
            var resb = Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(res);
            answer(resb);
        }
        /// <summary>
        /// Adds a batch of clash data to the export opened by a start request. Without an open
        /// export it answers with an Error response.
        /// </summary>
        private async void OpOnClashesAppendDataExcel(byte[] data, Action<byte[]> answer)
        {
            await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
            var reqArg = Evvirel.Clashes.AppendDataToExportArgs.Deserialize(data);
            if (Exporter == null)
            {
                var resErr = new Evvirel.Clashes.ExportProtocolResponse
                {
                    Status = Evvirel.Clashes.ExportProtocolStatus.Error,
                    ErrorMessage = $"" +
                    $"Clashes export to Excel has not been started yet"
                };
                answer(Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(resErr));
                return;
            }
            // An Error status from AppendData does not clear Exporter, so the export stays open
            // until a finish request.
            var res = Exporter.AppendData(reqArg);
            var resb = Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(res);
            answer(resb);
        }
        /// <summary>
        /// Closes the open export. The request bytes are not read, and the reply is a
        /// SimpleResponse rather than an ExportProtocolResponse, so callers must decode finish
        /// replies with that type.
        /// </summary>
        private async void OpOnClashesFinishExcel(byte[] data, Action<byte[]> answer)
        {
            await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
            if (Exporter == null)
            {
                var resErr = new amazon.lib.SimpleResponse
                {
                    Result = amazon.lib.Result.ErrorBadArgument,
                    ErrorMessage = $"Clashes export to Excel has not been started yet"
                };
                answer(amazon.lib.SimpleResponse.SerializeToBytes(resErr));
                return;
            }
            var res = Exporter.FinalizeExport(null);
            // Exporter is cleared whatever FinalizeExport returned, so the next start request is
            // accepted.
            Exporter = null;
            var resb = amazon.lib.SimpleResponse.SerializeToBytes(res);
            answer(resb);
        }
        private async void OpOnImportRvtCadCheckBoxClash(byte[] data, Action<byte[]> answer)
        {
            try
            {
                // The argument carries an int peer id, a UInt64 session id, a bool for night mode
                // and, optionally, two strings for the project reference.
                var arg = DorviLin.MsgArg.Deserialize(data);
                var app_peer_id = arg.asInt.val;
                var _client_session_id = arg.asUInt64.val;
                var _nightMode = arg.asBool.val;
                // The as cast gives null when the peer is not an AppCadMirrorClient, and that null
                // is passed on to the export object.
                var proc = DorviLin.ServiceClient.Singleton.GetApp(app_peer_id) as DorviLin.AppCadMirrorClient;
                ralveto.ProjectReference projectRef = null;
                // The reference is built only when at least two strings are present. If asStrings
                // is null, the lifted comparison is false and projectRef stays null.
                if (arg.asStrings?.list.Count >= 2)
                    projectRef = new ralveto.ProjectReference(arg.asStrings.list[0], arg.asStrings.list[1], null);

                await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);

                var export = new ExportRegularOrNight(this, proc);
                // The state marks a regular export in progress. It goes back to Idle on the normal
                // path and in the outer catch.
                DirectImportState = DirectImportState.RegularExport;
                ExportRegularOrNight.ResultExport result;
                try
                {
                    result = await export.Exec(_nightMode ? ExportType.Night : ExportType.Regular, projectRef);
                }
                catch (Exception ex)
                {
                    // The exception is turned into a failed ResultExport, so the error is shown
                    // and End still runs and replies as on any other failure.
                    amazon.lib.Log.WriteError("ExportRegularOrNight", ex);
                    result = new ExportRegularOrNight.ResultExport(new  App.ResultExt
                        (DorviLin.RPC.Result.Exception, 
                        new amazon.lib.ResultInfo(amazon.lib.Result.ErrorBadArgument, ex.Message, null), ex.Message));
                }
                
                if (!result.IsOk)
                    showError(result.resExt);
                // End gets the answer callback with status 0 on success or -1 on failure, plus the
                // viewer peer id from the result.
                export.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id);

                DirectImportState = DirectImportState.Idle;
                
            }
            catch (Exception ex)
            {
                // Any other failure resets the state, logs, replies null and ends the application.
                DirectImportState = DirectImportState.Idle;
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
        /// <summary>
        /// Runs the link export and replies with the id of the opened viewer peer. That reply is
        /// sent even when the export failed.
        /// </summary>
        private async void OpOnImportRvtCadCheckBoxClashOpenViewer(byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);
                var app_peer_id = arg.asInt.val;
                var _client_session_id = arg.asUInt64.val;
                var proc = DorviLin.ServiceClient.Singleton.GetApp(app_peer_id) as DorviLin.AppCadMirrorClient;
                
                await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);

                var export = new ExportLink (this, proc);
                var result = await export.Exec(false);
                if (!result.IsOk)
                    showError(result.resExt);
                int viewerPeerId = export.OpenedViewerPeerId;
                var answerArg = new DorviLin.MsgArgInt
                {
                    val = viewerPeerId
                };
                answer(DorviLin.MsgArgInt.SerializeToBytes(answerArg));
                // The reply was already sent above, so End gets null instead of the callback.
                export.End(null, result.IsOk ? 0 : -1, 0);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
        private async void OpOnImportCADChangesToExcel(byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);
                var app_peer_id = arg.asInt.val;
                var _client_session_id = arg.asUInt64.val;
                var proc = DorviLin.ServiceClient.Singleton.GetApp(app_peer_id) as DorviLin.AppCadMirrorClient;
                await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
                // Exports CAD changes as clashes, with createNewSheet fixed to true.
                var export = new ExportMarkersOrClashes(this, proc, true);
                var result = await export.Exec(ExportType.Clashes);
                if (!result.IsOk)
                    showError(result.resExt);
                export.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
        private async void OpOnExportCADSelectionToExcel(byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);
                var app_peer_id = arg.asInt.val;
                // A missing bool argument leaves the default of true, so the selection goes to a
                // new sheet.
                bool createNewSheet = true;
                if (arg.asBool != null)
                    createNewSheet = arg.asBool.val;
                var proc = DorviLin.ServiceClient.Singleton.GetApp(app_peer_id) as DorviLin.AppCadMirrorClient;
                await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
                var export = new ExportMarkersOrClashes(this, proc, createNewSheet);
                var result = await export.Exec(ExportType.Markers);
                if (!result.IsOk)
                    showError(result.resExt);
                export.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
        /// <summary>
        /// Runs the link export and replies with the resulting switchback link, serialized into the
        /// binary field of a MsgArg.
        /// </summary>
        private async void OpOnImportAsLink(byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);
                var app_peer_id = arg.asInt.val;
                var proc = DorviLin.ServiceClient.Singleton.GetApp(app_peer_id) as DorviLin.AppCadMirrorClient;
                await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);
                var export = new ExportLink(this, proc);
                var result = await export.Exec(true);
                if (!result.IsOk)
                    showError(result.resExt);
                int status = result.IsOk ? 0 : -1;
                // Without a link, the reply is null and the status is -1, even if Exec reported
                // success.
                if (result.switchbackLink == null) {
                    status = -1;
                    answer(null);
                }
                else {
                    var bytes = DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBinary = vim.SwitchbackLink.SerializeToBytes(result.switchbackLink) });
                    answer(bytes);
                }
                // The answer was already given, so End receives null and only the status.
                export.End(null, status, 0);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
    }
}
