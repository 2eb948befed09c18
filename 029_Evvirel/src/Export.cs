/*
 * Runs one export of the active AutoCAD drawing from start to finish. DoExport keeps the export's
 * arguments, progress bar, drawing names and scene in static fields, which GetScene, GetExportArgs
 * and the scene code read while it runs. Inside a single transaction it calls Init to open the
 * project and root scene part, then optionally the model space and the sheets, and always calls
 * Close. Close is reached even when an exception is rethrown. The transaction is then aborted and
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Autodesk.AutoCAD.DatabaseServices;
using DorviLin;
using LocResources;
using vim;
using vimexp;
using static ralveto.Utils;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Evvirel
{
    /// <summary>
    /// One export of the active drawing into the project the service prepared: the drawing becomes a scene
    /// part whose model space entities hang under their layers, each entity drawn through the plug-in's
    /// GraphicsInterface classes into a mesh; then the home view, the sheets, and the project is committed.
    /// The export runs inside one transaction (m_transaction) that every reader of the drawing uses.
    /// </summary>
    class Export
    {
        /// <summary>
        /// Set only while DoExport's transaction is open, and null again once DoExport returns.
        /// </summary>
        public static Transaction m_transaction;
        public static ExportArgs exportArgs;
        public static Project project;
        /// <summary>The folder of the exported drawing (textures are looked up beside it).</summary>
        public static string m_dwg_file_path;
        /// <summary>The exported drawing's full name.</summary>
        public static string m_active_project_name;
        /// <summary>AutoCAD Architecture: its property sets are exported too.</summary>
        public static bool isArch3D_Support;
        /// <summary>
        /// Created by Init and cleared by Close, so GetScene answers null outside an export.
        /// </summary>
        static AutoCADScene CurrentScenePart;
        static ProgressBar m_pb;
        AutoCADEntityExport nodesEntities;

        public static AutoCADScene GetScene() { return CurrentScenePart; }
        public static ExportArgs GetExportArgs() { return exportArgs; }

        /// <summary>Exports the active drawing; answers whether the user cancelled.</summary>
        public static bool DoExport(ExportArgs export_args, ProgressBar _exportProgress)
        {
            // The stopwatch is disposed last, so the logged time covers the Close in the finally
            // block.
            using (new LogStopwatch("DoExport", null, false, false, 10))
            {
                exportArgs = export_args;
                m_pb = _exportProgress;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                m_active_project_name = doc.Name;
                m_dwg_file_path = Path.GetDirectoryName(doc.Name) ?? "";
                isArch3D_Support = Utils.IsArchApp();
                // Cleared here because the transform stack is static and could hold entries from
                // an earlier export.
                TransformStack.Clear();
                var export = new Export();
                bool previews = false;
                // Every GetObject of the export goes through this transaction, including those in
                // ExportModelSpace and in the scene code that reads m_transaction.
                using (m_transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        export.Init(doc);
                        var vsheets = new VSHEETS(project);
                        ViewPoints.CreateViewPoint(vsheets, doc.Name);
                        if (export_args.export_params.model3d)
                            export.ExportModelSpace(doc.Database);
                        // When the model-space export was cancelled, no sheets are listed.
                        if (export_args.export_params.sheets && !m_pb.isCanceled)
                        {
                            // the sheets asked for: every sheet the picker lists, or those the user checked (their ids)
                            var sheets = export_args.export_params.all_sheets
                                ? SheetsExport.GetAllSheetsRecurse(SheetsExport.GetSheetsLit(null, true, null, m_pb), new List<SSheet>())
                                : (export_args.export_params.int_sheets ?? new List<int>()).Select(id => new SSheet { id = id }).ToList();
                            SheetsExport.GetSheetsLit(vsheets, export_args.export_params.all_sheets, sheets, m_pb);
                            // Previews are awaited only when at least one sheet was actually
                            // added; a null Items counts as none.
                            previews = vsheets.Sheets.Items?.Count > 0;
                        }
                        project.planesExp = vsheets;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("During DoExport exception ocurred: {0}", ex.ToString());
                        // The exception is rethrown after logging, but the finally block still
                        // waits for previews, closes the project and aborts the transaction first.
                        throw;
                    }
                    finally
                    {
                        if (previews)
                            Previews_WaitUntilFinished(m_pb);
                        // Close gets the cancel state, so a cancelled export cleans the project up
                        // instead of committing it.
                        export.Close(m_pb.isCanceled);
                        // Aborting rolls back the transaction, so nothing opened during the export
                        // is written back to the drawing.
                        m_transaction.Abort();
                    }
                }
                m_transaction = null;
            }
            return m_pb.isCanceled;
        }

        static void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;
            ((ServiceClient.Singleton.appMaster) as AppCadMasterClient).CmdWaitPreview(() => { finished = true; });
            // Polls once per second until the preview callback sets finished or the user cancels.
            // Each pass steps the bar by zero, which only refreshes its message.
            while (!finished && !pb.isCanceled)
            {
                System.Threading.Thread.Sleep(1000);
                pb.Step(0.0f, Resources.WaitingForThumbnails);
            }
        }

        void Init(Document doc)
        {
            // Provides the scene data handed to the project as SceneDesc.
            var data = SceneDesc.NewSceneDesc();
            var docName = Path.GetFileName(doc.Name);
            // The callback is where nodesEntities is created from the project's entity storage;
            // Init and the scene part use it afterwards.
            project = Project.OpenProject(new Project.ExportContext
            {
                AuthoringToolName = string.Format("Autodesk AutoCAD {0}", Autodesk.AutoCAD.ApplicationServices.Core.Application.Version),
                CadModelFilePath = doc.Name,
                CadModelName = docName,
                ExportArgs = exportArgs,
                SceneDesc = data.data,
                SiteLocation = Utils.GetSiteLocation()
            }, storage => nodesEntities = AutoCADEntityExport.Create(storage));

            // The part id is a hash of the file name alone, seeded with 0, so drawings with equal
            // names in different folders get the same id.
            var docId = vim.Hash.Long(docName, 0).ToString();
            // The root part uses an identity transform. Its attribute callback exports the
            // document's attributes onto the part's node.
            CurrentScenePart = new AutoCADScene(project.CreateScenePart(docId, doc.Name, null, vim.Transform_d.CreateIdentity(), docName, null,
                nodeId => nodesEntities.ExportEntityAttributes(nodeId, doc)));
            project.nodesEntities.DoneEntity();
        }

        /// <summary>The model space entities, layer by layer in the layer table's order.</summary>
        void ExportModelSpace(Database db)
        {
            var blockTable = (BlockTable)m_transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)m_transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Listing the ids first gives the progress bar its maximum; for example, 500 entities
            // means Maximum 500 and one PerformStep each.
            var ids = modelSpace.Cast<ObjectId>().ToList();
            m_pb.Value = 0;
            m_pb.Maximum = ids.Count;
            m_pb.Begin("Start Export");
            ExportStats.init(ids.Count);
            // GroupBy keeps the order in which each layer first appears in model space. For
            // entities on layers A, B, A the groups are A with two ids, then B with one.
            foreach (var layer in ids.GroupBy(id => ((Entity)m_transaction.GetObject(id, OpenMode.ForRead)).LayerId))
            {
                CurrentScenePart.StartLayer((LayerTableRecord)m_transaction.GetObject(layer.Key, OpenMode.ForRead));
                foreach (var id in layer)
                {
                    // The break leaves only this layer's loop; each later layer still has its node
                    // started and closed, but stays empty.
                    if (m_pb.isCanceled)
                        break;
                    CurrentScenePart.EntityExport(id);
                    ExportStats.step(1);
                    m_pb.PerformStep("Exporting entities");
                }
                CurrentScenePart.GetSceneEntity().DoneEntity();
            }
            ExportStats.finish();
        }

        ResultInfo Close(bool cancel)
        {
            using (new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10))
            {
                // The default result if no scene or project exists.
                var result = new ResultInfo(Result.FAIL_MakeResult);
                var scene = GetScene();
                if (scene == null || project == null) return result;
                scene.Done();
                try
                {
                    result = scene.Close(cancel);
                }
                catch (Exception ex)
                {
                    result = new ResultInfo(Result.FAIL_Exception, ex.Message);
                    // A failure while closing the scene forces cancel, so project.Close below
                    // discards instead of committing.
                    cancel = true;
                }
                // The handler is attached only while project.Close runs, so commit progress
                // reaches the bar only during the commit.
                project.OnProgress += m_pb.updateCommitSceneMsg;
                m_pb.SetInfo(Resources.CommittingScenes);
                var rc = project.Close(cancel, exportArgs.export_params.model3d);
                project.OnProgress -= m_pb.updateCommitSceneMsg;
                CurrentScenePart = null;
                // A failed scene result takes precedence; the project's own result is returned
                // only when the scene closed well.
                return result.IsOk ? rc : result;
            }
        }
    }
}
