/*
 * Exports the active 3D MicroStation model and its displayed reference attachments into a vimexp
 * project as a tree of scene parts. DoExport builds an Export and calls Init to open the project
 * and create the root scene part. It then exports viewpoints, and Start counts elements for the
 * progress bar and walks the hierarchy through ExportHierarchy. That walk exports elements level
 * by level, point clouds as their own scenes, and attachments recursively. Scene state is static:
 * m_scenes maps document ids to scenes, m_scenePartsStack holds the open chain of ancestors with
 * CurrentScenePart on top, and _currentItemPath tracks the name path. Each successful
 * AddAttcahmentAsScene push is paired with a PopScene, and Close pops the root and commits the
 * project.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.Exceptions;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using vim;
using vimexp;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    class Export
    {
        /// <summary>
        /// Static, so the arguments of the most recently constructed Export are seen by every
        /// member, static ones included.
        /// </summary>
        static ExportArgs exportArgs;
        public static ExportParams.TriangQual m_triangulQual;
        private vimexp.Project project;
        private DgnModel m_model;
        public static ViewInformation m_view_info;
        /// <summary>
        /// Document id to scene for every scene part created with its own BentleyScene; finding an
        /// id here again marks a later occurrence that is exported as an instance.
        /// </summary>
        static Dictionary<string, BentleyScene> m_scenes;
        /// <summary>
        /// Keys of models already counted by GetElementsContInProject, so each key is counted once
        /// per count.
        /// </summary>
        static List<string> m_logic_scenes_names;
        /// <summary>
        /// Chain of open scenes from the root to CurrentScenePart; used to refuse an attachment or
        /// point cloud whose id is already an ancestor.
        /// </summary>
        static System.Collections.Stack m_scenePartsStack;
        static BentleyScene CurrentScenePart { get; set; }
        private BentleyEntityExport nodesEntities;

        /// <summary>
        /// Name path handed to GetLeafModelMergeData; pushed for each scene and popped either in
        /// PopScene or right after an instance scene part is created.
        /// </summary>
        Stack<string> _currentItemPath = new Stack<string>();
		static ProgressBar pb;
		internal static Utils.ExportSettings exportSettings;
		public static Export instance;
		/// <summary>
		/// Maps each document id to the ExternalUuid of its first scene part, which is passed as
		/// evvirelSceneId when the same document appears again.
		/// </summary>
		public static Dictionary<string, string> evvirelSceneIdByDocId;

        /// <summary>
        /// Native helper; isPointCloudExist treats a result of 0 as the point cloud file being
        /// present.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int iSPointCloudFileExist(IntPtr elementRef);

        /// <summary>
        /// Native helper returning an element's level id; CheckElement treats 0 as the element
        /// having no level of its own.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetLevelId(IntPtr elementRef);

        /// <summary>
        /// Private, so instances come only from DoExport. It resets the id map and takes the active
        /// model that Init then uses.
        /// </summary>
        private Export(ExportArgs axport_args)
        {
            exportArgs = axport_args;
            evvirelSceneIdByDocId = new Dictionary<string, string>();
            m_model = Session.Instance.GetActiveDgnModel();
			instance = this;
        }

        /// <summary>
        /// Must run before any export step. It resets the scene dictionary and stack and opens the
        /// project, whose storage callback sets nodesEntities. It then creates the root scene part,
        /// which becomes CurrentScenePart and the first stack entry.
        /// </summary>
        void Init(ExportParams exportParams)
        {
            m_triangulQual = exportParams.Triangulation_Quality;

			_currentItemPath = new Stack<string>();
            m_scenes = new Dictionary<string, BentleyScene>();
            m_scenePartsStack = new System.Collections.Stack();

            SceneDesc _SceneDesc = new SceneDesc(m_model);

            string _modelFilePath = m_model.GetDgnFile().GetFileName();
            string _modelName = GetSceneName(m_model, null);
            var projectSettings = new vimexp.Project.ExportContext
            {
                AuthoringToolName = String.Format("Bentley Microstation version: {0}", Utilities.ComApp.Version),
                CadModelFilePath = _modelFilePath,
                CadModelName = _modelName,
                ExportArgs = exportArgs,
                SceneDesc = _SceneDesc.data,
                SiteLocation = Utils.GetSiteLocation()
            };

            exportSettings = Utils.ExportSettings.Create();

            project = vimexp.Project.OpenProject(projectSettings, (EntityStorage storage) => nodesEntities = BentleyEntityExport.Create(storage), new MicroStationLinkMergerFactory());

			string doc_id = GetDocId(m_model, null);
			_currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(new DGNPair(m_model, null, null)));

			// The root transform only translates, moving the global origin to zero in scene units.
			// For example, with UorPerSub 1000 and m_scale 1, a global origin X of 5000 gives an
			// Orig X of -5.
			Transform_d t = Transform_d.CreateIdentity();
			DPoint3d global_origin = m_model.GetModelInfo().GlobalOrigin;
			double milimetrs = _SceneDesc.m_scale;
			double uor_perent = m_model.GetDgnModel().GetModelInfo().UorPerSub * milimetrs;
			t.Orig = new Vector3d(-global_origin.X / uor_perent, -global_origin.Y / uor_perent, -global_origin.Z / uor_perent);

			var merge_data = MicroStationLinkMerger.GetLeafModelMergeData(new DGNPair(m_model, null, null), _currentItemPath, false);
			var sceneDesc = project.CreateScenePart(doc_id, _modelName, CurrentScenePart?.Node, t, _modelName, merge_data, (nodeId) => nodesEntities.ExportEntityAttributes(nodeId, m_model));
			CurrentScenePart = new BentleyScene(sceneDesc, _modelName, doc_id, pb, m_model);
			// Dictionary.Add throws if doc_id is already present, so the root must be the first
			// scene registered.
			evvirelSceneIdByDocId.Add(doc_id, sceneDesc.ExternalUuid);
			PushScene(CurrentScenePart, doc_id);
		}

        public BentleyScene GetCurrentScene()
        {
            return CurrentScenePart;
        }

        /// <summary>
        /// Pushes CurrentScenePart onto the ancestor stack and registers it under docId, so callers
        /// assign the new scene to CurrentScenePart before calling. A duplicate docId makes Add
        /// throw.
        /// </summary>
        public void PushScene(BentleyScene scene, string docId)
        {
            m_scenePartsStack.Push(CurrentScenePart);
            m_scenes.Add(docId, CurrentScenePart);
        }

        /// <summary>
        /// Finishes the current scene (Done, then Close without cancel), drops it and its path
        /// entry, and calls DoneEntity on the project's entity exporter. It returns the new top of
        /// the stack, or null once the root is popped; callers assign the result to
        /// CurrentScenePart.
        /// </summary>
        public BentleyScene PopScene()
        {
            if (_currentItemPath.Count > 0) _currentItemPath.Pop();
            if (CurrentScenePart != null)
            {
                CurrentScenePart.Done();
                CurrentScenePart.Close(false);
                m_scenePartsStack.Pop();
            }
            project.nodesEntities.DoneEntity();
            return m_scenePartsStack.Count == 0 ? null : (BentleyScene)m_scenePartsStack.Peek();
        }

        /// <summary>
        /// Builds a display name from the file name, prefixed by the attachment's model name and
        /// suffixed by a non-blank logical name. For example, file plant.dgn with attach model
        /// Design and logical name North gives "Design plant.dgn North"; with no attachment it is
        /// "plant.dgn".
        /// </summary>
        public static string GetSceneName(DgnModel model, DgnAttachment attach)
        {
            string modelFilePath = model.GetDgnFile().GetFileName();
            string modelId = model.GetModelId().ToString();
            // Invalid path characters are stripped first so Path.GetFileName does not reject the
            // path.
            modelFilePath = new string(System.IO.Path.GetInvalidPathChars().Aggregate(modelFilePath, (current, c) => current.Replace(c.ToString(), string.Empty)).ToCharArray());
            
            string _modelName = System.IO.Path.GetFileName(modelFilePath);

            string attcahModelName = attach == null ? null : attach.AttachModelName;
            string logicName = attach != null && !string.IsNullOrWhiteSpace(attach.LogicalName) ? attach.LogicalName : null;
            
            _modelName = attcahModelName == null ? _modelName : attcahModelName + " " + _modelName;

            return logicName == null ? _modelName : _modelName + " " + logicName;
        }

        public static bool isPointCloudExist(PointCloudQuery pq)
        {
            int refFile = 0;
            refFile = iSPointCloudFileExist(pq.GetNativeElementRef());
            return refFile == 0 ? true : false;
        }

        /// <summary>
        /// After the fixed prefix it uses the file name from the point cloud's description when
        /// that is set, otherwise the model's file name.
        /// </summary>
        public static string GetPointCloudSceneName(DgnModel model, PointCloudQuery pq)
        {
            return string.IsNullOrEmpty(pq.Description) == true ? String.Format("PointCloudsForModel {0}", System.IO.Path.GetFileName(model.GetDgnFile().GetFileName())) : String.Format("PointCloudsForModel {0}", System.IO.Path.GetFileName(pq.Description));
        }

        /// <summary>
        /// Hashes the file name without extension joined to the model id and returns the 64-bit
        /// result in decimal. The same file and model thus always give the same id, which is how
        /// m_scenes recognises a repeated attachment.
        /// </summary>
        private string GetDocId(DgnModel model, DgnAttachment attach)
        {
            string modelFilePath = model.GetDgnFile().GetFileName();
            string id_str = System.IO.Path.GetFileNameWithoutExtension(Utils.RemoveIllegalCharters(modelFilePath)) + model.GetModelId().ToString();
            global::vim.Hash.Reset(0).Update(id_str);
            ulong id_int = global::vim.Hash.Long(id_str);
            return id_int.ToString();
        }

        /// <summary>
        /// Runs a whole export: Init, viewpoints, Start, thumbnail, optional sheets, then attaching
        /// the planes exporter to the project. Errors are logged, and the finally block still
        /// closes the project. cancel is read from the progress bar only after Start, so an
        /// exception before then closes with cancel false.
        /// </summary>
        public static void DoExport(ExportArgs export_args, ProgressBar _exportProgress)
        {
            pb = _exportProgress;
            bool cancel = false;
            using (new ralveto.Utils.LogStopwatch("DoExport", null, false, false))
            {
                Export export = new Export(export_args);
                try
                {
                    export.Init(export_args.export_params);
                    VSHEETS _planesExp = new VSHEETS(export.project);
                    ViewInformation view_info = ViewPoints.ExportViewPoints(export_args.export_params, _planesExp);
                    export.m_model = Session.Instance.GetActiveDgnModel();
                    export.Start(view_info);

                   cancel = pb.isCanceled;
				   if (!cancel)
						Utils.CreateThumbnail(export.project);

                    if (export_args.export_params.sheets && !cancel)
                    {
                        BenlteySheets sheets = new BenlteySheets(pb);
                        sheets.ExportSheets(_planesExp, export_args.export_params);
                    }
					if (!cancel)
						export.project.planesExp = _planesExp;
				}
				catch (Exception ex)
                {
					amazon.lib.Log.Write("Exception occured during the export: {0}", ex.ToString());
				}
				finally
				{
                    // Waiting for previews is skipped when cancelled, but Close always runs so
                    // open scenes are finished or cleaned up.
                    if (!cancel && pb != null)
						Previews_WaitUntilFinished(pb);
					export.Close(cancel);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread. After a 500 ms pause it asks the CAD master client to report
        /// when previews are done, then polls every second and refreshes the progress message until
        /// that callback sets finished.
        /// </summary>
        public static void Previews_WaitUntilFinished(ProgressBar pb)
        {
			if (pb.isCanceled)
				return;
			bool finished = false;
			System.Threading.Thread.Sleep(500);
            var cadMasterClient = (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient);
            cadMasterClient.CmdWaitPreview(() =>
            {
                finished = true;
            });

            while (!finished)
            {
                // wait one second
                System.Threading.Thread.Sleep(1000);
                pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }

        /// <summary>
        /// Recursively counts graphic elements plus one per model, through displayed attachments,
        /// for the progress bar maximum. For example, a root with 100 graphic elements and one
        /// attachment of 40 gives 100 + 1 + 40 + 1 = 142. A zero count starts a new visited list;
        /// an exception is logged and the count reached so far is returned.
        /// </summary>
        public uint GetElementsContInProject(uint element_count, DgnModel model, string logic_name)
        {
            if (element_count == 0)
                m_logic_scenes_names = new List<string>();

            try
            {
                // The key is the model hash code when there is no logical name, otherwise model
                // name plus logical name, so one model attached under two logical names is counted
                // twice.
                string str = string.IsNullOrEmpty(logic_name) ? model.GetHashCode().ToString() : model.ModelName + logic_name;
                if (m_logic_scenes_names.Contains(str))
                    return element_count;

                StatusInt status = model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));
                m_logic_scenes_names.Add(str);
                element_count += (uint)(model.GetElementCount(DgnModelSections.GraphicElements));
                element_count += (uint)1;

                DgnAttachmentCollection attachments = model.GetDgnAttachments();
                foreach (DgnAttachment attach in attachments)
                {
                    if (attach.GetDgnModel() != null && attach.IsDisplayed)
                    {
                        element_count = GetElementsContInProject(element_count, attach.GetDgnModel(), attach.LogicalName);
                    }
                }
            }
            catch (System.Exception ex) { DorviLin.SLog.Write("On GetElementsContInProject exception occurred: {0}", ex.ToString()); }
            return element_count;
        }

        /// <summary>
        /// Sets the progress maximum from the element count, resets the visited list, and exports
        /// from the active model with nesting enabled.
        /// </summary>
        void Start(ViewInformation view_info)
        {
            pb.SetInfo("Counting elements in the model");
            uint elementCnt = GetElementsContInProject(0, m_model, null);
            pb.Maximum = (int)elementCnt;

            m_logic_scenes_names = new List<string>();
            var sceneName = GetSceneName(m_model, null);
            ExportHierarchy(m_model, true, view_info, pb);
        }

        public static BentleyScene GetScene()
        {
            return CurrentScenePart;
        }

        /// <summary>
        /// Decides whether an element lies on the given level. An element with its own non-zero
        /// level id, other than a line, is compared directly and sets isFound. A cell header
        /// otherwise defers to the first child that reports a level. Any other case returns false.
        /// </summary>
        private bool CheckElement(Element e, LevelHandle levelhandle, ref bool isFound)
        {
			int levelid = GetLevelId(e.GetNativeElementRef());
			if (levelid != 0 && !(e.ElementType == MSElementType.Line))
			{
                isFound = true;
                return (LevelId)levelid == levelhandle.LevelId;
			}
			if (e.ElementType == MSElementType.CellHeader)
			{
				foreach (var child in e.GetChildren())
				{
                    isFound = false;
                    bool isLevel = CheckElement(child, levelhandle, ref isFound);
                    if (!isFound)
                        continue;
                    return isLevel;
				}
			}
            return false;
        }

        /// <summary>
        /// Exports one model into CurrentScenePart and then, when isExportNested is set, exports
        /// each accepted attachment as a child scene. Null or 2D models are skipped entirely.
        /// </summary>
        private void ExportHierarchy(DgnModel model, bool isExportNested, ViewInformation view_info, ProgressBar pb)
        {
            m_view_info = view_info;
            if (model == null || !model.Is3d)
                return;

            StatusInt status = model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));

            DgnModelSections secs = m_model.IsFilled(DgnModelSections.All);
            if ((secs & (DgnModelSections.ControlElements | DgnModelSections.GraphicElements)) != 0)
            {
                if (exportArgs.export_params.point_cloud && exportArgs.export_params.model3d)
                    ExportModelAsPointCloud(model);

                if (exportArgs.export_params.model3d)
                {
                    LevelCache levelcache = model.GetLevelCache();
                    // Starts with every graphic element; those matched to a level are removed, and
                    // the rest are exported at the end with no level.
                    HashSet<Element> uncommitedElements = model.GetGraphicElements().ToHashSet();
                    using (var levelhandles = levelcache.GetHandles().GetEnumerator())
					{
						while (levelhandles.MoveNext())
                        {
                            var levelhandle = levelhandles.Current;
                            bool isFound = false;
                            // The query is lazy, so CheckElement runs again on each enumeration,
                            // here once for removal and once inside ExportElementsCollection.
                            var elements = from e in model.GetGraphicElements()
                                           where CheckElement(e, levelhandle, ref isFound)
                                           select e;
                            foreach (var e in elements)
                                uncommitedElements.RemoveWhere(el => el.ElementId == e.ElementId);

                            // A true result returns from the whole method, skipping the remaining
                            // levels, the leftover elements and all attachments.
                            if (CurrentScenePart.ExportElementsCollection(elements, levelhandle))
                                return;
						}
					}

					bool elementsExported = CurrentScenePart.ExportElementsCollection(uncommitedElements, null);
				}
            }

			DgnAttachmentCollection attachments = model.GetDgnAttachments();
			double uor_perent = 1.0;
			// Attachments are recursed into with nesting only when their NestDepth is non-zero,
			// and a cancel on the progress bar stops before the next attachment.
			if (isExportNested)
            {
                foreach (DgnAttachment attach in attachments)
                {
                    if (pb.isCanceled)
                        return;
                    if (AddAttcahmentAsScene(attach, uor_perent))
                    {
                        ExportHierarchy(attach.GetDgnModel(), attach.NestDepth != 0, view_info, pb);
                        // AddAttcahmentAsScene returns true only after pushing a new scene, so
                        // each such attachment is popped here once its subtree is done.
                        CurrentScenePart = PopScene();
                    }
                }
            }
        }

        /// <summary>
        /// Each existing point cloud element becomes its own scene part under the current scene,
        /// with an identity transform and an id that is a hash of its scene name.
        /// </summary>
        private void ExportModelAsPointCloud(DgnModel model)
        {
            IEnumerable<Element> elements = from e in model.GetGraphicElements()
                                            where e is PointCloudElement
                                            select e;
            foreach (Element e in elements)
            {
                PointCloudQuery pq = PointCloudQuery.GetAsPointCloudQuery(e);
                CadModelMergeData merge_data = null;
                DGNPair dgn_pair = new DGNPair(model, null, pq);

                if (pq != null && isPointCloudExist(pq))
                {
                    string attach_name = GetPointCloudSceneName(pq.DgnModel, pq);

                    global::vim.Hash.Reset(0).Update(attach_name);
                    ulong id_int = global::vim.Hash.Long(attach_name);
                    string doc_id = id_int.ToString();

                    Transform_d t = Transform_d.CreateIdentity();
                    // A repeated id adds an instance scene part without a BentleyScene, unless
                    // that id is an ancestor on the stack. Either way no further point clouds in
                    // this model are visited.
                    if (m_scenes.ContainsKey(doc_id))
                    {
                        foreach (BentleyScene m in m_scenePartsStack)
                            if (m.m_docId == doc_id) return;

                        _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(dgn_pair));
                        merge_data = MicroStationLinkMerger.GetLeafModelMergeData(dgn_pair, _currentItemPath, false);
                        _currentItemPath.Pop();
                        var sceneDesc = project.CreateScenePart(doc_id, attach_name, CurrentScenePart?.Node, t, attach_name, merge_data, (nodeId) => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq));
                        project.nodesEntities.DoneEntity();
                        break;
                    }

                    // First occurrence: register the uuid, make the scene current, export the
                    // cloud when model3d is set, then PopScene finishes it and restores the
                    // parent.
                    _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(dgn_pair));
					merge_data = MicroStationLinkMerger.GetLeafModelMergeData(dgn_pair, _currentItemPath, false);
					var sceneDesc2 = project.CreateScenePart(doc_id, attach_name, CurrentScenePart?.Node, t, attach_name, merge_data, (nodeId) => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq));
					evvirelSceneIdByDocId.Add(doc_id, sceneDesc2.ExternalUuid);
					CurrentScenePart = new BentleyScene(sceneDesc2, attach_name, doc_id, pb, pq.DgnModel);
                    PushScene(CurrentScenePart, doc_id);

                    DorviLin.SLog.Write("Getting attach file attached file: {0}", attach_name);

                    if ((exportArgs.export_params.model3d))
                        CurrentScenePart.ExportPointCloudElement(pq);

                    CurrentScenePart = PopScene();
                }
            }
        }

        /// <summary>
        /// Returns true only when it has pushed a new current scene, which the caller must pop.
        /// Missing, hidden or DoNotDisplayAsNested attachments return false, and so do exceptions,
        /// which are logged.
        /// </summary>
        private bool AddAttcahmentAsScene(DgnAttachment attach, double uor_perent)
        {
            try
            {
                DgnModel att_model = attach.GetDgnModel();

                if (!(att_model != null && attach.IsDisplayed) || attach.DoNotDisplayAsNested)
                    return false;

                CadModelMergeData merge_data = null;
                StatusInt status = att_model.FillSections(DgnModelSections.All);
                string attach_name = GetSceneName(att_model, attach);
                string doc_id = GetDocId(att_model, attach);

                attach.GetTransformToParent(out DTransform3d global_transform, false);
                Transform_d att_tr = Utils.BentleyTansformToVIM_Transform(global_transform, att_model, uor_perent);
                DGNPair dgn_pair = new DGNPair(att_model, attach, null);
                // A document already exported becomes an instance scene part that refers to the
                // first one's uuid and is placed with this attachment's transform. It returns
                // false, so the document's contents are not exported again. An id already on the
                // ancestor stack is refused outright, which stops an attachment from nesting
                // inside itself.
                if (m_scenes.ContainsKey(doc_id))
                {
                    DorviLin.SLog.Write("Scene {0} is instance", attach_name);
                    foreach (BentleyScene m in m_scenePartsStack)
                        if (m.m_docId == doc_id)
                            return false;

                    evvirelSceneIdByDocId.TryGetValue(doc_id, out string sceneId);
					_currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(dgn_pair));
					merge_data = MicroStationLinkMerger.GetLeafModelMergeData(dgn_pair, _currentItemPath, false);
                    _currentItemPath.Pop();
					var sceneDesc = project.CreateScenePart(doc_id, attach_name, CurrentScenePart?.Node, att_tr, attach_name, merge_data, (nodeId) => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach), evvirelSceneId: sceneId);
                    project.nodesEntities.DoneEntity();
                    return false;
                }

                // The path entry pushed here stays until PopScene removes it for this scene.
                _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(dgn_pair));
				merge_data = MicroStationLinkMerger.GetLeafModelMergeData(dgn_pair, _currentItemPath, false);
				var sceneDesc2 = project.CreateScenePart(doc_id, attach_name, CurrentScenePart?.Node, att_tr, attach_name, merge_data, (nodeId) => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach));
				evvirelSceneIdByDocId.Add(doc_id, sceneDesc2.ExternalUuid);
				CurrentScenePart = new BentleyScene(sceneDesc2, attach_name, doc_id, pb, att_model);
                PushScene(CurrentScenePart, doc_id);
                DorviLin.SLog.Write("Getting attach file attached file: {0}", attach_name);
            }
            catch (System.Exception ex) { DorviLin.SLog.Write("On AddAttcahmentAsScene exception occurred: {0}", ex.ToString()); return false;  }
            return true;
        }

        /// <summary>
        /// Pops the root scene, then finishes and closes every registered scene with the cancel
        /// flag. It then closes the project while showing commit progress on the progress bar. A
        /// scene failure is reported in preference to a project failure.
        /// </summary>
        public amazon.lib.ResultInfo Close(bool cancel)
        {
            CurrentScenePart = PopScene();

            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true))
            {
                var res = new amazon.lib.ResultInfo(amazon.lib.Result.Ok);
                try
                {
                    foreach (var item in m_scenes)
                    {
                        item.Value.Done();
                        item.Value.Close(cancel);
                    }
                }
                catch (Exception ex) { res = new amazon.lib.ResultInfo(amazon.lib.Result.Exception, ex.Message); }

                if (pb != null)
                {
                    project.OnProgress += pb.updateCommitSceneMsg;
                    pb.SetInfo(LocResources.Resources.CommittingScenes);
                }
                var res_close = project.Close(cancel, exportArgs.export_params.model3d);
                if (res.IsOk && !res_close.IsOk)
                    res = res_close;

                // Unsubscribes so later project progress events no longer reach this progress bar.
                if (pb != null) project.OnProgress -= pb.updateCommitSceneMsg;

                return res;
            }
        }
    }
}
