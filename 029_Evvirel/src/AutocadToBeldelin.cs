using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using amazon;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;
using System.Windows.Interop;
using System.Linq.Expressions;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PlantInstance;
using System.Reflection;
using vim.Switchback;
using static vim.SearchProto;
using Evvirel.LIILS;
using Evvirel.LIILS.AUTOCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
#if NEW_AUTOCAD_VERSION
using CWindow = System.Drawing.Point;
using System.Windows.Forms.Integration;
using System.Windows.Media.Animation;
#else
using CWindow = Autodesk.AutoCAD.Windows.Palette;
using System.Windows.Forms;
#endif
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using RgbColor = System.Drawing.Color;
using Exception = System.Exception;
using static Evvirel.AutoCADLinkMerger;
using Autodesk.AutoCAD.Colors;

namespace Evvirel
{
    public partial class AutocadToBeldelin : IExtensionApplication, IProgressBarHolder, ICadExporter, ISwitchbackSupporter
    {
        const string evvirel_view_name = "Evvirel SwitchBack View";
        public const float MinFov = 10.0f;
        public const float MaxFov = 80.0f;
        public const float DistanceToTargetThreshold = 0.1f;
        public const float DefaultViewDistance = 1000.0f;

        public static AutocadToBeldelin Instance;
        public Dispatcher dispatcher { get; private set; }

        public AppAutocadMaster appMaster;

        public SheetContainer m_sheetComponents;

        public List<SSheet> selected_sheets;

        public ObjectId[] marker_selection;

        static bool b_app_is_loaded = false;
        static NigtExportArg night_export_arg;

        private void doStartup()
        {
            vim.HostApp.set(vim.HostApp.Runtime.ACAD, vim.HostApp.Id.Autocad);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelAddin_v5"));

            string autocad_os_version = null;
            Logging.InitializeTraceListener();
            try
            {
                autocad_os_version = Utils.GetAutoCADVersionInfo();
                SLog.Write(autocad_os_version);
            }
            catch { }
            SLog.Write("Autocad plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            SLog.Write("Autocad Version {0} : {1}", Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major.ToString(), Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor.ToString());

            appMaster = new AppAutocadMaster(AppType.Autocad, autocad_os_version);

            ServiceClient.Singleton.Init(appMaster, null);

            appMaster.ActionOnConnected += (AppClient app) =>
            {
                if (app == appMaster)
                {
                    MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
                    {
                        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager != null && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument != null)
                        {
                            SLog.Write("EvvirelMarkersApp.OnConnected DocumentActivated: '{0}'", Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Name);
                            appMaster.PostAsBroadcast(new SMarkerApi()
                            {
                                code = SMarkerApi.Code.OnDocumentOpened,
                                file_name = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Name,
                                result = (int)SMarkerApi.ResultStatus.Success,
                            });
                        }
                    }));
                }
            };
            ServiceClient.Singleton.Begin(30, false, null);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;

