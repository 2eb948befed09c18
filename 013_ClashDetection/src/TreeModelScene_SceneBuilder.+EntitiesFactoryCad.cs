/*
 * Exposes one CAD model as tree entities addressed by IdInFactory, an index into the nodes array.
 * Index CadIdInFactory is the CAD root, and each node's subtree occupies the index range from its
 * id to its right_id, so subtree walks are plain loops over that range. Transforms and permanent
 * ids are read from the node's instance part, or from cad for the root. Names and export stamps go
 * through cad.dbc attributes. Loaded state comes from instance parts or a per-node flag, and
 * selection is kept in one bit array indexed like nodes. GetUnloadLoadHeads compares the selection
 * bits with the loaded state to decide what to load or unload.
 */
using SQLite;
using vim;
using ralveto;
using FTS;
using UnityEngine;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;
using static ralveto.Project;
using amazon.lib;
using ralveto.db;
using System.Linq;

partial class SceneBuilder
{
    private partial class EntitiesFactoryCad : IEntitiesFactory
    {
        /// <summary>
        /// Iteration over nodes in this class starts at this index.
        /// </summary>
        public const int CadIdInFactory = 1;

        SceneBuilder THIS;
        TreeModelScene treeModel;
        NodeModel[] nodes;
        public Cad cad;
        /// <summary>
        /// Used as cad_id in permanent ids, and matched by it when the root is looked up.
        /// </summary>
        public int cad_hash_uuid;
        public long cad_HostAppId;

        /// <summary>
        /// One selection bit per node index; guards check IdInFactory against its Count.
        /// </summary>
        ralveto.Project.Props5.ArrayStates IsSelectedHeadStates;

        public bool GetInstanceCadPartMatrix(EntityID instId, out Matrix4x4 matrix)
        {
            // Only the upper bound is checked. Out-of-range ids and nodes without an instance part
            // return false with an all-zero matrix, not an identity one.
            if (instId.IdInFactory < nodes.Length)
            {
                var m = nodes[instId.IdInFactory];
                if (m.instanceCadPart != null)
                {
                    matrix = m.instanceCadPart.matrix;
                    return true;
                }
            }

            matrix = new Matrix4x4();
            return false;
        }
        public bool GetInstanceCadPartTransform(EntityID instId, out vim.Transform_d transform, bool virt)
        {
            // The root takes cad.transform and other nodes take their instance part's transform.
            // With virt set, the transform is converted from world to viewer space through THIS.
            // If virt is set and THIS is null, the method returns identity and false.
            if (instId.IdInFactory != CadIdInFactory)
            {
                if (instId.IdInFactory < nodes.Length)
                {
                    var m = nodes[instId.IdInFactory];
                    if (m.instanceCadPart != null)
                    {
                        if (!(virt && THIS == null))
                        {
                            transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(m.instanceCadPart.transform) : m.instanceCadPart.transform;
                            return true;
                        }
                    }
                }
            }
            else
            {
                if ((virt && THIS == null)) { }
                else
                {
                    transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(cad.transform) : cad.transform;
                    return true;
                }
            }

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }
        public bool GetInstanceCadPartUserTransform(EntityID instId, out Transform_d transform, bool virt)
        {
            // The user transform is CAD-wide, so instId is ignored.
            if ((virt && THIS == null)) { }
            else
            {
                var t = cad.userTransform;
                transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(t) : t;
                return true;
            }

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }
        /// <summary>
        /// Only the low 32 bits of the evvirel id are kept, cast to int. For example,
        /// 0x1_0000_0005 becomes 5, and values of 0x8000_0000 and above turn negative.
        /// </summary>
        public bool Find(EntityID entityId, out PermanentInstanceCadPartId permanentId)
        {
            // Nodes without an instance part, including out-of-range ids, return false with a
            // default id.
            if (entityId.IdInFactory < nodes.Length)
            {
                var m = nodes[entityId.IdInFactory];
                if (m.instanceCadPart != null)
                {
                    permanentId = new PermanentInstanceCadPartId
                    {
                        sceneBindUniqueId = m.uniqueId,
                        cad_id = cad_hash_uuid,
                        instance_cad_part_id = (int)(m.GetEvvirelId(this) & uint.MaxValue)
                    };
                    return true;
                }
            }
            permanentId = new PermanentInstanceCadPartId { };
            return false;
        }
        public bool Find(PermanentInstanceCadPartId permanentId, out EntityID entityId)
        {
            // A zero part id means the root, matched by cad_hash_uuid. Otherwise a linear scan
            // compares low 32 bits of each node's id, and the first match wins; cad_id is not
            // compared in that branch.
            if (0 != permanentId.instance_cad_part_id)
            {
                var count = nodes.Length;
                for (int i = 1; i < count; ++i)
                {
                    var m = nodes[i];
                    if (m != null)
                    {
                        if ((int)(m.GetEvvirelId(this) & uint.MaxValue) == permanentId.instance_cad_part_id)
                        {
                            // The entity id is built from the node's own id, not from the loop
                            // index.
                            entityId = new EntityID(cad.dbc.EntitiesFactoryId, m.id);
                            return true;
                        }
                    }
                }
            }
            else if (cad_hash_uuid == permanentId.cad_id)
            {
                entityId = new EntityID(cad.dbc.EntitiesFactoryId, CadIdInFactory);
                return true;
            }

            entityId = EntityID.Empty;
            return false;
        }

