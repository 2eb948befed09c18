/*
 * Implements the COM-visible add-in entry points that the host calls at startup, during export and
 * at shutdown, plus the static Export state those calls feed. OnStartUp5 sets the host identity,
 * hooks localized-assembly resolution and logging, and creates the client that the open, button,
 * link and quit handlers forward to. During an export the host streams transforms, materials,
 * faces, images and viewpoints through the dll_ methods, and all of them write into
 * Export.CurrentScenePart, so Export.Init must have built that scene part first. Export.Close
 * finishes the scene part, commits the project and ends the progress bar. ExportSettings supplies
 * defaults that GlobalConfig flags and a settings file can override.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using vimexp;
using vim;
using ralveto.db;
using static ralveto.Utils;
using amazon.lib;
using DorviLin;
using Evvirel;
using vim.Vimexp2;

namespace Beldelin
{
    public class SKP_H	/* hierarchy node */
	{
		public string 			name;
		public HierarchyNodeType type;
		public int 				entityID;
	}

    //PUBLIC INTERFACE
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UserEvents))]
    public class skAddin5 : IskAddin5
    {
        /// <summary>
        /// These delegates are invoked directly, so a handler must be attached before RunEvent,
        /// RunCancelEvent or a cancel in dll_AddFace fires them.
        /// </summary>
        public event EventDel5 OnExport5Event = null;
        public event EventDel5 OnCancel5Event = null;

        /// <summary>
        /// Created by OnStartUp5; every other host callback that uses it assumes startup has
        /// already run.
        /// </summary>
        SketchUPClient5 client = null;

        public skAddin5()
        {
        }

        [ComVisible(true)]
        public void OnStartUp5(string version_number)
        {
            vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.Sketchup);
            // Registered ahead of the logging and client startup steps, so any Loc5Resources load
            // they trigger goes through the embedded-resource handler.
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("SketchUpAddin5");
            Logging.InitializeTraceListener();
            amazon.lib.Log.Write("Sketchup plugin revizion: {0}", typeof(ralveto.Utils.GlobalConfig).Assembly.GetName().Version);
            Trace.WriteLine("OnStart");

            // The client is created and started with the host's version string; the later OnOpen5,
            // OnButtonExport5, OnLinkSettings5 and OnQuit5 calls all go to this instance.
            client = new SketchUPClient5();
            client.OnStartUP(version_number);
        }

        [ComVisible(true)]
        public void OnOpen5(string path)
        {
            Trace.WriteLine("OnOpen");
            client.OnOpen(path);
        }

        [ComVisible(true)]
        public void OnButtonExport5(Int32 number_faces_in_model, Int64 shadowinfo, double Latitude, double Longitude, double NorthAngle)
        {
            // Hands this add-in to the client along with the face count, shadow value and
            // geographic location from the host.
            client.OnButtonExport(this, number_faces_in_model,shadowinfo, Latitude, Longitude, NorthAngle);
        }

        [ComVisible(true)]
        public void OnLinkSettings5()
        {
            client.OnButtonProjectLink();
        }

        public void RunEvent()
        {
            OnExport5Event(10);
        }

        public void RunCancelEvent()
        {
            OnCancel5Event(10);
        }

        [ComVisible(true)]
        public void OnQuit5()
        {
            Trace.WriteLine("OnQuit");
            client.OnQuit();
        }

        [ComVisible(true)]
        public void dll_CreatePositionComponent(Object obj_transform,
                                                Object obj_name,
                                                int    entityID)
        {
            // Opens a hierarchy component for the entity; dll_PopTransform closes it again, so the
            // host pairs the two calls.
            Export.CurrentScenePart.CreateHierComponent(obj_transform, obj_name, entityID);
        }

        [ComVisible(true)]
        public void dll_PopTransform()
        {
            // Closes the current mesh, then the current hierarchy component, and resets the active
            // definition id to empty.
            Export.CurrentScenePart.CloseCurrentMesh();
            Export.CurrentScenePart.CloseHierComp();
            Export.CurrentScenePart.m_sk_def_active = string.Empty;
        }

        [ComVisible(true)]
        public bool dll_hasMaterial(string material_name)
        {
            // Looks the name up among materials registered by dll_AddMaterial, including the
            // "default" entry.
            if (Export.CurrentScenePart.m_materials.ContainsKey(material_name))
            {
                return true;
            }

            return false;
        }

        [ComVisible(true)]
        public void dll_AddMaterial(Object obj_material)
        {
            try 
            {
                // obj_material selects one of three cases: a non-array makes a new default
                // material, a one-element array reuses a registered material by name, and any
                // other array builds a new material from the array contents.
                Array a_mat = obj_material as Array;
                if (a_mat == null)
                {
                    MaterialDesc new_material = new MaterialDesc();
                    Export.CurrentScenePart.m_mat = new_material;

                    // Only the first default material is stored; each later call still makes its
                    // own fresh instance current.
                    if(!Export.CurrentScenePart.m_materials.ContainsKey("default"))
                        Export.CurrentScenePart.m_materials.Add("default", new_material);
                }
                else if (a_mat.Length == 1)
                {
                    // Indexer lookup: an unregistered name throws, which the catch below logs, and
                    // the previous current material stays in place.
                    MaterialDesc material_find = Export.CurrentScenePart.m_materials[a_mat.GetValue(0) as string];
                    Export.CurrentScenePart.m_mat = material_find;
                }
                else
                {
                    MaterialDesc new_material = new MaterialDesc(obj_material);
                    Export.CurrentScenePart.m_mat = new_material;

                    // On a duplicate name the new material becomes current, but the dictionary
                    // keeps the earlier entry under that name.
                    if (!Export.CurrentScenePart.m_materials.ContainsKey(new_material.data.name))
                        Export.CurrentScenePart.m_materials.Add(new_material.data.name, new_material);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the host call returns normally.
                Trace.TraceError(String.Format("dll Material: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_AddCamera(Object obj_pos, Object obj_dir, Object obj_up, Int64 shadowinfo)
        {
        }

        [ComVisible(true)]
        public void dll_AddFace(Int32 polygon_count, Object obj_face, string def_guid)
        {
            try
            {
                Export.CurrentScenePart.AddFace(polygon_count, obj_face, def_guid);
                obj_face = null;
                // After each face, ProgressBar is called with command 2; a positive result, which
                // also comes back when no progress object exists, raises the cancel event and ends
                // the progress as canceled.
                if (ProgressBar("Export faces ...", 0, 2) > 0)
                {
                    OnCancel5Event(1);
                    client.exportProgress.End(new ResultInfo(Result.ExportCanceled, "Export was canceled", null), null);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll AddFace: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_Finish()
        {
            // The open mesh is closed before the client's static m_export is closed with cancel
            // set to false.
            Export.CurrentScenePart.CloseCurrentMesh();

            SketchUPClient5.m_export.Close(false);
        }

        [ComVisible(true)]
        public void dll_CreateImage(string filename, Object obj_img, Object obj_transf)
        {
            try
            {
                Export.CurrentScenePart.CreateImage(filename, obj_img, obj_transf);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreateImage: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreateLight(Object obj_light, string s_guid)
        {
        }

        [ComVisible(true)]
        public void dll_CreateViewpoints(Object obj_viewpoints)
        {
            try
            {
                // Viewpoints are added to the shared Export.vsheets that Export.Init creates.
                Viewpoints.CreateViewpoints(obj_viewpoints, Export.vsheets);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreateViewpoints: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreatePreview(string jpg_preview)
        {
            // A missing preview file is silently ignored.
            if (!File.Exists(jpg_preview))
                return;

            try
            {
                // The stream is disposed before File.Delete runs; if writing throws, the delete is
                // skipped and the file stays on disk.
                using (Stream file_stream = new FileStream(jpg_preview, FileMode.Open))
                {
                    Export.project.WritePreview(file_stream);
                }
                File.Delete(jpg_preview);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreatePreview: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public Int32 ProgressBar(string message, Int32 progress, Int32 command)
        {
            // Returns 1, the same value as a cancel, when startup has not created a client or no
            // export progress object is set.
            if (client == null || client.exportProgress == null)
                return 1;

            Evvirel.ProgressBar ipb = client.exportProgress;
            try
            {
                // command is cast to PB_command; a value matching none of START, END or STEP
                // changes nothing but still reports the cancel state.
                switch ((PB_command)command)
                {
                    case PB_command.START:
                        {
                            // On START, progress carries the total element count; for example 400
                            // makes each later STEP advance by 1/400.
                            client.exportProgress.m_elements_count = progress;
                            client.exportProgress.m_current_element = 0;
                            client.exportProgress.Begin(message);
                            prev_progress = 0.0f;
                            break;
                        }
                    case PB_command.END:
                        {
                            // END always reports success to the progress object, whatever happened
                            // before.
                            client.exportProgress.End(ResultInfo.Ok, null);
                            break;
                        }
                    case PB_command.STEP:
                        {
                            // STEP ignores the progress argument and advances by exactly one
                            // element.
                            client.exportProgress.PerformStep(message);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll ProgressBar: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
            // ipb holds the progress object captured before the switch, so the cancel flag is read
            // from it even if the switch changed client.exportProgress.
            if (ipb.isCanceled == true) return 1;
            return 0;
        }

        float prev_progress = 0.0f;
    };

/// <summary>
/// Carries the scene path and date that Export.Init hands to ExportEntityAttributes for each
/// exported node.
/// </summary>
public class SKP_Project	/* hierarchy node */
	{
		public string			path;
		public DateTime			sceneDate;
	}

	/// <summary>
	/// Holds export state in static members shared by every dll_ callback; constructing a second
	/// Export replaces the stored export arguments and progress object of the first.
	/// </summary>
	public class Export 
    {
        //All properties

        public static Scene CurrentScenePart { get; private set; }

        static vim.ExportArgs exportArgs;

        public static vimexp.Project project = null;

        SketchUpEntityExport nodesEntities;

        public static Evvirel.ProgressBar exportProgress = null;
        public static string m_docId;
		public static VSHEETS vsheets = null; 
        internal static ExportSettings exportSettings;

        /// <summary>
        /// The material types this exporter writes (vimexp.MaterialDesc.material_type).
        /// </summary>
        public static class Material_Type
        {
            public const int Material_type_general = (int)vim.Vimexp2.MaterialType.GENERIC;
            public const int Material_type_glass0 = (int)vim.Vimexp2.MaterialType.GLAZING;
        }

        //Construtors
        public Export(vim.ExportArgs axport_args, Evvirel.ProgressBar _exportProgress)
        {
            exportArgs = axport_args;
            exportProgress = _exportProgress;
        }

        //Public functions
        public void Init()
        {
            try
            {
                var sceneDescData = new SceneDesc();

                // The site location uses fixed values here: latitude 45, longitude 0, angle 0 and
                // an empty place name.
                Project.ExportContext ec = new Project.ExportContext()
                {
                    AuthoringToolName = "SketchUp version...",
                    CadModelFilePath = SketchUPClient5.Instance.m_scene_name,
                    CadModelName = Path.GetFileNameWithoutExtension(SketchUPClient5.Instance.m_scene_name),
                    ExportArgs = exportArgs,
                    SceneDesc = sceneDescData.data,
                    SiteLocation = new vim.SiteLocation
                    {
                        Latitude = 45,
                        Longitude = 0,
                        PlaceName = "",
                        Angle = 0
                    }
                };

                Transform_d transf = vim.Transform_d.CreateIdentity();

                SKP_Project skp = new SKP_Project();

                skp.path = SketchUPClient5.Instance.m_scene_name;
                skp.sceneDate = SketchUPClient5.Instance.sceneDate; 

                // Settings are rebuilt on every Init, and Create resets the GlobalConfig log flags
                // first.
                exportSettings = ExportSettings.Create();

                // The storage factory assigns nodesEntities as a side effect, and the node
                // callback passed to CreateScenePart below relies on that field.
                project = Project.OpenProject(ec,
                    storage =>
                    {
                        return nodesEntities = SketchUpEntityExport.Create(storage);
                    },
                    null);

                // The scene id is a hash of the model name, so the same model name gives the same
                // id.
                string sceneId = Hash.Long(ec.CadModelName, 0).ToString();

                m_docId = ec.CadModelName;

                // CurrentScenePart?.Node is null on the first Init, so the new part gets no
                // parent; on a later Init the previous part's node is passed.
                CurrentScenePart = new Scene(project.CreateScenePart(sceneId, ec.CadModelFilePath,
                    CurrentScenePart?.Node, transf, ec.CadModelName, null,
                    nodeId =>
                    {
                        nodesEntities.ExportEntityAttributes(nodeId, skp);
                    },
                    false, null, null,
                    VimedTreeNode.IfcGuidAttribs.Default, VimedTreeNode.IfcGuidFormat.Guid));
                project.nodesEntities.DoneEntity();

                vsheets = new VSHEETS(project);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; whatever was assigned before the failure keeps
                // its value for later callbacks.
                Log.WriteError("Exception occured during Init of the project", ex);
            }

        }

        /// <summary>
        /// Closes the scene part, then the project, and ends the progress bar when one exists; the
        /// first failure is the one reported, and a later failure only replaces a success.
        /// </summary>
        public ResultInfo Close(bool cancel)
        {
            // The viewpoint sheets are attached to the project before any early return can happen.
            project.planesExp = vsheets;

			using (new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true))
			{
				// Starts as Cancel, which is the result reported when no scene part exists.
				ResultInfo res = new ResultInfo(Result.Cancel);

				try
				{
					if (CurrentScenePart == null)
					{
						if (exportProgress != null)
							exportProgress.End(res);
                        return res;
					}

					res = ResultInfo.Ok;

					// Done is called on the scene part before it is closed.
					CurrentScenePart.Done();

					try
					{
						var partResult = CurrentScenePart.Close(cancel);
						if (partResult.IsOk)
						{
							res = ResultInfo.Ok;
						}
						else
						{
							res = partResult;
						}
					}
					catch (Exception ex)
					{
						// A throwing part close becomes the result and also turns the project
						// close below into a canceled one.
						res = new ResultInfo(Result.FailException, ex.Message);
						cancel = true;
                    }

                    // Project progress is forwarded to the commit-scenes message only for the
                    // duration of project.Close, then unsubscribed.
                    project.OnProgress += exportProgress.updateCommitSceneMsg;

                    exportProgress.SetInfo(LocResources.Resources.CommittingScenes);

					{
						// The project close result is used only if everything before it succeeded,
						// so an earlier failure is kept.
						var closeResult = project.Close(cancel, exportArgs.export_params.model3d, null);
						if (res.IsOk && !closeResult.IsOk)
						{
							res = closeResult;
						}
					}

                    project.OnProgress -= exportProgress.updateCommitSceneMsg;
				}
				catch (Exception ex) 
                {
                    SLog.Write("Exception occured during export closing: {0}", ex.ToString());
                    // An outer exception replaces only a successful result.
                    if (res.IsOk)
                        res = new ResultInfo(Result.FailException, ex.Message);
                }

                if (exportProgress != null)
                {
                    exportProgress.End(res);
                }

				return res;
			}
		}
	}

	internal class ExportSettings
	{
        private const int Version = 0;

		/// <summary>
		/// dummy only tells this defaults-setting constructor apart from the public one, which
		/// leaves every property at zero or false.
		/// </summary>
		private ExportSettings(int dummy)
		{
			MaxDepth                  = 50;
			SplitNWDToScenes          = true;
			NoProps                   = false;
			SceneTransform            = false;
			SFL_props                 = true;
			CheckGeomExist            = true;
			UseDefaultModelMatrix     = false;
			AddNodeForMultiplyRoots   = true;
			LimitedMeshPrecision      = 1000;

			// Defaults are set first, so LoadFromRegistry compares against them and logs only the
			// values that change.
			LoadFromRegistry();
        }

        public ExportSettings()
        {
        }

        private void LoadFromRegistry()
        {
			// GlobalConfig receives the current depth of 50 as its fallback; a different value is
			// logged and adopted.
			int newMaxDepth = GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
			if (MaxDepth != newMaxDepth)
			{
				Log.Write(String.Format("MaxDepth from registy = {0}", newMaxDepth));
				MaxDepth = newMaxDepth;
			}

			// Splitting stays on unless the DisableSplitToScenes log flag is set.
			var newSplitNWDToScenes = !GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.DisableSplitToScenes);
			if (this.SplitNWDToScenes != newSplitNWDToScenes)
			{
				Log.Write(String.Format("SplitNWDToScenes from registy = {0}", newSplitNWDToScenes));
				this.SplitNWDToScenes = newSplitNWDToScenes;
			}


			var newNoProps = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.SketchupNoProps);
			if (newNoProps != NoProps)
			{
				Log.Write(String.Format("NoProps from registy = {0}", newNoProps));
				NoProps = newNoProps;
			}
        }

		public int FileVersion { get; private set; }

		public bool SplitNWDToScenes { get; private set; }

        public int MaxDepth { get; private set; }

		public bool NoProps {get; private set; }

		public bool SceneTransform { get; private set; }

		public bool SFL_props { get; private set; }

		public bool CheckGeomExist { get; private set; }

		public bool LogAllModelItem { get; private set; }
		public bool CheckCylinder { get; private set; }

		public bool UseDefaultModelMatrix { get; private set; }

		public bool AddNodeForMultiplyRoots { get; private set; }

		public int LimitedMeshPrecision { get; private set; }

		public bool SkipTextObjects { get; private set; }

        //static

		public static ExportSettings Create()
		{
			// Log flags are reset first because LoadFromRegistry reads them through HasLogFlags
			// during construction.
			GlobalConfig.ResetLogFlags();

			var settings = new ExportSettings(1);
			// A shallow copy of the defaults is passed to LoadSettings alongside the settings
			// themselves.
			var clonedSettings = (ExportSettings)settings.MemberwiseClone();

			return GlobalConfig.LoadSettings("sketchup_export_settings.txt", settings, clonedSettings, s =>
			{
				// Accepts only exact powers of ten: 1000 gives log 3 and is kept, while 500 gives
				// about 2.699 and is reset to 1000; a negative value gives NaN and is reset as
				// well.
				var log = Math.Log10(s.LimitedMeshPrecision);
				if(log!=Math.Truncate(log))
				{
					Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
					s.LimitedMeshPrecision = 1000;
				}
			});
		}

    } // ExportSettings


}
