/*
 * Exports the active Inventor document to a project. DoExport builds an Export; Init opens the
 * project and creates the document's scene part; Start exports the 3D model according to document
 * type; and SheetsInv adds sheets to a VSHEETS set that is then attached to the project. Whatever
 * happens, DoExport then makes a preview picture, waits for thumbnails and closes the scene and
 * project. Most state lives in static fields that are reused across exports and read by other code
 * through GetScene and the public fields. InventorEntityExport writes names, types, property sets,
 * attributes and appearance into entity storage, keeping the id generator's path stack in step
 * with StartEntity and DoneEntity.
 */
using LocResources;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using amazon.lib;
using Inventor;
using Microsoft.Win32;
using DorviLin;
using ralveto.db;
using vim;
using vimexp;
using static ralveto.Utils;
using _Inventor = Inventor;

namespace Evvirel
{
    class Export
    {
        /// <summary>
        /// These statics are replaced on each export: the constructor sets m_appSite and m_pb, Init
        /// sets project, docId and CurrentScenePart, and DoExport sets vsheets.
        /// </summary>
        public static ApplicationAddInSite m_appSite;
        private ExportArgs m_export_args;
        private static ProgressBar m_pb;
        /// <summary>
        /// Kept after an export; the next Init passes its Node to CreateScenePart, or null on the
        /// first export.
        /// </summary>
        private static Scene CurrentScenePart { get; set; }
        public static Project project;
        public static string docId;
        private InventorEntityExport nodesEntities;
        private static VSHEETS vsheets;

        /// <summary>
        /// Exceptions from Init, the 3D export or the sheets are logged, and the finally block
        /// still makes the preview, waits for thumbnails and closes with cancel false. Sheets are
        /// skipped if the progress bar was cancelled during the 3D step. Returns whether the
        /// progress bar reports cancellation, not whether the export succeeded.
        /// </summary>
        public static bool DoExport(ExportArgs export_args, ProgressBar _exportProgress, ApplicationAddInSite appSite)
        {
            using (new LogStopwatch("DoExport", null, false, false, 10))
            {
                var export = new Export(appSite, export_args, _exportProgress);
                try
                {
                    export.Init();
                    // Built after Init because it needs the project that Init opens.
                    vsheets = new VSHEETS(project);
                    if (export_args.export_params.model3d)
                        export.Start();
                    if (export_args.export_params.sheets && _exportProgress.isCanceled == false)
                    {
                        var sheetInv = new SheetsInv(appSite, _exportProgress);
                        sheetInv.Export(export_args.export_params, vsheets);
                    }
                    project.planesExp = vsheets;
                }
                catch (Exception ex)
                {
                    Log.Write("During DoExport exception ocurred: ", ex.ToString());
                }
                finally
                {
                    ViewPoint.CreatePreviewPicture(appSite);
                    Previews_WaitUntilFinished(_exportProgress);
                    export.Close(false);
                }
            }
            return m_pb.isCanceled;
        }

        /// <summary>
        /// After a 500 ms pause it asks the master app, viewed as an AppCadMasterClient, to call
        /// back when previews are done. It then polls every second, stepping the bar by zero so the
        /// waiting message stays shown. There is no time limit: the loop ends only when the
        /// callback sets finished.
        /// </summary>
        public static void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;
            System.Threading.Thread.Sleep(500);
            ((ServiceClient.Singleton.appMaster) as DorviLin.AppCadMasterClient).CmdWaitPreview(() =>
            {
                finished = true;
            });

            while (!finished)
            {
                System.Threading.Thread.Sleep(1000);
                pb.Step(0.0f, LocResources.Resources.WaitingForThumbnails);
            }
        }

        public static Scene GetScene() { return CurrentScenePart; }

        /// <summary>
        /// The project's storage callback creates nodesEntities, which the scene part's node
        /// callback needs when it writes the document's attributes. The site location is fixed at
        /// latitude 45, longitude 0.
        /// </summary>
        void Init()
        {
            var data = new SceneDesc(m_appSite);
            var docName = System.IO.Path.GetFileName(m_appSite.Application.ActiveDocument.FullDocumentName);
            project = Project.OpenProject(new Project.ExportContext
            {
                AuthoringToolName = string.Format("Autodesk Inventor {0}", m_appSite.Application.SoftwareVersion.DisplayName),
                CadModelFilePath = m_appSite.Application.ActiveDocument.FullDocumentName,
                CadModelName = System.IO.Path.GetFileName(m_appSite.Application.ActiveDocument.FullDocumentName),
                ExportArgs = this.m_export_args,
                SceneDesc = data.data,
                SiteLocation = new vim.SiteLocation()
                {
                    Latitude = 45.0,
                    Longitude = 0.0,
                    PlaceName = "",
                    Angle = 0.0
                }
            }, storage => nodesEntities = InventorEntityExport.Create(storage));

            // The id is a hash of the file name alone, so the folder does not affect it.
            docId = vim.Hash.Long(docName, 0).ToString();

            var currentScene = new Scene(project.CreateScenePart(
                docId,
                m_appSite.Application.ActiveDocument.DisplayName,
                CurrentScenePart != null ? CurrentScenePart.Node : null,
                vim.Transform_d.CreateIdentity(),
                docName,
                null,
                (nodeId) =>
                {
                    nodesEntities.ExportEntityAttributes(nodeId, m_appSite.Application.ActiveDocument);
                }), data, m_pb);
            CurrentScenePart = currentScene;
            // Ends the current entity on the project's nodesEntities once the scene part exists.
            project.nodesEntities.DoneEntity();
        }