            LocaleUtils.InitLocale();
        }
        public void Previews_Request(string path, string thumbPath)
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(path);
        }

        private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = e.Document;
            if (doc != null)
            {
                SLog.Write("EvvirelMarkersApp.DocumentActivated: '{0}'", doc.Name);
                appMaster.PostAsBroadcast(new SMarkerApi()
                {
                    code = SMarkerApi.Code.OnDocumentOpened,
                    file_name = doc.Name,
                    result = (int)SMarkerApi.ResultStatus.Success,
                });
            }
        }
        private void doShutdown()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
        }

        public void Initialize()
        {
            doStartup();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleEventHandler;
        }

        private void OnIdleEventHandler(object sender, EventArgs e)
        {
            if (b_app_is_loaded == false)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleEventHandler;
                b_app_is_loaded = true;

                if (night_export_arg.from != null)
                {
                    OnExport(night_export_arg.from, night_export_arg.data, night_export_arg.answer, night_export_arg.progress);
                }
            }
        }

        public void Terminate()
        {

        }

        public void ExitApp(bool isOk)
        {
        }

        public AutocadToBeldelin()
        {
            Instance = this;
            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        #region MERGE
        public void OnGetMergeData(AppCommon from, byte[] data, System.Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");

            CadMergeData cad_merge_data = null;

            try
            {
                cad_merge_data = AutoCADLinkMerger.GetMergeData();
            }
            catch (Exception ex)
            {
                SLog.Write("OnGetMergeData exception: {0}", ex.ToString());
            }

            answer.Invoke(cad_merge_data != null ? CadMergeData.SerializeToBytes(cad_merge_data) : null);
        }
        #endregion

        public void OnButtonExport()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport(null);
        }
        public void OnButtonNight()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(null);
        }
        public void OnButtonProjectLink()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdProjectLink();
        }
		public void OnButtonNewIssue()
        {
            if (ServiceClient.Singleton.appMaster is AppCadMasterClient client)
            {
                if (client.isCmdBusy)
                {
                    return;
                }

                client.RequestGetSwitchbackLink((switchbackLink) =>
                {
                    MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
                    {
                        if(TryCreateNewIssueRequest(switchbackLink, out var result))
                            client.CommandNewIssueExecuted(result);
                    }));
                });
            }
        }

		#region MARKER
		private void OpMarkerNew(System.Action<SMarkerApi> answer)
        {
            SMarker marker = new SMarker();
            marker.GUID = Guid.NewGuid();
            marker.version = 1;


            answer(new SMarkerApi()
            {
                code = SMarkerApi.Code.OpNewMarker,
                marker = marker,
                result = (int)SMarkerApi.ResultStatus.Success,
            });
        }
		#endregion

		#region EXPORT
		public ProgressBar exportProgress { get; set; }

        public void OnExport(AppCommon from, byte[] data, System.Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            SLog.Flush();
            if ((this as IProgressBarHolder).exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() { res = vim.ExportArgs.ResCode.ERR_UNKNOWN, error_message = "Protocol conflict" }));
                return;
            }
            ExportArgs export_args = null;
            try { export_args = ExportArgs.Deserialize(data); }
            catch (Exception ex)
            {
                string message = ex.ToString();
                SLog.Write(message);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() { res = vim.ExportArgs.ResCode.ERR_UNKNOWN, error_message = message }));
                return;
            }

            if (export_args.is_night && b_app_is_loaded == false)
            {
                night_export_arg.from = from;
                night_export_arg.data = data;
                night_export_arg.answer = answer;
                night_export_arg.progress = progress;
                return;
            }

            try
            {
                Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FabricationAPI.dll"));
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured Can't locad FabricationAPI.dll: {0}", ex.ToString());
            }

            (this as IProgressBarHolder).exportProgress = new ProgressBar(this, answer, progress);
            bool isCancel = false;

            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                amazon.lib.ResultInfo result = amazon.lib.ResultInfo.Ok;
                try
                {
                    // Once Document is Locked, any attemps to modify Document or Database of AutoCAD will cause crash.
                    // User still can press ESC to cancel the operation, but no crash anymore.
                    using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        if (export_args.is_night)
                        {//we are in Plant3D, so some variables should be resolved here

                            SheetsExport.OpentSheetSets(export_args.export_params.file_descrip);
                        }
                        isCancel = Export.DoExport(export_args, (this as IProgressBarHolder).exportProgress);
                    }
                }

                catch (Exception ex)
                {
                    Log.Write("Exception occured: {0}", ex.ToString());
                    result = new amazon.lib.ResultInfo(amazon.lib.Result.ExceptionFail, ex.Message);
                }
                finally
                {
                    if ((this as IProgressBarHolder).exportProgress != null)
                    {
                        (this as IProgressBarHolder).exportProgress.End(result, "Autocad");
                    }
                }
            }));
        }
        #endregion

        #region SHEETS
        public void OnSheets(AppCommon from, byte[] data, System.Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            vim.ExportParams export_params = args.export_params;
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                if (MarkersApp.Instance == null)
                    return;
                // Once Document is Locked, any attemps to modify Document or Database of AutoCAD will cause crash.
                // User still can press ESC to cancel the operation, but no crash anymore.
                using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    m_sheetComponents = SheetsExport.GetSheetsLit(null, true, null, null);
                    if (m_sheetComponents != null)
                    {//sheets found

                        List<int> preChecked_ids = new List<int>();
                        if (export_params.string_sheets != null)
                            preChecked_ids = export_params.int_sheets;

                        SheetsWindow win = new SheetsWindow(m_sheetComponents, preChecked_ids);

                        win.sing0.updateProperties(args.is_online, args.avatarUrl);
                        win.ShowDialog();
                        bool import_selected = true;
                        selected_sheets = win.GetSelectedSheets(ref import_selected);
                        if (selected_sheets.Count == 0)//none is checked
                        {
                            export_params.string_sheets = null;
                            export_params.int_sheets = null;
                        }
                        else
                        {
                            export_params.int_sheets = new List<int>(selected_sheets.Count);
                            foreach (var sheet in selected_sheets)
                            {
                                export_params.int_sheets.Add(sheet.id);
                            }
                        }
                        export_params.all_sheets = import_selected;
                        var result = new ExportSheetsDialog() { export_params = export_params, is_cancel = false, is_prev = win.prev };
                        answer(ExportSheetsDialog.SerializeToBytes(result));
                    }
                    else
                    {
                        export_params.all_sheets = false;
                        export_params.int_sheets = null;
                        export_params.string_sheets = null;
                        var result = new ExportSheetsDialog() { export_params = export_params, is_cancel = false, is_prev = false };
                        answer(ExportSheetsDialog.SerializeToBytes(result));
                    }
                }
            }));
        }
		#endregion

		#region COMMON
        public void disassemble(SMarkerApi In, System.Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.SyncList: break;
                case SMarkerApi.Code.OpNewMarker: OpMarkerNew(answer); break;
                case SMarkerApi.Code.Delete: answer(null); break;
                default: answer(null); break;
            }
        }


        public void OnGetFileDesc(AppCommon from, byte[] data, System.Action<byte[]> answer)
        {
            SLog.Write("OnGetFileDesc");

            Dictionary<string, string> dict = SheetsExport.GetSheetSetBasePath();

            if (Utils.IsPlant3DApp())
            {
                string plant3DProjecPath = Utils.GetPlant3DProjectPath();
                if (!string.IsNullOrEmpty(plant3DProjecPath))
                    dict.Add("PLAN3D_PROJECT_PATH", plant3DProjecPath);
            }

            ObjectDescripData descrip = ObjectDescripData. FromDictionary(dict);

            answer.Invoke(descrip != null ? vim.ObjectDescripData.SerializeToBytes(descrip) : null);
        }
        #endregion

        #region Switchback (previous implementation)

        private bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out ToIssue_Request result)
        {
            SLog.Write("CreateNewIssueRequest");
            result = null;
            SMarker.Snapshot snapshot = null;
            try
            {
                result = new ToIssue_Request
                {
                    CadHostAppId = (int)vim.HostApp.Id.Autocad,
                    Guid = Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink
                };

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database)
                {
                    using (doc.LockDocument())
                    {
                        if (db.TileMode)
                        {
                            using (Autodesk.AutoCAD.DatabaseServices.Transaction t = db.TransactionManager.StartTransaction())
                            {
                                try
                                {
                                    if (MarkersApp.Instance.marker_selection != null)
                                    {
                                        foreach (ObjectId id in MarkersApp.Instance.marker_selection)
                                        {
                                            Autodesk.AutoCAD.DatabaseServices.Entity ent = t.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                            if (ent != null)
                                                ent.Highlight();
                                        }
                                    }
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();

                                    Autodesk.AutoCAD.Windows.Window wnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Window;

                                    ScreenCapture sc1 = new ScreenCapture();
                                    using (System.Drawing.Image img = sc1.CaptureWindow(wnd.Handle))
                                    {
                                        System.IO.MemoryStream im_1024 = sc1.ImageResizeToStream(img, 1024);
                                        System.IO.MemoryStream im_small = sc1.ImageResizeToStream(img, 300);

                                        if (im_1024 != null)
                                        {
                                            snapshot = new SMarker.Snapshot() { filename = "snapshot.png", sub_markups_type = (int)SMarker.SubMarkupsType.Image };

                                            snapshot.buffer_original = im_1024.ToArray();
                                            if (im_small != null)//just in case returns null
                                                snapshot.buffer_small = im_small.ToArray();
                                        }
                                    }
                                    result.Snapshot = snapshot;
                                }
                                catch (Exception ex)
                                {
                                    SLog.Write("Taking screenshot exception: {0}", ex.ToString());
                                }


                                using (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord current_view = doc.Editor.GetCurrentView())
                                {
                                    //https://forums.autodesk.com/t5/net/how-to-get-camera-position-and-orientation/td-p/4517224
                                    //https://forums.autodesk.com/t5/net/how-to-get-camera-position-and-orientation/td-p/5437569
                                    try
                                    {
                                        var target = current_view.Target;
                                        var eye = target.Add(current_view.ViewDirection);

                                        var dir_view = current_view.ViewDirection;
                                        var dir = dir_view.Negate();
                                        dir = dir.DivideBy(dir.Length);


                                        var dir_up = new Autodesk.AutoCAD.Geometry.Vector3d(dir.X, dir.Y, 0.0); // use horizontal full vector always avoid Z-component here (from sof: determine whether the vector is vertical at all) 
                                        if (dir_up.IsZeroLength())
                                        {//camera target is top or bottom vertically, So up vector is just camera X-axis (vertical axis of screen in Autocad)
                                            dir_up = new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 1.0, 0.0);
                                        }
                                        else
                                        {//use cross product
                                            dir_up = dir_up.DivideBy(dir_up.Length);//normalize
                                            dir_up = new Autodesk.AutoCAD.Geometry.Vector3d(dir_up.Y, -dir_up.X, 0.0);

                                            dir_up = dir_up.CrossProduct(dir);//get perpendicular trorizontal vector
                                        }


                                        double innerFactor = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(db.Insunits, Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters);

                                        eye = eye.MultiplyBy(innerFactor);

                                        dir = dir.MultiplyBy(innerFactor);
                                        dir = dir.DivideBy(dir.Length);//normalize again!

                                        dir_up = dir_up.MultiplyBy(innerFactor);
                                        dir_up = dir_up.DivideBy(dir_up.Length);

                                        if (!current_view.PerspectiveEnabled)
                                        {
                                            eye = Utils.CalculateOrthoCameraPosition(t, current_view, eye);
                                        }
                                        result.Camera = new CameraSwitchback()
                                        {
                                            Type = (current_view.PerspectiveEnabled ? CameraTransform5.CameraType.Perspective :
                                                    CameraTransform5.CameraType.Orthogonal),
                                            Position = vim.Vector3d.FromNative(eye),
                                            Forward = vim.Vector3d.FromNative(dir).ToVector3(),
                                            Up = vim.Vector3d.FromNative(dir_up).ToVector3(),
                                            FieldOfView = (float)(Math.Atan2(current_view.Height, dir_view.Length) * 180.0 / Math.PI) * 2.0F,
                                            ViewToWorldScale = (float)(current_view.Height * innerFactor)
                                        };
                                    }
                                    catch (Exception ex)
                                    {
                                        SLog.Write("During setUp camera psosition (new issue creating) exception occurred: {0}",ex.ToString());
                                    }
                                }   
                                t.Abort();
                            }
                        }

                        var sheet = SheetsExport.IdentifyWith_AecSheet(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                        if (sheet == null)
                        {//is not AecSheet

                            sheet = SheetsExport.IdentifyWith_AcSmSheet(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                        }
                        if (sheet == null)
                        {//is not AcSmSheet

                            sheet = SheetsExport.IdentifyWith_OpenedSheet(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                        }

                        if (sheet != null)
                        {
                            sheet.viewCenter = new vim.SMarker.Vector2() { x = 0.50f, y = 0.50f };
                            sheet.viewMarker = sheet.viewCenter;
                            sheet.viewScale = 1f;
                            sheet.aspect = 0.8f;
                            result.Sheet = sheet;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SLog.Write("On Switchback rom Tekla to Evvirel, From2d exception: {0}", ex.ToString());
            }
            return true;
        }

        private List<vim.SearchProto.VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ObjectId> factory = new ProviderFactory();
            var items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
            var docName = Path.GetFileNameWithoutExtension(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
            if (MarkersApp.Instance.marker_selection == null) return null;
            var switchbackData = new SwitchbackLinkData(switchbackLink, docName);
            foreach (var id in MarkersApp.Instance.marker_selection)
            {
                items.Add(factory.From(switchbackData, id).Get());
            }

            var serialized = SelectionStorageItemsLIILS.SerializeToBytes(new SelectionStorageItemsLIILS{ items = items });

            return new List<vim.SearchProto.VisualOperation>
            {
                new vim.SearchProto.VisualOperation
                {
                    selection = new SmartSelectionCondition
                    {
                        items = new List<vim.SearchProto.Condition>
                        {
                            new vim.SearchProto.Condition
                            {
                                selection_cond = new SelectionCondition
                                {
                                    operaion = (int)SelectionCondition.OperationEnum.Add,
                                    storage_slot = new SelectionStorageSlot
                                    {
                                        storage_format = (int)SelectionStorageSlot.FormatEnum.LIILS,
                                        count = items.Count,
                                        storage = serialized,
                                        storage_hash = (long)vim.Hash.Long(serialized)
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        private static ralveto.Project.PermanentInstanceCadPartId CreatePermanentIdFromLIIL(SelectionStorageItemLIIL liil)
        {
            return new ralveto.Project.PermanentInstanceCadPartId
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }

        #endregion

        #region Unsupported switchback implementation
        public vim.Switchback.PlainResponse From3d(From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:", null, true, true, 10))
            {
                try
                {
                    OnShowMarker(request);
                }
                catch (Exception ex)
                {
                    SLog.Write("On SwitchbackSupporter, From3d exception: {0}", ex.ToString());
                }
            }
            return new vim.Switchback.PlainResponse() { Result = vim.Switchback.Result.Success };
        }

        public vim.Switchback.PlainResponse FromIssue(From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:", null, true, true, 10))
            {
                try
                {
                    OnShowMarker(request);
                }
                catch (Exception ex)
                {
                    SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", ex.ToString());
                }
            }
            return new vim.Switchback.PlainResponse() { Result = vim.Switchback.Result.Success };
        }

        public vim.Switchback.PlainResponse FromClash(FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:", null, true, true, 10))
            {
                try
                {
                    OnShowClashes(request);
                }
                catch (Exception ex)
                {
                    SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", ex.ToString());
                }
            }
            return new vim.Switchback.PlainResponse() { Result = vim.Switchback.Result.Success };
        }

        public vim.Switchback.PlainResponse From2d(From2d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback:", null, true, true, 10))
            {
                try
                {
                    OnShow2DRequest(request);
                }
                catch (Exception ex)
                {
                    SLog.Write("On SwitchbackSupporter, From2d exception: {0}", ex.ToString());
                }
            }
            return new vim.Switchback.PlainResponse() { Result = vim.Switchback.Result.Success };
        }

        public void OnShowClashes(FromClash_Request request)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            double INSUNITS_TO_METERS = 1.0 / Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(db.Insunits, Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters);
            if (!db.TileMode)
            {
                System.Windows.MessageBox.Show("This operation is not allowed when Layout is shown in AutoCAD. You must switch to the Model space.", "Warning!", MessageBoxButton.OK);
                return;
            }
            using (doc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction t = db.TransactionManager.StartTransaction())
                {
                    if (request.CommonArgs.Camera != null)
                    {
                        // Generate camera transform
                        using (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord view = doc.Editor.GetCurrentView())
                        {
                            var camera = request.CommonArgs.Camera;
                            var eye = camera.Position.ToNative<Autodesk.AutoCAD.Geometry.Point3d>() * INSUNITS_TO_METERS;
                            var dir = camera.Forward.ToVector3d().ToNative<Autodesk.AutoCAD.Geometry.Vector3d>();
                            double distance = camera.ViewToWorldScale > 0.0f ? camera.ViewToWorldScale : DefaultViewDistance;

                            distance *= INSUNITS_TO_METERS;

                            if (camera.HasTarget)
                            {
                                var target = camera.Target.ToNative<Autodesk.AutoCAD.Geometry.Point3d>() * INSUNITS_TO_METERS;
                                var distanceToTarget = target.DistanceTo(eye);
                                if (distanceToTarget > DistanceToTargetThreshold * INSUNITS_TO_METERS)
                                {
                                    distance = distanceToTarget;
                                }
                            }

                            dir *= distance;

                            double height;
                            if (camera.Type == CameraTransform5.CameraType.Orthogonal)
                            {
                                view.PerspectiveEnabled = false;
                                height = camera.ViewToWorldScale * INSUNITS_TO_METERS;
                            }
                            else
                            {
                                view.PerspectiveEnabled = true;
                                var fieldOfView = camera.FieldOfView;
                                fieldOfView = Math.Max(MinFov, Math.Min(fieldOfView, MaxFov));
                                double tg = Math.Tan(fieldOfView * Math.PI / 180);
                                height = distance * tg;
                            }

                            var screenAspect = view.Width / view.Height;

                            view.Height = height;
                            view.Width = view.Height * screenAspect;
                            view.Target = eye + dir;
                            view.ViewDirection = dir.Negate();
                            view.FrontClipAtEye = true;
                            view.ViewTwist = 0;
                            view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(0, 0);
                            Log.Write($"camera Height: {view.Height} Width: {view.Width} Target: {view.Target} ViewDirection: {view.ViewDirection}");
                            doc.Editor.SetCurrentView(view);
                        }
                    }
                    MakeAllEntityVisible();

                    if (request.VisualOperation == vim.Switchback.VisualOperation.HiddenExcept || request.VisualOperation == vim.Switchback.VisualOperation.SelectAndHighlightUnrelated)
                    {
                        ApplyIsolate(request.Selected);
                    }

                    if (request.Selected.Count > 0)
                    {
                        ApplySelection(request.Selected);
                    }


                    t.Commit();
                }
            }
        }

        public ViewTableRecord ApplySectionBoxFromMarker(Database db, System.Collections.Generic.List<vim.SPlane5> sections, double iscale)
        {
            var position_left = GetCollinearPlane(sections, new Autodesk.AutoCAD.Geometry.Vector3d(-1, 0, 0)) * iscale;
            var position_right = GetCollinearPlane(sections, new Autodesk.AutoCAD.Geometry.Vector3d(1, 0, 0)) * iscale;
            var position_bottom = GetCollinearPlane(sections, new Autodesk.AutoCAD.Geometry.Vector3d(0, -1, 0)) * iscale;
            var position_top = GetCollinearPlane(sections, new Autodesk.AutoCAD.Geometry.Vector3d(0, 1, 0)) * iscale;
            Point2d lb = new Point2d(position_left, position_bottom);
            Point2d rt = new Point2d(position_right, position_top);
            ViewTableRecord vtr = new ViewTableRecord
            {
                CenterPoint = lb + ((rt - lb) * 0.5),
                Height = (rt.Y - lb.Y),
                Width = (rt.X - lb.X)
            };

            return vtr;
        }

        public double GetCollinearPlane(System.Collections.Generic.List<vim.SPlane5> sections, Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            foreach (var section in sections)
            {
                if (new Autodesk.AutoCAD.Geometry.Vector3d(section.normal.x, section.normal.z, -section.normal.y).DotProduct(v) > 0.90)
                    return section.dist;
            }
            return 0;
        }
        public void OnShowMarker(From3d_Request request)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            double INSUNITS_TO_METERS = 1.0 / Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(db.Insunits, Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters);
            if (!db.TileMode)
            {
                System.Windows.MessageBox.Show("This operation is not allowed when Layout is shown in AutoCAD. You must switch to the Model space.", "Warning!", MessageBoxButton.OK);
                return;
            }
            using (doc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction t = db.TransactionManager.StartTransaction())
                {
                    if (request.CommonArgs.Camera != null)
                    {
                        // Generate camera transform
                        using (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord view = doc.Editor.GetCurrentView())
                        {
                            var camera = request.CommonArgs.Camera;
                            var eye = camera.Position.ToNative<Autodesk.AutoCAD.Geometry.Point3d>() * INSUNITS_TO_METERS;
                            amazon.lib.Log.Write("Issue traker get camera position for request : {0}", eye.ToString());
                            var dir = camera.Forward.ToVector3d().ToNative<Autodesk.AutoCAD.Geometry.Vector3d>();
                            double distance = camera.ViewToWorldScale > 0.0f ? camera.ViewToWorldScale : DefaultViewDistance;

                            distance *= INSUNITS_TO_METERS;

                            if (camera.HasTarget)
                            {
                                var target = camera.Target.ToNative<Autodesk.AutoCAD.Geometry.Point3d>() * INSUNITS_TO_METERS;
                                var distanceToTarget = target.DistanceTo(eye);
                                if (distanceToTarget > DistanceToTargetThreshold * INSUNITS_TO_METERS)
                                {
                                    distance = distanceToTarget;
                                }
                            }

                            dir *= distance;

                            double height;
                            if (camera.Type == CameraTransform5.CameraType.Orthogonal)
                            {
                                view.PerspectiveEnabled = false;
                                height = camera.ViewToWorldScale * INSUNITS_TO_METERS;
                            }
                            else
                            {
                                view.PerspectiveEnabled = true;
                                var fieldOfView = camera.FieldOfView / 2;
                                fieldOfView = Math.Max(MinFov, Math.Min(fieldOfView, MaxFov));
                                double tg = Math.Tan(fieldOfView * Math.PI / 180);
                                height = distance * tg;
                            }

                            var screenAspect = view.Width / view.Height;

                            view.Height = height;
                            view.Width = view.Height * screenAspect;
                            view.Target = eye + dir;
                            view.ViewDirection = dir.Negate();
                            view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(0, 0);
                            view.FrontClipAtEye = true;
                            view.ViewTwist = 0;
                            Log.Write($"camera Height: {view.Height} Width: {view.Width} Target: {view.Target} ViewDirection: {view.ViewDirection}, central point: {view.CenterPoint}");
                            doc.Editor.SetCurrentView(view);
                        }

                        MakeAllEntityVisible();

                        if (request.VisualOperation == vim.Switchback.VisualOperation.HiddenExcept || request.VisualOperation == vim.Switchback.VisualOperation.SelectAndHighlightUnrelated)
                        {
                            ApplyIsolate(request.Isolated);
                        }

                        if (request.Selected.Count > 0)
                        {
                            ApplySelection(request.Selected);
                        }

                        t.Commit();
                    }
                }
            }
        }

        void ApplySelection(List<vim.Switchback.Entity> selections)
        {
            if (selections.Count > 0)
            {
                var selIds = new List<ObjectId>();
                Autodesk.AutoCAD.DatabaseServices.Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = database.TransactionManager.StartTransaction())
                {
                    var btable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (var id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(btable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                    {
                        var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                        foreach (var selection in selections)
                            if (entity.Handle.ToString() == selection.AuthoringToolId)
                            {
                                entity.Draw();
                                entity.Highlight();
                                selIds.Add(entity.ObjectId);
                                if (selIds.Count == selections.Count)
                                    break;
                            }
                        if (selIds.Count == selections.Count)
                            break;
                    }
                }
                Autodesk.AutoCAD.EditorInput.SelectionSet selection2 = Autodesk.AutoCAD.EditorInput.SelectionSet.FromObjectIds(selIds.ToArray());
            }
        }

        void MakeAllEntityVisible()
        {
            Autodesk.AutoCAD.DatabaseServices.Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            using (doc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = database.TransactionManager.StartTransaction())
                {
                    var btable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    foreach (var id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(btable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite))
                    {
                        try
                        {
                            var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false, true) as Autodesk.AutoCAD.DatabaseServices.Entity;
                            entity.Visible = true;
                            entity.Unhighlight();
                        }
                        catch (Exception ex)
                        {
                            SLog.Write("Exception occurred in MakeAllEntityVisible: {0}", ex.ToString());
                        }
                    }
                    tr.Commit();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
                    editor.Regen();
                }
            }
        }

        public void ApplyIsolate(List<vim.Switchback.Entity> selections)
        {
            var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = database.TransactionManager.StartTransaction())
            {
                var btable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                foreach (var id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(btable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite))
                {
                    var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false, true) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    foreach (var selection in selections)
                        if (entity.Handle.ToString() == selection.AuthoringToolId)
                        {
                            entity.Visible = true;
                            break;
                        }
                        else
                            entity.Visible = false;
                }
                tr.Commit();
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
            editor.Regen();
        }

        public void OnShow2DRequest(From2d_Request request)
        {
            if (request.Sheet != null)
            {
                var g_for_open = request.Sheet.guid;
                if (OpenLayoutFromOpenedDocument(g_for_open))
                    return;
                if (OpenLayoutAsAcSmSheet(g_for_open))
                    return;
                OpenLayoutPlant3D(g_for_open);
            }
        }

        private bool OpenLayoutPlant3D(string g_for_open)
        {
            try
            {
                if (Utils.IsPlant3DApp())
                {
                    PlantProject project = PlantApplication.CurrentProject;
                    if (project != null)
                    {
                        foreach (Autodesk.ProcessPower.ProjectManager.Project projectPart in project.ProjectParts)
                        {
                            foreach (var pnPFile in projectPart.GetPnPDrawingFiles())
                            {
                                if (pnPFile.Guid == g_for_open)
                                {
                                    var path = Path.Combine(project.ProjectFolderPath, pnPFile.RelativeFileName);
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(Path.Combine(project.ProjectFolderPath, pnPFile.RelativeFileName), true);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SLog.Write("Exception occurred in OpenLayoutPlant3D: {0}", ex.ToString());
            }
            return false;
        }
        private bool OpenLayoutAsAcSmSheet(string g_for_open)
        {
            ACSMCOMPONENTS23Lib.AcSmSheetSetMgr manager = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();

            ACSMCOMPONENTS23Lib.IAcSmEnumDatabase enumDatabase = manager.GetDatabaseEnumerator();
            enumDatabase.Reset();

            for (ACSMCOMPONENTS23Lib.AcSmDatabase Database = enumDatabase.Next(); Database != null; Database = enumDatabase.Next())
            {
                ACSMCOMPONENTS23Lib.AcSmSheetSet sheetSet = Database.GetSheetSet();
                if (OpenLayoutInSheetSet(sheetSet.GetSheetEnumerator(), g_for_open))
                    return true;
            }
            return false;
        }
        private bool OpenLayoutInSheetSet(ACSMCOMPONENTS23Lib.IAcSmEnumComponent it, string g_for_open)
        {
            try
            {
                for (ACSMCOMPONENTS23Lib.IAcSmComponent c1 = it.Next(); c1 != null; c1 = it.Next())
                {
                    string typeName = c1.GetTypeName();

                    switch (typeName)
                    {
                        case "AcSmSubset":
                            {
                                var subset = (ACSMCOMPONENTS23Lib.AcSmSubset)c1;
                                if (!string.IsNullOrEmpty(subset.GetName()) && OpenLayoutInSheetSet(subset.GetSheetEnumerator(), g_for_open))
                                    return true;
                            }
                            break;
                        case "AcSmSheet":
                            {
                                var acSmSheet = (ACSMCOMPONENTS23Lib.AcSmSheet)c1;
                                if (acSmSheet.GetObjectId().GetHandle() == g_for_open)
                                {
                                    System.IO.FileInfo fInfo = new System.IO.FileInfo(acSmSheet.GetLayout().GetFileName());
                                    if (File.Exists(fInfo.FullName))
                                    {
                                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(fInfo.FullName, true);
                                        return true;
                                    }
                                    else
                                        return false;
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SLog.Write("Exception occurred in OpenLayoutInSheetSe: {0}", ex.ToString());
            }
            return false;
        }
        #endregion
    }
}
