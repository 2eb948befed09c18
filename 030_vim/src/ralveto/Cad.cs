/*
 * Part of a document type for CAD imports: it chooses and saves the local import location with its
 * transform, and rebuilds a scene tree from stored hierarchy rows. ImportLocalUpdate turns the
 * location's export parameters into a TransformData, applies it, and then writes the location
 * inside a project transaction. The tree builders walk Hierarhy rows depth-first from the single
 * root whose parent is 0. Each node is filled from attribute queries that are prepared once per
 * builder and reused. The merge variant creates MergeLinkNode instances and also sets each node's
 * user name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using amazon.lib;
using vim;
using ralveto.db;
using static ralveto.Project;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class Cad : Document
        {
            /// <summary>
            /// Reuses the temporary import location when host app id and cad id match exactly and
            /// file path and model name match ignoring case. Otherwise it returns a new location
            /// with commit set. A null temporary location compares as not equal, because the
            /// null-conditional makes the left side a null int?.
            /// </summary>
            public vim.ImportLocalLocation importLocalCreate(int cad_host_app_id, string cad_id, string cad_file_path, string model_name)
            {
                vim.ImportLocalLocation res_local = GetTmpImportLocal();
                if (res_local?.cad_host_app_id == cad_host_app_id && string.Equals(res_local.cad_id, cad_id) && string.Equals(res_local.cad_file_path, cad_file_path, StringComparison.InvariantCultureIgnoreCase) && string.Equals(res_local.model_name, model_name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return res_local;
                }
                res_local = new ImportLocalLocation{
                    cad_host_app_id = cad_host_app_id,
                    cad_id = cad_id,
                    cad_file_path = cad_file_path,
                    model_name = model_name,
                    commit = true
                };
                return res_local;
            }

            /// <summary>
            /// With update_db false, only the in-memory location is replaced and true is returned.
            /// Otherwise, the transform is updated first when property is set, and a null location
            /// returns false. The location is then written through the project's commit helper, so
            /// the result is true only when that transaction reports Ok.
            /// </summary>
            public bool ImportLocalUpdate(ImportLocalLocation importLocalLocation, bool update_db = true)
            {
                if (!update_db)
                {
                    import_local = importLocalLocation;
                    return true;
                }
                if (property != null && importLocalLocation != null)
                {
                    // Same mapping as TransformData.FromExportParams.
                    TransformData param = new TransformData{
                        Units = (vim.Units)importLocalLocation.export_params.units,
                        OriginVector = importLocalLocation.export_params.origin_position,
                        PositioningType = importLocalLocation.export_params.positioning_type,
                        PositioningName = importLocalLocation.export_params.positioning_name,
                        RotationAngle = importLocalLocation.export_params.origin_angle,
                        RotationVector = importLocalLocation.export_params.rotationVector
                    };
                    TryUpdateTransformData(param);
                }
                if (importLocalLocation == null)
                    return false;
                import_local = importLocalLocation;
                ResultInfo res = project.try_transaction_commit(dbc =>
                {
                    int current_id = id;
                    // Only on an import branch whose document row was created in the current
                    // revision does the id switch to 0; a missing row or an older document keeps
                    // the real id.
                    if (project.currentProjectRev.branch_type == ProjectBranchType.import)
                    {
                        ralveto.db.Document doc = dbc.Find<ralveto.db.Document>(current_id);  // commited doc ?
                        if (doc != null && doc.created_project_revision_id == project.currentProjectRev.id)
                        {
                            current_id = 0;  // import to tmp doc
                        }
                    }
                    importLocalUpdate(project, dbc, current_id, importLocalLocation);
                    return ResultInfo.Ok;
                });
                return res.IsOk;
            }

            double unitScale = 1.0;
            public Cad(Project project, ralveto.db.Responce responce) : this(project)
            {
                this.responce = responce;
            }
            public Cad(Project project) : base(project)
            { }

            public vim.ModelBasePoints BasePoints { get => null; }
            static bool bUserIsMaster = true;

            private class VimedTreeNodeHierarchyBuilder
            {
                private QueryProxy<ValueBlob> _sceneNodeDataQueryProxy;
                private QueryProxy<EntityAttribValue> _evvirelIdQueryProxy;
                private QueryProxy<ValueString> _evvirelSceneUidQueryProxy;
                private vim.VimedTreeNode _rootNode;

                protected Props5.DBConnection Dbc { get; }
                /// <summary>
                /// Each query proxy is created on first use and then reused for every node the
                /// builder visits.
                /// </summary>
                private QueryProxy<ValueBlob> SceneNodeDataQueryProxy => _sceneNodeDataQueryProxy ?? (_sceneNodeDataQueryProxy = Dbc.GetSceneNodeDataQueryProxy());
                private QueryProxy<EntityAttribValue> EvvirelIdQueryProxy => _evvirelIdQueryProxy ?? (_evvirelIdQueryProxy = Dbc.GetEvvirelIdQueryProxy());
                private QueryProxy<ValueString> EvvirelSceneUidQueryProxy => _evvirelSceneUidQueryProxy ?? (_evvirelSceneUidQueryProxy = Dbc.GetEvvirelSceneUidQueryProxy());

                public VimedTreeNodeHierarchyBuilder(Props5.DBConnection dbc)
                {
                    Dbc = dbc;
                }
                protected virtual vim.VimedTreeNode CreateVtnHierNode() => new vim.VimedTreeNode();

                /// <summary>
                /// Builds the tree inside a Dbc transaction. rootNodeOut is whatever Build left in
                /// _rootNode, which stays null if Build returned before creating it, so check the
                /// return value before using the node.
                /// </summary>
                public bool TryBuild(out vim.VimedTreeNode rootNodeOut)
                {
                    var build_result = Dbc.try_transaction(Build, false);
                    rootNodeOut = _rootNode;
                    return build_result.IsOk;
                }

                private ResultInfo Build(SQLiteConnection sqlc)
                {
                    // Roots are rows whose parent is 0; finding none gives NoScenes, and finding
                    // more than one throws InvalidDataException.
                    var rootHierarchies = GetChildren(0).ToList();
                    if (rootHierarchies.Count == 0)
                    {
                        Log.Write("No roots");
                        return new ResultInfo(Result.NoScenes);
                    }
                    if (rootHierarchies.Count > 1)
                    {
                        throw new System.IO.InvalidDataException("Cad hierarchy should contain single root");
                    }

                    _rootNode = CreateVtnHierNode();

                    TraverseNodes(rootHierarchies[0], _rootNode);
                    return ResultInfo.Ok;
                }

                protected virtual void TraverseFunc(Hierarhy hier, vim.VimedTreeNode node) // hook for derivatives
                {
                    TraverseFuncImpl(hier, node);
                }

                private void TraverseFuncImpl(Hierarhy hier, vim.VimedTreeNode node)
                {
                    ValueBlob sceneNodeData = SceneNodeDataQueryProxy
                        .With(hier.id)
                        .FirstOrDefault();

                    if (sceneNodeData?.value != null)
                    {
                        vim.VimedTreeNode.Deserialize(sceneNodeData.value, node);
                    }
                    else
                    {
                        Log.Warning("No SceneNode at attribs");
                    }

                    // First throws when the node has no EvvirelId value, whereas missing scene
                    // data above only logs a warning.
                    var evvirelIdValue = EvvirelIdQueryProxy.With(hier.id).First();
                    node.EvvirelId = (ulong)evvirelIdValue.value_id;

                    // Only rows with an id above 1 read an external uuid; ids of 1 and lower leave
                    // ExternalUuid unchanged.
                    bool isHierarchyRoot = hier.id > 1;
                    if (isHierarchyRoot)
                    {
                        var externalUuidValue = EvvirelSceneUidQueryProxy.With(hier.id).First();
                        node.ExternalUuid = externalUuidValue.value;
                    }
                }

                /// <summary>
                /// Depth-first pre-order: a node is filled before its children, which are added in
                /// the order the query returns them. Leaves keep childs as null rather than an
                /// empty list, so readers must check for null.
                /// </summary>
                private void TraverseNodes(Hierarhy hier, vim.VimedTreeNode node)
                {
                    TraverseFunc(hier, node);

                    List<Hierarhy> childHierarchies = GetChildren(hier.id).ToList();
                    if (!childHierarchies.Any())
                        return;

                    node.childs = new List<vim.VimedTreeNode>();

                    foreach (var childHier in childHierarchies)
                    {
                        var childNode = CreateVtnHierNode();
                        node.childs.Add(childNode);
                        TraverseNodes(childHier, childNode);
                    }
                }

                private IEnumerable<Hierarhy> GetChildren(int hierId)
                {
                    return Dbc.sqlc.Table<Hierarhy>().Where(row => row.parent == hierId);
                }
            }

            private sealed class MergeDataVtnHierBuilder : VimedTreeNodeHierarchyBuilder
            {
                public MergeDataVtnHierBuilder(Props5.DBConnection dbc) : base(dbc)
                {
                }

                protected override vim.VimedTreeNode CreateVtnHierNode() => new vim.MergeLinkNode();

                protected override void TraverseFunc(Hierarhy hier, vim.VimedTreeNode node)
                {
                    base.TraverseFunc(hier, node);
                    var evvirelId = node.EvvirelId;
                    // The name is looked up by the EvvirelId that the base pass just set, so
                    // base.TraverseFunc must run first; with no value, UserName becomes null.
                    var nameVal = Dbc.GetValueByEvvirelId((long)evvirelId, new UserAttrib(EntityAttributes.EvvirelNameAttrib));
                    node.UserName = nameVal != null ? nameVal.ToString() : null;
                }
            }

            /// <summary>
            /// Nullable fields mark which parts of the transform are known; FillUnitTransform
            /// copies only the ones that have values.
            /// </summary>
            public struct TransformData
            {
                public Units? Units;
                public PositioningType? PositioningType;
                public string PositioningName;
                public Vector3d? OriginVector;
                public Vector3d? RotationVector;
                public float? RotationAngle;

                static public TransformData FromExportParams(vim.ExportParams export_params)
                {
                    var transform_param = new TransformData
                    {
                        Units = (vim.Units)export_params.units,
                        OriginVector = export_params.origin_position,
                        RotationAngle = export_params.origin_angle,
                        RotationVector = export_params.rotationVector,
                        PositioningType = export_params.positioning_type,
                        PositioningName = export_params.positioning_name
                    };
                    return transform_param;
                }

                /// <summary>
                /// Leaves untouched every field of unitTransform whose source is null. Units sets
                /// both units and exported_units. A null or empty PositioningName is skipped. The
                /// rotation vector is converted with ToVector3 before it is assigned.
                /// </summary>
                public void FillUnitTransform(ref vim.UnitTransform unitTransform)
                {
                    if(Units.HasValue) {
                        unitTransform.units = Units.Value;
                        unitTransform.exported_units = Units.Value;
                        Log.Write($"units: {Units.Value}");
                    }
                    if (OriginVector.HasValue)
                        unitTransform.Origin = OriginVector.Value;
                    if (PositioningType.HasValue)
                        unitTransform.positioning_type = PositioningType.Value;
                    if (!string.IsNullOrEmpty(PositioningName))
                        unitTransform.positioning_name = PositioningName;
                    if (RotationAngle.HasValue)
                        unitTransform.rotationAngle = RotationAngle.Value;
                    if (RotationVector.HasValue)
                        unitTransform.rotationVector = RotationVector.Value.ToVector3();
                }
            }
        }
    }
}