        public string EntityEvvirelName(EntityID entity)
        {
            string rez;
            // A user alias takes precedence; an empty or missing alias falls back to the origin
            // name stored in the database.
            rez = HeadAliasEvvirelName(entity);
            if (string.IsNullOrEmpty(rez))
                rez = HeadOriginEvvirelName(entity);
            return rez;
        }
        public string EntityATID(EntityID entity)
        {
            return string.Empty;
        }

        public string HeadAliasEvvirelName(EntityID entity)
        {
            // A missing attribute, a missing value or a non-string value all yield an empty
            // string.
            var attr = THIS.project.UserProps.GetAttribByHash(EntityAttributes.EvvirelNameAttrib);
            if (null == attr)
                return string.Empty;

            var value = cad.dbc.GetValue(entity, attr);
            if (null == value)
                return string.Empty;

            if (value.Type != AttribBase.ValueType.String)
                return string.Empty;

            return value.String;
      }
        public ResultInfo HeadSetAliasEvvirelName(EntityID entity,string alias)
        {
            var attr = THIS.project.UserProps.GetAttribByHash(EntityAttributes.EvvirelNameAttrib);
            // The alias attribute is created on first use, and a failed insert is returned before
            // any value is written.
            if (null == attr)
            {
                attr = new UserAttrib(EntityAttributes.EvvirelNameAttrib);
                var insertRes = THIS.project.UserProps.Insert(attr);
                if (!insertRes.IsOk)
                    return insertRes;
            }

            // Only this entity's row is written, replacing any earlier alias.
            var res = cad.dbc.InsertOrReplace(
                  entities: new List<int> { entity.IdInFactory }
                , attr
                , new Value(AttribBase.ValueType.String, alias) );

            return res;
        }

