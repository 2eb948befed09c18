/*
 * Implements the issue and selection side of the bridge. A new-issue click stores the host
 * callbacks and asks the service client for a switchback link. In the link's callback, OpMarkerNew
 * turns the host's marker JSON into a ToIssue_Request with an optional snapshot and sheet, a
 * camera, section cuts and a selection built by CreateVisualOperations. Requests going the other
 * way are serialized to JSON and handed to the host's marker-view callback.
 */
namespace Evvirel
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows.Threading;
    using Evvirel.LIILS;
    using Evvirel.LIILS.ARCHICAD;
    using LitJson;
    using DorviLin;
    using amazon.lib;
    using LocResources;
    using vim;
    using vib = ralveto;
    using vim.Switchback;
    using static vim.SearchProto;
    using VisualOperation = vim.SearchProto.VisualOperation;
    using amazon;
    using System.Linq;

    [ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    ComDefaultInterface(typeof(IBridgeVIM5)),
    Guid("0000E147-F2D2-4909-A4B8-3533D2F264D5")]
    
    public partial class BridgeVIM5 : IBridgeVIM5, IProgressBarHolder, DorviLin.ICadExporter, ISwitchbackSupporter
    {
        /// <summary>
        /// Last marker parsed by OpMarkerNew; because it is static, each new-issue request replaces
        /// the one before.
        /// </summary>
        static ArchMarker m_arch_marker = null;

        /// <summary>
        /// MARKUP_TO_EVVIREL and any unlisted code get a null answer; the annotation,
        /// markup-response and switchback-holder codes return without calling answer.
        /// </summary>
        public void disassemble(vim.SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.MARKUP_TO_EVVIREL:
                    answer(null);
                    break;
                case SMarkerApi.Code.ANNOTATION_TO_EVVIREL:
                    break;
                case SMarkerApi.Code.MARKUP_RESPONSE_LINK:
                    break;
                case SMarkerApi.Code.VIEW_SWITCHBACK_LINK_HOLDER:
                    break;
                default:
                    answer(null);
                    break;
            }

        }

        /// <summary>
        /// The host hands the bridge no list of views: the export takes the current 3D view.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var ev = new ExportNightViewsAndWorksets { views = new List<ExportWorkset> { new ExportWorkset { name = "Current View" } } };
            answer(ExportNightViewsAndWorksets.SerializeToBytes(ev));
        }

        /// <summary>
        /// The host tells the bridge nothing of its selection, so nothing counts as selected.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = false } }));
        }

        /// <summary>
        /// An ArchiCAD export links no other models: there is no merge data.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        /// <summary>
        /// Stores the marker-view and location callbacks before activating the client, because
        /// incoming switchbacks are shown through the marker-view callback. If the master is not an
        /// AppCadMasterClient, the cast throws and the error is logged.
        /// </summary>
        [ComVisible(true)]
        public void BR_IssueTrackerStart(ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdActivate();
            }
            catch (Exception e)
            {
                Log.WriteError("BR_IssueTrackerStart ", e);
            }
        }

        /// <summary>
        /// While the client is busy with a command, the click is dropped silently. Otherwise the
        /// request is built only after the switchback link arrives, and it is sent with
        /// CommandNewIssueExecuted only when OpMarkerNew succeeds.
        /// </summary>
        [ComVisible(true)]
        public void OnButtonNewIssue(string jstring, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                if (ServiceClient.Singleton.appMaster is AppCadMasterClient client)
                {
                    if (client.isCmdBusy)
                    {                        
                        return;
                    }
                    client.RequestGetSwitchbackLink(switchbackLink =>
                    {
                        if (OpMarkerNew(switchbackLink, jstring, out ToIssue_Request request))
                            client.CommandNewIssueExecuted(request);
                    });
                }
            }
            catch (Exception e)
            {
                Log.WriteError("BR_IssueTrackerStart ", e);
            }
        }

        /// <summary>
        /// Needs itOnMarkerViewCallback to have been stored by ShowExportDialog or an issue-tracker
        /// entry point; otherwise the call throws and the Switchback handler logs it.
        /// </summary>
        public void SetViewFromRequest(From3d_Request request)
        {
            var str = JsonMapper.ToJson(request);
            itOnMarkerViewCallback(str, true);
        }
        public void SetViewFromClashRequest(FromClash_Request request)
        {
            var str = JsonMapper.ToJson(request);
            itOnMarkerViewCallback(str, true);
        }
        public void OnIssue2DShow(From2d_Request request)
        {
            var str = JsonMapper.ToJson(request);
            itOnMarkerViewCallback(str, true);
        }

        /// <summary>
        /// Builds an issue request from the host's marker JSON. It returns false when parsing or
        /// file reads throw, or when no marker is parsed, so the caller does not send it.
        /// </summary>
        bool OpMarkerNew(SwitchbackLink switchbackLink, string jstr, out ToIssue_Request result)
        {
            result = null;
            SLog.Write("CreateNewIssueRequest");
            try
            {
                m_arch_marker = JsonMapper.ToObject<ArchMarker>(jstr);
                if (m_arch_marker != null)
                {
                    SMarker.Snapshot snap = null;
                    // A snapshot is attached only when both the thumbnail path and the screen path
                    // are given. A missing file throws, and the catch below rejects the request.
                    if (!string.IsNullOrEmpty(m_arch_marker.thumb) && !string.IsNullOrEmpty(m_arch_marker.screen))
                    {
                        snap = new SMarker.Snapshot
                        {
                            filename = "snapshot.png",
                            buffer_original = File.ReadAllBytes(m_arch_marker.screen),
                            buffer_small = File.ReadAllBytes(m_arch_marker.thumb),
                            sub_markups_type = 7,
                        };
                    }

                    // Each issue gets a fresh random Guid and version 1; visual operations stay
                    // null unless selections are added below.
                    var markerResult = new ToIssue_Request()
                    {
                        CadHostAppId = 22,
                        Guid = Guid.NewGuid().ToString(),
                        Version = 1,
                        Snapshot = snap,
                        VisualOperations = null,
                        SwitchbackLink = switchbackLink
                    };
                    result = markerResult;


                    // A sheet is attached only when a sheet name is given. Its id is the string
                    // hash code of the sheet number, and its view is centred at (0.5, 0.5) with
                    // scale 1 and aspect 0.8.
                    if (!string.IsNullOrEmpty(m_arch_marker.sheet_name))
                    {
                        var m_sheet = new SMarker.Sheet()
                        {
                            name = m_arch_marker.sheet_name,
                            number = m_arch_marker.sheet_number,
                            id = m_arch_marker.sheet_number.GetHashCode(),
                            guid = m_arch_marker.sheet_guid
                        };
                        m_sheet.viewCenter = new SMarker.Vector2
                        {
                            x = 0.5f,
                            y = 0.5f
                        };
                        m_sheet.viewMarker = m_sheet.viewCenter;
                        m_sheet.viewScale = 1;
                        m_sheet.aspect = 0.8f;
                        result.Sheet = m_sheet;
                    }

                    var camDir = new Vector3d
                    {
                        x = (float)m_arch_marker.CamDir.x,
                        y = (float)m_arch_marker.CamDir.y,
                        z = (float)m_arch_marker.CamDir.z
                    };
                    // Up is rebuilt from world Y: right = dir × Y, then up = right × dir. With dir
                    // (0,0,-1) this gives right (1,0,0) and up (0,1,0). When dir is parallel to Y,
                    // world Z is used in place of Y so the up vector stays defined.
                    var upAxis = new Vector3d(0, 1, 0);
                    var right = camDir.Cross(upAxis);
                    if (right.x == 0 && right.y == 0 && right.z == 0)
                        right = camDir.Cross(new Vector3d(0, 0, 1));
                    var camUp = right.Cross(camDir);
                    camUp.Normalise();

                    // The camera is always perspective, with a fixed field of view of 45 and scale
                    // 1; only the position and orientation come from the marker.
                    result.Camera = new CameraSwitchback
                    {
                        Type = CameraTransform5.CameraType.Perspective,
                        Position = new Vector3d
                        {
                            x = m_arch_marker.CamPos.x,
                            y = m_arch_marker.CamPos.y,
                            z = m_arch_marker.CamPos.z
                        },
                        Forward = camDir.ToVector3(),
                        Up = camUp.ToVector3(),
                        FieldOfView = 45,
                        ViewToWorldScale = 1

                    };

                    // Each section is an (x, y, z, w) tuple read as plane normal and distance; for
                    // example, (0, 0, 1, 3) gives normal +Z at distance 3. The list is then passed
                    // to Utilites.UpdatedSectionsToBox with the marker's bounding box maximum and
                    // minimum.
                    if (m_arch_marker.sections != null)
                    {
                        result.SectionCuts = new List<SPlane5>();
                        foreach (var item in m_arch_marker.sections)
                        {
                            var plane = new SPlane5(
                                new Vector3
                                {
                                    x = item.x,
                                    y = item.y,
                                    z = item.z,
                                }, item.w);
                            result.SectionCuts.Add(plane);
                        }
                        Utilites.UpdatedSectionsToBox(result.SectionCuts, m_arch_marker.BoundingBox_Max, m_arch_marker.BoundingBox_Min);
                    }

                    if (m_arch_marker.selections != null)
                    {
                        result.VisualOperations = CreateVisualOperations(switchbackLink, m_arch_marker.selections);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("OpMarkerNew ", e);
                return false;
            }


            // result is set whenever a marker was parsed, so false here means the JSON produced no
            // marker.
            return result != null;
        }

        /// <summary>
        /// Wraps every selected id into a single visual operation with one selection condition. The
        /// provider factory turns each id into a LIIL storage item keyed by the switchback link and
        /// the scene file name without its extension; for example, House.pln gives House. The items
        /// are serialized together, and the slot records their count, the bytes and a hash of those
        /// bytes.
        /// </summary>
        private static List<VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink, List<string> array_selected)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string> factory = new ProviderFactory();
            var selectfilters = new List<SelectionStorageItemLIILS>();
            var data = new SwitchbackLinkData(switchbackLink, Path.GetFileNameWithoutExtension(m_scene_name));

            for (int i = 0; i < array_selected.Count; i++)
            {
                var item = array_selected[i];
                selectfilters.Add(factory.From(data, item).Get());
            }

            var bytes = SelectionStorageItemsLIILS.SerializeToBytes(new SelectionStorageItemsLIILS { items = selectfilters });

            return new List<VisualOperation> { new VisualOperation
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
                                            count = selectfilters.Count,
                                            storage =  bytes,
                                            storage_hash = (long)Hash.Long(bytes),
                                        }
                                    }
                                }
                            }
                        }
                    } };

        }

        /// <summary>
        /// Copies the three identifying fields of a LIIL item into a project permanent instance id.
        /// </summary>
        private static vib.Project.PermanentInstanceCadPartId CreatePermanentIdFromLIIL(SelectionStorageItemLIIL liil)
        {
            return new vib.Project.PermanentInstanceCadPartId
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }

        void OpMarkerNew() { }

        void OpMarkerView(SMarker marker, bool hide_scene) { }

        void OpProjectLocation() { }

        void OpUpdateViewSheetPortMarker(SMarker marker) { }


    }
}
