// New in the build: the RPC entry points that the service (024 AppCadMirrorServer) and the viewer
// (031 DorviLin.AppViewerMaster) call on the GUI by name, each joined to its body in
// AppShareGUI.xaml.cs. The bodies are matched by the request's fields and the answer's form:
// rpcRequestExport (night flag, project strings) and rpcRequestExportClashes answer MsgArg.asInt;
// rpcRequestProjectLink answers MsgArgInt (the opened viewer); rpcRequestLinkViewer (issues in
// the linked viewer) answers MsgArg.asInt; rpcRequestGetSwitchbackLink answers MsgArg.asBinary.
using System;
using DorviLin;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnImportRvtCadCheckBoxClash(data, answer);

        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnImportRvtCadCheckBoxClashOpenViewer(data, answer);

        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnImportCADChangesToExcel(data, answer);

        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnExportCADSelectionToExcel(data, answer);

        public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnImportAsLink(data, answer);

        public void RpcRequest_Export_StartToExcel(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnClashesToExcel(data, answer);

        public void RpcRequest_Export_AppendData(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnClashesAppendDataExcel(data, answer);

        public void RpcRequest_Export_FinalizeExport(AppCommon from, byte[] data, Action<byte[]> answer) => OpOnClashesFinishExcel(data, answer);
    }
}