        public string HeadOriginEvvirelName(EntityID entity)
        {
            return cad.dbc.EntityEvvirelName(entity);
        }
        public DateTime HeadLastExpotred(EntityID entity)
        {
            // The stored long is read as UTC DateTime ticks; a missing or non-long value gives
            // DateTime.MinValue.
            var value = cad.dbc.GetValue(entity, EntityAttributes.EvvirelExportTimeStampAttrib, AttribBase.FlagsEnum.Long | AttribBase.FlagsEnum.Origin);
            if (null == value)
                return DateTime.MinValue;
            if (value.Type != AttribBase.ValueType.Long)
                return DateTime.MinValue;

            return new DateTime(value.Long, DateTimeKind.Utc);
        }
        public string HeadLastExpotredBy(EntityID entity)
        {
            // Only a String-typed value is returned; anything else yields an empty string.
            var value = cad.dbc.GetValue(entity, EntityAttributes.EvvirelExportAuthorAttrib, AttribBase.FlagsEnum.Long | AttribBase.FlagsEnum.Origin);
            if (null == value)
                return string.Empty;
            if (value.Type != AttribBase.ValueType.String)
                return string.Empty;

            return value.String;
        }
        ProjectRev headRevizion(EntityID entity)
        {
            // Nodes with an instance part report their CAD part's revision, and all other in-range
            // nodes report the whole CAD's revision. Out-of-range ids give null, which the two
            // callers turn into MinValue or an empty string.
            if (entity.IdInFactory < IsSelectedHeadStates.Count)
            {
                var nm = nodes[entity.IdInFactory];
                if (nm.instanceCadPart != null)
                    return nm.instanceCadPart.CadPartBase.prj_cad_part.Revision();
                return cad.prj_cad.Revision();
            }
            return null;
        }
        public DateTime HeadLastSynced(EntityID entity)
        {
            var rev = headRevizion(entity);
            return null != rev ? rev.created : DateTime.MinValue;
        }
        public string HeadLastSyncedBy(EntityID entity)
        {
            var rev = headRevizion(entity);
            return null != rev ? rev.author : string.Empty;
        }

        public long HeadFilesSize(EntityID entity)
        {
            // Sums the node's whole subtree. For example, node 3 with right_id 5 adds the part
            // sizes of nodes 3, 4 and 5. The root adds the CAD's own size plus every part below
            // it, and nodes without a part add 0.
            long rez = 0;

            var id = entity.IdInFactory;
            if (id < nodes.Length)
            {
                var rt = nodes[id].right_id;
                for (int i = id; i <= rt; ++i)
                    if (i == CadIdInFactory)
                        rez += cad.prj_cad.FilesSize;
                    else rez += nodes[i].instanceCadPart?.CadPartBase?.prj_cad_part.FilesSize ?? 0;
            }
            return rez;
        }

        public bool EntityChildrenEvvirelNameTheSame(EntityID entity, out string name)
        {
             // Never reports a shared child name.
             name = string.Empty;
            return false;
        }

        public bool IsTopHead(EntityID entityID)
        {
            return entityID.IdInFactory == CadIdInFactory;
        }
        public bool IsLowestHead(EntityID entity)
        {
            var m = nodes[entity.IdInFactory];

            // A hidden node counts as lowest. Otherwise the node is lowest unless some direct
            // child (parent_id equal to id) inside its range is visible.
            if (m.Invisible)
                return true;

            var id = m.id;
            var rt = m.right_id;
            for (int i = id + 1; i <= rt; ++i)
            {
                var n = nodes[i];
                if (n.parent_id != id)
                    continue;
                if (n.Visible)
                    return false;
            }
            return true;
        }
        public bool IsHeadLoaded(EntityID entityID)
        {
            if (entityID.IdInFactory >= IsSelectedHeadStates.Count)
                return false; 

            var m = nodes[entityID.IdInFactory];
            // An instance part's Loaded flag takes priority over the node's own HeadLoaded flag.
            return null != m.instanceCadPart ? m.instanceCadPart.Loaded : m.HeadLoaded;
        }

        public void SetHeadLoaded(EntityID entityID, bool value)
        {
            if (entityID.IdInFactory >= IsSelectedHeadStates.Count)
                return;

            var m = nodes[entityID.IdInFactory];
            // Only the node flag changes, and IsHeadLoaded ignores that flag for nodes with an
            // instance part.
            m.HeadLoaded = value;
        }