        /// <summary>
        /// With no scene it returns FAIL_MakeResult without touching the project. Otherwise the
        /// scene is finished and closed; if that throws, the result becomes FAIL_Exception and the
        /// project is closed with cancel true. The project's own result replaces the answer only
        /// while it is still Ok, so for a scene that throws, FAIL_Exception stays even if
        /// project.Close fails too.
        /// </summary>
        public ResultInfo
        Close(bool cancel)
        {
            using (new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10))
            {
                var result = new ResultInfo(Result.FAIL_MakeResult);//should never happen

                var scene = GetScene();
                if (scene == null) return result;

                result = new ResultInfo(Result.Ok);

                scene.Done();
                try
                {
                    if (scene.Close(cancel).IsOk)
                        result = ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    result = new ResultInfo(Result.FAIL_Exception, ex.Message);
                    cancel = true;
                }
                // Commit progress goes to the progress bar only during project.Close. Removing the
                // handler with a new delegate afterwards works because delegate removal matches on
                // target and method.
                project.OnProgress += new Action<float, string>(m_pb.updateCommitSceneMsg);
                m_pb.SetInfo(Resources.CommittingScenes);
                var rc = project.Close(cancel, m_export_args.export_params.model3d);
                if (result.IsOk)
                    if (!rc.IsOk) result = rc;
                project.OnProgress -= new Action<float, string>(m_pb.updateCommitSceneMsg);
                return result;
            }
        }

        /// <summary>
        /// Writes the static site and progress bar, so every static member uses the values of the
        /// most recently constructed Export.
        /// </summary>
        public Export(_Inventor.ApplicationAddInSite appSite, ExportArgs export_args, ProgressBar pb)
        {
            m_appSite = appSite;
            m_export_args = export_args;
            m_pb = pb;
        }

        /// <summary>
        /// The progress maximum is the number of referenced documents, raised by 30% when sheets
        /// follow: 10 documents give 13. Part, assembly and drawing documents each have their own
        /// exporter, and any other type exports nothing and returns Ok. Exceptions are logged and
        /// still return Ok.
        /// </summary>
        public ResultInfo Start()
        {
            var result = ResultInfo.Ok;
            try
            {
                m_pb.Value = 0;
                m_pb.Begin("Defining 3d elements count in the model");
                m_pb.Maximum = Get3d_elements_count(m_appSite.Application.ActiveDocument);
                if (m_export_args.export_params.sheets)
                {
                    m_pb.Maximum = (int)(m_pb.Maximum * 1.3);
                }
                m_pb.SetInfo("Start Export");

                ViewPoint.CreateViewPoint(vsheets, m_appSite);

                if (m_appSite.Application.ActiveDocument is _Inventor.PartDocument)
                    result = CurrentScenePart.ExportPartDocument(m_appSite.Application.ActiveDocument as _Inventor.PartDocument, m_appSite);
                else if (m_appSite.Application.ActiveDocument is _Inventor.AssemblyDocument)
                    result = CurrentScenePart.ExportAssemblyDocument(m_appSite.Application.ActiveDocument as _Inventor.AssemblyDocument, m_appSite);
                else if (m_appSite.Application.ActiveDocument is _Inventor.DrawingDocument)
                    result = CurrentScenePart.ExportDrawingDocument(m_appSite.Application.ActiveDocument as _Inventor.DrawingDocument, m_appSite);

            }
            catch (Exception ex)
            {
                Log.Write("During Export3d exception ocurred: " + ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Counts referenced documents only, so a part with no references gives 0. A failure is
        /// logged and also gives 0.
        /// </summary>
        int Get3d_elements_count(_Inventor.Document doc)
        {
            int count = 0;
            try
            {
                count += doc.AllReferencedDocuments.Count;
            }
            catch (Exception ex)
            {
                Log.Write("During Get3d_elements_count exception ocurred: ", ex.ToString());
            }
            return count;
        }
    }

    /// <summary>
    /// Entity exporter for Inventor objects. Each StartEntity overload opens an entity, writes its
    /// attributes and pushes a path item for the id generator; the DoneEntity in this class pops
    /// it.
    /// </summary>
    public sealed class InventorEntityExport : EntityExport
    {
        public InventorEntityExport(EntityStorage storage)
            : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        /// <summary>
        /// Writes the display name, the file name without its folder, and every property set
        /// grouped as "DisplayName: set name".
        /// </summary>
        public void ExportEntityAttributes(int item_id, _Inventor._Document doc)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, doc.DisplayName);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, System.IO.Path.GetFileName(doc.FullFileName));

            AddProperySets(doc.PropertySets, item_id, doc.DisplayName);
        }

        /// <summary>
        /// The name comes from the feature that created the body; if reading it throws, the body's
        /// own name is used, or "Body" when that is empty. Appearance failures are swallowed, so a
        /// body without a readable feature still gets a name and a type.
        /// </summary>
        public void ExportEntityAttributes(int item_id, SurfaceBody sbody)
        {
            try
            {
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, sbody.CreatedByFeature.Name);
            }
            catch (System.Exception)
            {
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(sbody.Name) ? "Body" : sbody.Name);
            }
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "SurfaceBody");

            if (sbody.AttributeSets != null)
            {
                AddAttributes(sbody.AttributeSets, item_id);
            }

            try
            {
                if (sbody.CreatedByFeature.Appearance != null)
                {
                    AddGroupProperty("Appearance Name", string.IsNullOrEmpty(sbody.CreatedByFeature.Appearance.DisplayName) ? sbody.CreatedByFeature.Appearance.Name : sbody.CreatedByFeature.Appearance.DisplayName, "Appearance", item_id);
                    AddGroupProperty("Appearance Category", sbody.CreatedByFeature.Appearance.CategoryName, "Appearance", item_id);
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Property sets of the occurrence's definition document are grouped by set name only,
        /// without the document prefix. Failures there and in the appearance lookup are ignored.
        /// </summary>
        public void ExportEntityAttributes(int item_id, ComponentOccurrence co)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, co._DisplayName);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, co.Type.ToString());
            try
            {
                _Inventor.Document doc = co.Definition.Document;
                if (doc != null)
                {
                    AddProperySets(doc.PropertySets, item_id);
                }
            }
            catch (System.Exception)
            {
            }

            try
            {
                if (co.Appearance != null)
                {
                    AddGroupProperty("Appearance Name", string.IsNullOrEmpty(co.Appearance.DisplayName) ? co.Appearance.Name : co.Appearance.DisplayName, "Appearance", item_id);
                    AddGroupProperty("Appearance Category", co.Appearance.CategoryName, "Appearance", item_id);
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Only string, integer and double attributes are written, all under the group
        /// "Attributes", and other value types are skipped. An exception ends the loop and is
        /// logged, so later attributes are not written.
        /// </summary>
        void AddAttributes(AttributeSets attributes, int item_id)
        {
            try
            {
                foreach (_Inventor.Attribute a in attributes)
                {
                    string group = "Attributes";
                    switch (a.ValueType)
                    {
                        case ValueTypeEnum.kStringType:
                            AddGroupProperty(a.Name, a.Value as string, group, item_id);
                            break;
                        case ValueTypeEnum.kIntegerType:
                            AddGroupProperty(a.Name, ((int)a.Value).ToString(), group, item_id);
                            break;
                        case ValueTypeEnum.kDoubleType:
                            AddGroupProperty(a.Name, ((double)a.Value).ToString(), group, item_id);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("During getting of attributes exception ocurred: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// With parent_doc "Plate.ipt" and set "Summary" the group is "Plate.ipt: Summary"; with no
        /// parent_doc it is just "Summary". Non-string values go through Convert.ToString, and
        /// empty results, null included, are skipped. One exception stops all remaining sets.
        /// </summary>
        void AddProperySets(PropertySets psets, int item_id, string parent_doc = null)
        {
            try
            {
                foreach (_Inventor.PropertySet ps in psets)
                {
                    string group = (parent_doc == null) ? ps.DisplayName : string.Format("{0}: {1}", parent_doc, ps.DisplayName);
                    foreach (_Inventor.Property p in ps)
                    {
                        var prop_val = (object)p.Value as string;
                        if (prop_val == null)
                        {
                            prop_val = Convert.ToString(p.Value);
                        }
                        if (!string.IsNullOrEmpty(prop_val))
                            AddGroupProperty(p.DisplayName, prop_val, group, item_id);
                    }

                }
            }
            catch (System.Exception ex)
            {
                Log.Write("During creating Property for document exception ocurred: {0}", ex.ToString());
            }
        }

        public static InventorEntityExport Create(EntityStorage storage)
        {
            return new InventorEntityExport(storage);
        }

        /// <summary>
        /// Must be paired with this class's DoneEntity so that the pushed path item is popped.
        /// </summary>
        public int StartEntity(ComponentOccurrence co)
        {
            int item_id = StartEntity();
            ExportEntityAttributes(item_id, co);
            _evvirelIdGenerator?.PushPathItemFor(item_id, co);
            return item_id;
        }

        public int StartEntity(SurfaceBody sbody)
        {
            int item_id = StartEntity();
            ExportEntityAttributes(item_id, sbody);
            _evvirelIdGenerator?.PushPathItemFor(item_id, sbody);
            return item_id;
        }

        /// <summary>
        /// This hides the base method rather than overriding it. A call through an
        /// EntityExport-typed reference therefore runs only the base version and leaves the path
        /// item in place.
        /// </summary>
        public new void DoneEntity()
        {
            base.DoneEntity();
            // Pops the path item pushed by StartEntity, so the next entity's path is built on its
            // real parent.
            _evvirelIdGenerator?.PopPathItem();
        }

        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        bool isFabricationApp = false;
    }
}
