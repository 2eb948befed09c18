// New in the build: written from its callers (009 AppShareGUIMaster.cs, the issue/clash save through a core peer):
// the request and answer of an issue save in their JSON form, plain fields as the callers read and write them.
using System;
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace vim
{
    /// <summary>What the peer did with an issue or clash save.</summary>
    public enum MarkerActionResult
    {
        ST_NEED_SEND_MARKERS,
        ST_NOT_NEED_SEND_MARKERS,
        ERR_SKIP_ACTION,
        ERR_SAVE_FAILED,
        STERR_OPERATION_BLOCKED,
    }

    public static class RJson
    {
        /// <summary>The logged issue operations since the client's revision, with the clash settings to store.</summary>
        public class DiffMarkersOperation
        {
            public LinkedList<SMarkerOperation> saved_log;
            public uint client_revision;
            public string approval_settings;
            public string use_common_presets;
        }

        public class RpcSaveMarkersArgs
        {
            public DiffMarkersOperation operation;
        }

        public class RpcSaveClashesArgs
        {
            public DiffMarkersOperation operation;
        }

        /// <summary>The peer's answer to a save: the outcome, the changes id after it, the user blocking it.</summary>
        public class RpcSaveMarkers
        {
            public MarkerActionResult result;
            public uint new_changes_id;
            public int block_user_info;
        }

        /// <summary>The operation as JSON; the logged operations in their protobuf form (base64). Null when it can't be written.</summary>
        public static byte[] OperationToBytes(DiffMarkersOperation operation)
        {
            try
            {
                JsonData json = new JsonData();
                json["client_revision"] = (long)operation.client_revision;
                json["approval_settings"] = operation.approval_settings;
                json["use_common_presets"] = operation.use_common_presets;
                JsonData log = new JsonData();
                log.SetJsonType(JsonType.Array);
                if (operation.saved_log != null)
                    foreach (SMarkerOperation op in operation.saved_log)
                        log.Add(Convert.ToBase64String(SMarkerOperation.SerializeToBytes(op)));
                json["saved_log"] = log;
                return Encoding.UTF8.GetBytes(json.ToJson());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reads an operation written by OperationToBytes; null when the data is no such operation.</summary>
        public static DiffMarkersOperation ReadMarkersJson(byte[] json)
        {
            try
            {
                JsonData data = JsonMapper.ToObject(Encoding.UTF8.GetString(json));
                DiffMarkersOperation operation = new DiffMarkersOperation { saved_log = new LinkedList<SMarkerOperation>() };
                operation.client_revision = (uint)(long)ToLong(data["client_revision"]);
                operation.approval_settings = data.ContainsKey("approval_settings") && data["approval_settings"] != null ? (string)data["approval_settings"] : null;
                operation.use_common_presets = data.ContainsKey("use_common_presets") && data["use_common_presets"] != null ? (string)data["use_common_presets"] : null;
                JsonData log = data["saved_log"];
                for (int i = 0; i < log.Count; i++)
                    operation.saved_log.AddLast(SMarkerOperation.Deserialize(Convert.FromBase64String((string)log[i])));
                return operation;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static byte[] SaveMarkersArgsToBytes(RpcSaveMarkersArgs args)
        {
            return args?.operation == null ? null : OperationToBytes(args.operation);
        }

        public static byte[] SaveMarkersArgsToBytes(RpcSaveClashesArgs args)
        {
            return args?.operation == null ? null : OperationToBytes(args.operation);
        }

        /// <summary>Reads the peer's answer to a save: {"result", "new_changes_id", "block_user_info"}.</summary>
        public static RpcSaveMarkers ReadSaveMarkers(byte[] data)
        {
            try
            {
                JsonData json = JsonMapper.ToObject(Encoding.UTF8.GetString(data));
                return new RpcSaveMarkers
                {
                    result = (MarkerActionResult)ToLong(json["result"]),
                    new_changes_id = (uint)ToLong(json["new_changes_id"]),
                    block_user_info = json.ContainsKey("block_user_info") ? (int)ToLong(json["block_user_info"]) : 0,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        static long ToLong(JsonData v)
        {
            return v.IsInt ? (int)v : (long)v;
        }
    }
}