        // all children loaded?
        public bool IsAllChildrenHeadsLoaded(EntityID entityId)
        {
            if (entityId.IdInFactory >= nodes.Length)
                return false;

            var m = nodes[entityId.IdInFactory];

            var id = m.id;
            var rt = m.right_id;
            // Every descendant is checked, not just direct children, but the node itself is not.
            // An empty range returns true.
            for (int i = id + 1; i <= rt; ++i)
            {
                var n = nodes[i];
                if (null != n.instanceCadPart)
                {
                    if (!n.instanceCadPart.Loaded)
                        return false;
                }
                else if (!n.HeadLoaded)
                    return false;
            }
            return true;
        }
        public bool IsAllHeadsLoaded()
        {
            var count = nodes.Length;
            for (int i = CadIdInFactory; i < count; ++i)
            {
                var m = nodes[i];

                // instance_cad_part ? only visible
                if (m.instanceCadPart != null)
                {
                    if (m.Visible)
                        if (!m.instanceCadPart.AccessibleDraw)
                            return false;
                }

                // other heads
                else if (!m.HeadLoaded)
                    return false;
            }

            return true;
        }
        public void UpdateHeadsLoaded(HashSet<EntityID> headsLoaded)
        {
            var count = nodes.Length;
            // The set is only added to, never cleared. Parts are added when drawable, and other
            // nodes when every descendant passes IsAllChildrenHeadsLoaded.
            for (int i = CadIdInFactory; i < count; ++i)
            {
                var m = nodes[i];
         
                var entityId = new EntityID(cad.dbc.EntitiesFactoryId, i);

                if (m.instanceCadPart != null)
                {
                    if (m.instanceCadPart.AccessibleDraw)
                        headsLoaded.Add(entityId);
                }

                // other heads
                else if (IsAllChildrenHeadsLoaded(entityId))
                    headsLoaded.Add(entityId);
            }
        }
        public bool IsHeadVisible(EntityID entityID)
        {
            return nodes[entityID.IdInFactory].Visible;
        }


        public void ClearSelectedHeads()
        {
            IsSelectedHeadStates.Reset();
        }
        public void SetSelectedHeads()
        {
            // Selects all, then ANDs with visibility so hidden heads end up unselected; with no
            // visibility states, every bit stays set.
            IsSelectedHeadStates.Set();
            if (cad.dbc.IsVisibleStates != null)
                IsSelectedHeadStates.AND(cad.dbc.IsVisibleStates);
        }
        public void SetIsSelectedHead(EntityID entityID, bool value)
        {
            // Out-of-range ids are ignored silently.
            if (entityID.IdInFactory >= IsSelectedHeadStates.Count)
                return;

            IsSelectedHeadStates.Set(entityID.IdInFactory, value);
        }
        public bool GetIsSelectedHead(EntityID entityID)
        {
            return entityID.IdInFactory < IsSelectedHeadStates.Count && IsSelectedHeadStates.IsSet(entityID.IdInFactory);
        }

        public bool IsAllChildrenHeadsIsSelected(EntityID entityId)
        {
            if (entityId.IdInFactory >= nodes.Length)
                return false;

            var m = nodes[entityId.IdInFactory];

            var id = m.id;
            var rt = m.right_id;
            for (int i = id + 1; i <= rt; ++i)
            {
                // Hidden descendants are skipped, and the node's own bit is not checked, so an
                // empty range returns true.
                if (!nodes[i].Visible)
                    continue;
                if (!IsSelectedHeadStates.IsSet(i))
                    return false;
            }
            return true;
        }
        public bool IsAllHeadsIsSelected()
        {
            // The root's own bit is required as well as every visible descendant's.
            var entityId = new EntityID(cad.dbc.EntitiesFactoryId, CadIdInFactory);
            if (!GetIsSelectedHead(entityId))
                return false;
            return IsAllChildrenHeadsIsSelected(entityId);
        }
        public void UpdateHeadsIsSelected(HashSet<EntityID> headsLoaded)
        {
            var count = nodes.Length;
            for (int i = 1; i < count; ++i)
            {
                var m = nodes[i];
         
                var entityId = new EntityID(cad.dbc.EntitiesFactoryId, i);

                // instance_cad_part ? only visible
                if (m.instanceCadPart != null)
                {
                    // Parts need to be visible with their own bit set. Other nodes are added when
                    // all visible descendants are selected, whatever their own bit.
                    if (m.Visible && IsSelectedHeadStates.IsSet(i))
                        headsLoaded.Add(entityId);
                }
                else
                    if (IsAllChildrenHeadsIsSelected(entityId))
                    headsLoaded.Add(entityId);
            }
        }

