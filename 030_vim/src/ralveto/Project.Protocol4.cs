// New in the build: written from its callers (009 AppShareGUIMaster.cs, the issue/clash save through a core peer
// and its older project update): the project's issue revision and the save's request and answer.
using System;
using System.Text;
using amazon.lib;

namespace ralveto
{
    public partial class Project
    {
        // the changes id of the project's issues that the last load or save reached (009 reads it by its number)
        const db.ProjectParamType markersChangesIdParam = (db.ProjectParamType)2280;

        /// <summary>The revision of the project's issues that this copy holds.</summary>
        public uint Prj4_MarkersVersion
        {
            get { return (uint)ParamAsInt(markersChangesIdParam); }
            set
            {
                try_transaction_commit((dbc) =>
                {
                    dbc.InsertOrReplace(new db.ProjectParamAsInt { id = markersChangesIdParam, value = (int)value });
                    return ResultInfo.Ok;
                });
            }
        }

        /// <summary>The revision that this copy's updates were last applied to in this session; 0 when none were.</summary>
        public int Prj4_CurrentIndexUpdated { get; set; }

        /// <summary>Raised when the project's issue cache was cleared (the reason is given).</summary>
        public event Action<string> MarkersCacheCleared;

        /// <summary>The request data of an issue save; null when it can't be written.</summary>
        public byte[] Prj4_DoSaveMarkersOperation(vim.RJson.RpcSaveMarkersArgs args)
        {
            return vim.RJson.SaveMarkersArgsToBytes(args);
        }

        /// <summary>
        /// The project's issues to sync with the clashes, as an operation at the project's issue revision;
        /// empty while logged issue changes still wait to be uploaded.
        /// </summary>
        public byte[] Prj4_ExportClashes()
        {
            var log = vim.Marker.api.getCache()?.getLogMem();
            if (log != null && log.Count > 0)
                return new byte[0];
            return vim.RJson.OperationToBytes(new vim.RJson.DiffMarkersOperation { client_revision = Prj4_MarkersVersion });
        }

        public static bool Protocol4_ParseSaveMarkersResult(byte[] data, out vim.RJson.RpcSaveMarkers result)
        {
            result = data == null ? null : vim.RJson.ReadSaveMarkers(data);
            return result != null;
        }
    }
}
