/*
 * Builds merge data describing the AutoCAD models to merge, and maps link nodes back to those
 * models. GetMergeData reads the active document. MergeDataCollector walks its model space in a
 * single transaction and gathers file names: the drawing itself, plus each referenced point cloud
 * file that reports points. Collect then turns each distinct name into one visible model entry
 * whose path is just that name. FindMergeDataByTag later matches these entries by path.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using vim;
using vimexp;
using ralveto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using PointCloud = ralveto.Utils.PointCloud;

namespace Evvirel
{
    public sealed class AutoCADLinkMerger : LinkMergerBase
    {
        /// <summary>
        /// All link-merging state lives in the base class; this type only supplies the
        /// AutoCAD-specific lookups.
        /// </summary>
        public AutoCADLinkMerger(CadMergeData data) : base(data) { }

        protected override string GetModelName(CadModelMergeData md) =>
            md.path.ToPathString();

        /// <summary>
        /// Matches entries whose path lists are equal element by element and in order. Returns null
        /// when no merge data is set or nothing matches.
        /// </summary>
        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag) =>
            MergeData?.models.Find(link => link.path.SequenceEqual(modelTag.path));

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link) { }

        /// <summary>
        /// A null tag means the link has no matching model entry. Its id then comes from its scene
        /// source id instead of going through the base logic.
        /// </summary>
        public override void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
        {
            if (modelTag == null)
            {
                evvirelId = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);
                return;
            }
            base.UpdateLink(modelTag, link, out evvirelId);
        }

        /// <summary>
        /// The resulting path always holds a single element, the document name, so it lines up with
        /// the entries Collect produces.
        /// </summary>
        private static CadModelMergeData GetModelMergeData(string doc_name, IEnumerable<string> path, bool hidden) => new CadModelMergeData
        {
            name = doc_name,
            path = new List<string> { doc_name },
            sourceFileName = doc_name,
            hidden = hidden,
            cadModelId = null
        };

        public static CadModelMergeData GetLeafModelMergeData(string doc_name, IEnumerable<string> path, bool hidden) => GetModelMergeData(doc_name, path, hidden);

        /// <summary>
        /// Requires an active MDI document. All collection work happens in the MergeDataCollector
        /// constructor.
        /// </summary>
        public static CadMergeData GetMergeData()
        {
            Document doc = ApplicationServices.DocumentManager.MdiActiveDocument;
            CadMergeData mergeData = new CadMergeData();
            MergeDataCollector collector = new MergeDataCollector(doc);
            return collector.Collect();
        }

        private class MergeDataCollector
        {
            /// <summary>
            /// Static, so each new collector replaces the set shared by all instances. As a
            /// HashSet, it stores each file name once, even if several point clouds reference the
            /// same file.
            /// </summary>
            public static HashSet<string> model_names;
            private readonly CadMergeData _mergeData = new CadMergeData
            {
                models = new List<CadModelMergeData>()
            };
            private readonly Stack<string> _path = new Stack<string>(32);
            private readonly Stack<bool> _hidden = new Stack<bool>(32);

            public MergeDataCollector(Document doc)
            {
                model_names = new HashSet<string>();

                // The drawing's own file name is always the first model.
                model_names.Add(Path.GetFileName(doc.Name));
                Database db = doc.Database;
                Editor oEditor = doc.Editor;
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    BlockTable block_table = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord mspace = (BlockTableRecord)transaction.GetObject(block_table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    // Model-space entities that are not PointCloudEx come back null from the
                    // as-cast and are skipped.
                    foreach (ObjectId id in mspace)
                    {
                        PointCloudEx pointcloudex = transaction.GetObject(id, OpenMode.ForRead) as PointCloudEx;
                        if (pointcloudex != null && PointCloud.IsPointCloudExt(pointcloudex.ActiveFileName))
                        {
                            var pointcloudex_def = transaction.GetObject(pointcloudex.PointCloudDefExId, OpenMode.ForRead) as PointCloudDefEx;
                            // A point cloud whose definition reports zero points adds no model.
                            if (pointcloudex_def.totalPointsCount == 0)
                            {
                                continue;
                            }
                            model_names.Add(Path.GetFileName(pointcloudex.ActiveFileName));
                        }
                    }

                }


            }
            /// <summary>
            /// Yields one entry per collected name. Each entry is visible, has no CAD model id, and
            /// uses the name as its path and source file.
            /// </summary>
            public CadMergeData Collect()
            
            {

             
                foreach (var name in model_names)
                {

  
                    CadModelMergeData md = new CadModelMergeData
                    {
                        name = name,
                        path = new List<string> { name },
                        sourceFileName = name,
                        hidden = false,
                        cadModelId = null
                    };
                    _mergeData.models.Add(md);
                   
                }
                return _mergeData;
            }
        }

    }

}