        /// <summary>
        /// Возвращает список HeadID загружаемых и выгружаемых Cad
        /// </summary>
        public void GetUnloadLoadHeads(List<EntityID> unload, List<EntityID> load, List<EntityID> all)
        {
            var cid = cad.dbc.EntitiesFactoryId;

            var count = nodes.Length;
            for (int i = 1; i < count; ++i)
            {
                if (null == nodes[i]) continue;

                var entityId = new EntityID(cid, i);

                // A node that is selected but not loaded goes to load, and one that is loaded but
                // not selected goes to unload. Every selected node also goes to all, so a node
                // that is both selected and loaded appears only in all.
                var ijs = GetIsSelectedHead(entityId);
                var l = IsHeadLoaded(entityId);

                if (ijs != l)
                {
                    if (ijs) load.Add(entityId);
                    else unload.Add(entityId);
                }

                if (ijs) all.Add(entityId);
            }
        }

        public bool IsEnableHeadRemove(EntityID entity)
        {
            // The entity is ignored; permission depends on the whole CAD.
            return THIS.project.IsEnableEdit(cad.prj_cad);
        }
        public void RemoveHead(EntityID entity)
        {
            var q = entity.IdInFactory;
            if (q >= nodes.Length)
                return;

            // cad
            if (q == CadIdInFactory)
            {
                cad.prj_cad.Remove();
                return;
            }

            var m = nodes[q];
            var id = m.id;
            var rt = m.right_id;
            for (int i = id; i <= rt; ++i)
            {
                var n = nodes[i].instanceCadPart?.CadPartBase;
                if (n is null)
                    continue;

                n.prj_cad_part.Remove();
            }
        }

        internal bool IsLevelGridCollectionPresented(EntityID entityId)
        {
            var n = nodes[entityId.IdInFactory];
            var p = n.instanceCadPart;
            // Requires accessible props. Returns true when the LevelGridData table has at least
            // one row, and a failed transaction counts as false.
            if (null == p || false == p.AccessibleProps)
                return false;

            return p.dbc.try_transaction(sqlc => { return (sqlc.Table<LevelGridData>().Any()) ? ResultInfo.Ok : new ResultInfo(Result.Empty); }, false).IsOk;
        }

        internal void FillLevelsAndGrids(EntityID entityId, out List<LevelDef> levels, out List<GridDef> grids)
        {
            var n = nodes[entityId.IdInFactory];
            var p = n.instanceCadPart;
            levels = null;
            grids = null;
            if (true != p?.AccessibleProps)
                return;

            List<LevelDef> levelsTemp = null;
            List<GridDef> gridsTemp = null;

            // Both outputs stay null if the transaction does not report OK.
            if (false == p.dbc.try_transaction(sql =>
             {
                 var gridlevelData = sql.Table<LevelGridData>().First();
                 levelsTemp = gridlevelData.levels?.levels;
                 gridsTemp = gridlevelData.grids?.grids;

                 return ResultInfo.Ok;
             }, false).IsOk)
                return;

            // Levels are sorted in place by ascending elevation, while grids keep their stored
            // order.
            if (levelsTemp?.Count > 1)
                levelsTemp.Sort((l1, l2) => l1.elevation.CompareTo(l2.elevation));

            levels = levelsTemp;
            grids = gridsTemp;
        }
    }
}
