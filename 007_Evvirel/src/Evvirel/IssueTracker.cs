/*
 * Moves issue views between the host CAD and the viewer service in both directions. OpMarkerView
 * turns a viewer request into a JSON object in host coordinates and hands it to the native
 * marker-view callback. OnNewIssueFromCAD goes the other way: it first fetches the switchback link
 * asynchronously, and then TryCreateNewIssueRequest parses the host JSON into a ToIssue_Request.
 * ToHost and ToViewer are exact inverses, so a point sent one way and back comes back unchanged.
 * Positions and distances are scaled by SceneDesc.m_scale, while directions are not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using vim;
using vim.Switchback;
using static vim.SearchProto;

namespace Evvirel
{
    /// <summary>
    /// Issues between Vectorworks and the service. Vectorworks works in millimetres with Z up; the
    /// viewer in feet with Y up, (x, y, z) -> (-x, z, -y) / 304.8 as ViewPoints converts views.
    /// </summary>
    public class IssueTracker
    {
        /// <summary>
        /// Shows an issue or clash in Vectorworks: the native marker-view callback gets
        /// { "FROM_PT", "DIR", "UP" (Vectorworks coordinates), "SELECTED": [uuid], "ISOLATE",
        ///   "SECTIONS": [[nx, ny, nz, dist]] } and whether to apply the sections.
        /// </summary>
        public static void OpMarkerView(From3d_Request request)
        {
            var jo = new JsonData();
            jo.SetJsonType(JsonType.Object);
            var camera = request.CommonArgs.Camera;
            // Without a camera the three view keys are left out entirely, while SELECTED, ISOLATE
            // and SECTIONS are always written.
            if (camera != null)
            {
                // Only the position is multiplied by the scale. DIR and UP pass scale 1 because
                // they are directions, so only their axes are swapped and negated. For example,
                // viewer position (1, 2, 3) with scale s becomes X = -s, Y = -3s, Z = 2s.
                jo["FROM_PT"] = ToHost(camera.Position.x, camera.Position.y, camera.Position.z, SceneDesc.m_scale);
                jo["DIR"] = ToHost(camera.Forward.x, camera.Forward.y, camera.Forward.z, 1);
                jo["UP"] = ToHost(camera.Up.x, camera.Up.y, camera.Up.z, 1);
            }

            jo["SELECTED"] = new JsonData();
            // The key is typed as an array before any entity is added, so a null or empty
            // selection still gives SELECTED as an array with no entries.
            jo["SELECTED"].SetJsonType(JsonType.Array);
            if (request.Selected != null)
                foreach (var entity in request.Selected)
                    jo["SELECTED"].Add(entity.AuthoringToolId);
            // Either the explicit flag or an Isolate visual operation is enough to request
            // isolation.
            jo["ISOLATE"] = request.IsolateSelected || request.VisualOperation == vim.Switchback.VisualOperation.Isolate;

            jo["SECTIONS"] = new JsonData();
            jo["SECTIONS"].SetJsonType(JsonType.Array);
            // A null cut list counts as empty, which also makes the apply-sections flag below
            // false.
            var sections = request.CommonArgs.SectionCuts ?? new List<SPlane5>();
            foreach (var plane in sections)
            {
                // The axis mapping only permutes and negates components, so it keeps dot products.
                // That is why the normal takes scale 1 and the distance is only multiplied by the
                // scale. Each plane is sent as [nx, ny, nz, dist].
                var n = ToHost(plane.normal.x, plane.normal.y, plane.normal.z, 1);
                var p = new JsonData();
                p.Add(n["X"]); p.Add(n["Y"]); p.Add(n["Z"]);
                p.Add(plane.dist * SceneDesc.m_scale);
                jo["SECTIONS"].Add(p);
            }

            // The second argument is true only when at least one cut was sent.
            VWBridge5.m_OnMarkerViewCallback(jo.ToJson(), sections.Count > 0);
        }

        /// <summary>
        /// A new issue from the view that Vectorworks sends: { "FROM_PT", "DIR", "UP", "SELECTED": [uuid],
        /// "SCREEN" (the view's image; its thumbnail is made here) }. The service is asked for the document's switchback
        /// link first, and the issue request carries it.
        /// </summary>
        public static void OnNewIssueFromCAD(string json_source)
        {
            // Only an AppCadMasterClient creates issues. With any other master, or while a command
            // is still running, the host's request is dropped without a reply.
            var client = DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient;
            if (client == null || client.isCmdBusy)
                return;
            // The link arrives asynchronously. The host JSON is captured by the callback and
            // parsed only then, and nothing is sent when parsing fails.
            client.RequestGetSwitchbackLink(link =>
            {
                if (TryCreateNewIssueRequest(link, json_source, out ToIssue_Request request))
                    client.CommandNewIssueExecuted(request);
            });
        }

        public static bool TryCreateNewIssueRequest(SwitchbackLink link, string json_source, out ToIssue_Request result)
        {
            result = null;
            // Any failure, such as a missing key, malformed JSON or an unreadable image file, is
            // logged and turns into false with result left null.
            try
            {
                var jd = JsonMapper.ToObject(json_source);
                result = new ToIssue_Request
                {
                    CadHostAppId = (int)HostApp.Id.VectorWorks,
                    Guid = Guid.NewGuid().ToString(),
                    Version = 1,
                    SwitchbackLink = link,
                    Camera = new CameraSwitchback
                    {
                        Type = CameraTransform5.CameraType.Perspective,
                        Position = ToViewer(jd["FROM_PT"], SceneDesc.m_scale),
                        Forward = ToViewer(jd["DIR"], 1).ToVector3(),
                        Up = ToViewer(jd["UP"], 1).ToVector3(),
                        FieldOfView = 45,
                        ViewToWorldScale = 1
                    }
                };
                // SCREEN holds a file path. The file is read once for the full-size buffer and
                // passed again to ResizeImage for the small one.
                if (jd.ContainsKey("SCREEN"))
                    result.Snapshot = new SMarker.Snapshot
                    {
                        filename = "snapshot.png",
                        buffer_original = File.ReadAllBytes((string)jd["SCREEN"]),
                        buffer_small = Utils.ResizeImage((string)jd["SCREEN"]),
                    };
                // Without selected uuids the request carries no visual operations.
                if (jd.ContainsKey("SELECTED") && jd["SELECTED"].Count > 0)
                    result.VisualOperations = CreateVisualOperations(link, jd["SELECTED"]);
                return true;
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("On TryCreateNewIssueRequest exception occurred: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The selected objects as one selection condition over their uuids.
        /// </summary>
        static List<vim.SearchProto.VisualOperation> CreateVisualOperations(SwitchbackLink link, JsonData selected)
        {
            var factory = new LIILS.VECTORWORKS.ProviderFactory();
            // Every uuid is resolved against the same link data, built from the scene file name
            // without its extension.
            var data = new LIILS.VECTORWORKS.SwitchbackLinkData(link, Path.GetFileNameWithoutExtension(Export.m_scene_name));
            var items = new List<SelectionStorageItemLIILS>();
            foreach (JsonData uuid in selected)
                items.Add(factory.From(data, (string)uuid).Get());

            // The item list is serialized once, and the same bytes give both the stored payload
            // and its hash, so the two always match.
            var bytes = SelectionStorageItemsLIILS.SerializeToBytes(new SelectionStorageItemsLIILS { items = items });
            return new List<vim.SearchProto.VisualOperation>
            {
                new vim.SearchProto.VisualOperation
                {
                    selection = new SmartSelectionCondition
                    {
                        items = new List<Condition>
                        {
                            new Condition
                            {
                                selection_cond = new SelectionCondition
                                {
                                    operaion = 0,
                                    storage_slot = new SelectionStorageSlot
                                    {
                                        storage_format = 2,
                                        count = items.Count,
                                        storage = bytes,
                                        storage_hash = (long)Hash.Long(bytes)
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        public static Vector3d ToViewer(JsonData p, double scale)
        {
            // This is the inverse of ToHost: host (X, Y, Z) becomes (-X, Z, -Y) / scale, so host
            // point (-s, -3s, 2s) returns to (1, 2, 3).
            return new Vector3d(-Mesh.Number(p["X"]) / scale, Mesh.Number(p["Z"]) / scale, -Mesh.Number(p["Y"]) / scale);
        }

        public static JsonData ToHost(double x, double y, double z, double scale)
        {
            var p = new JsonData();
            p["X"] = -x * scale;
            p["Y"] = -z * scale;
            p["Z"] = y * scale;
            return p;
        }
    }
}
