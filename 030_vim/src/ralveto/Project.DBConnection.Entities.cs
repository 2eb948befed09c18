/*
 * Answers hierarchy, selection, visibility, requirement and identifier-lookup queries for one
 * entity factory backed by a SQLite database. The Hierarhy table gives each entity a parent and a
 * right bound, and the code treats an entity's descendants as the contiguous id range id+1..right,
 * so a leaf has right equal to its own id. Many public methods first compare an EntityID's
 * FactoryId with entities_factory_id and return an empty, false or zero result for ids from
 * another factory. Per-entity flags live in ArrayStates bit arrays indexed by id, and
 * makeInHierarchy shows how a flag is spread over each flagged entity's subtree. Database reads
 * run either under lock(sqlc) or inside try_transaction callbacks, and the lowercase helpers rely
 * on their callers for that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class Props5
        {
            public partial class DBConnection : Props5.IEntitiesFactory, IDisposable
            {
                //Parents

                int parentId(int entity_id)
                {
                    // Binds entity_id to the prepared parent statement, steps once and returns
                    // column 0 of the first row, or 0 when no row comes back. The handle is
                    // shared, so callers in this file use this only under lock(sqlc) or inside
                    // try_transaction.
                    var t = proxyHierarhyParent.StatementMapping;
                    int parent_id = 0;

                    try
                    {
                        var stmt = t.StatementHandle;
                        SQLite.SQLite3.BindInt(stmt, 1, entity_id);
                        var result = SQLite.SQLite3.Step(stmt);
                        if (result == SQLite.SQLite3.Result.Row)
                        {
                            parent_id = SQLite.SQLite3.ColumnInt(stmt, 0);
                        }
                    }
                    finally
                    {
                        // Finished is called in finally, so it runs even when binding or stepping
                        // throws, before the mapping is used again.
                        t.Finished();
                    }
                    return parent_id;
                }

                /// <summary>
                /// Public wrapper that takes the sqlc lock around the unlocked parentId lookup.
                /// </summary>
                public int ParentId(int entity_id)
                {
                    lock (sqlc)
                    {
                        return parentId(entity_id);
                    }

                }

                int rightId(int entity_id)
                {
                    // Returns the last id of entity_id's subtree, found the same way as parentId.
                    // For entity 5 with descendants 6..9 it returns 9. A leaf returns its own id,
                    // and a missing row returns 0.
                    var t = proxyHierarhyRight.StatementMapping;
                    int right_id = 0;

                    try
                    {
                        var stmt = t.StatementHandle;
                        SQLite.SQLite3.BindInt(stmt, 1, entity_id);
                        var result = SQLite.SQLite3.Step(stmt);
                        if (result == SQLite.SQLite3.Result.Row)
                        {
                            right_id = SQLite.SQLite3.ColumnInt(stmt, 0);
                        }
                    }
                    finally
                    {
                        t.Finished();
                    }

                    return right_id;
                }

                /// <summary>
                /// Locked wrapper around rightId. The subtree and has-children checks below call
                /// it.
                /// </summary>
                public int RightId(int entity_id)
                {
                    lock (sqlc)
                    {
                        return rightId(entity_id);
                    }
                }

                /// <summary>
                /// The id stored by InitEntitiesFactory. Entity-taking methods compare it with
                /// EntityID.FactoryId.
                /// </summary>
                public int EntitiesFactoryId
                {
                    get
                    {
                        return entities_factory_id;
                    }
                }

                public string EntityEvvirelName(Project.Props5.EntityID entity)
                {
                    // Ids from another factory get an empty string without touching the database.
                    if (entities_factory_id != entity.FactoryId) return String.Empty;

                    lock (sqlc)
                    {
                        // Yields an empty string when the name attribute is not loaded or
                        // GetString returns null.
                        return quickAttribEvvirelName?.GetString(entity.IdInFactory) ?? String.Empty;
                    }
                }

                public string EntityATID(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return String.Empty;

                    lock (sqlc)
                    {
                        // Same pattern as EntityEvvirelName, reading the ATID attribute instead.
                        return quickAttribEvvirelATID?.GetString(entity.IdInFactory) ?? String.Empty;
                    }
                }

                /// <summary>
                /// Reports whether every direct child carries the same name value as the first
                /// child, and outputs that name. Returns false with an empty name for foreign ids,
                /// childless entities and a missing name attribute.
                /// </summary>
                public bool EntityChildrenEvvirelNameTheSame(Project.Props5.EntityID entity, out string name)
                {
                    name = String.Empty;
                    if (entities_factory_id != entity.FactoryId) return false;
                    bool result = false;

                    var out_name = String.Empty;

                    // The while(true) loop runs at most once and serves as a block that break can
                    // leave. result and out_name are captured locals that the callback writes.
                    try_transaction((_sqlc) =>
                    {
                        while (true)
                        {
                            int right = rightId(entity.IdInFactory);
                            // A right bound not above the entity's own id means it has no
                            // descendants, so result stays false.
                            if (right <= entity.IdInFactory)
                            {
                                break;
                            }

                            // The number of direct children, compared later with the number that
                            // share the first child's value.
                            int count_children = sqlc.ExecuteScalar<Int32>(string.Format($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}"));
                            // The first direct child the table query returns serves as the
                            // reference value.
                            var child = sqlc.Table<ralveto.db.Hierarhy>().Where(row => row.parent == entity.IdInFactory).FirstOrDefault();
                            if (null == child)
                                break;



                            if (null != quickAttribEvvirelName)
                            {
                                int value_id;
                                // value_id receives the stored value's id, so the SQL comparison
                                // below matches on ids rather than on text.
                                out_name = quickAttribEvvirelName.GetString(child.id, out value_id);
                                bool twiceSpecified;

                                // twiceSpecified decides whether the attribute-value table needs
                                // an extra attrib_id filter.
                                var table = entityAttribValueTableName(quickAttribEvvirelName.attrib, out twiceSpecified);
                                string query = null;

                                // When the first child has no name, this branch only returns from
                                // the callback. result stays false and out_name stays empty
                                // whatever count0 is.
                                if (String.IsNullOrEmpty(out_name))
                                {
                                    // Without twiceSpecified the query also restricts rows to this
                                    // attribute's attrib_id.
                                    if (twiceSpecified)
                                        query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id != 0");
                                    else
                                        query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id != 0 AND eav.attrib_id == {quickAttribEvvirelName.attrib.id}");

                                    int count0 = sqlc.ExecuteScalar<Int32>(query);
                                    if (count0 > 0)
                                        return amazon.lib.ResultInfo.Ok;
                                }
                                else
                                {
                                    if (twiceSpecified)
                                        query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {value_id}");
                                    else
                                        query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {value_id} AND eav.attrib_id == {quickAttribEvvirelName.attrib.id}");

                                    int count1 = sqlc.ExecuteScalar<Int32>(query);
                                    // Example: three children, all joined to the first child's
                                    // value_id, give 3 == 3 and result true. Two matches out of
                                    // three give false.
                                    result = count_children == count1;
                                    return amazon.lib.ResultInfo.Ok;
                                }
                            }



                            break;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);

                    // The name is copied out only after try_transaction returns, because an out
                    // parameter cannot be assigned inside the callback.
                    name = out_name;
                    return result;
                }

                public ralveto.db.HierarchyNodeType EntityNodeType(Project.Props5.EntityID entity)
                {
                    // Foreign ids and a missing node-type attribute both yield Unknown.
                    if (entities_factory_id != entity.FactoryId) return ralveto.db.HierarchyNodeType.Unknown;

                    if (null != quickAttribItemNodeType)
                    {
                        lock (sqlc)
                        {
                            // The stored long is cast straight to HierarchyNodeType, so whatever
                            // value GetLong returns is used as-is.
                            var res = (ralveto.db.HierarchyNodeType)quickAttribItemNodeType.GetLong(entity.IdInFactory);
                            return res;
                        }
                    }


                    return ralveto.db.HierarchyNodeType.Unknown;
                }

                /// <summary>
                /// Reports whether every direct child has the first child's node type. nodeType is
                /// the first child's type even when the result is false, and Unknown when there are
                /// no children.
                /// </summary>
                public bool EntityChildrenNodeTypeTheSame(Project.Props5.EntityID entity, out ralveto.db.HierarchyNodeType nodeType)
                {
                    nodeType = ralveto.db.HierarchyNodeType.Unknown;

                    if (entities_factory_id != entity.FactoryId) return false;
                    // Without the node-type attribute there is nothing to compare, so the method
                    // returns false with Unknown.
                    if (null == quickAttribItemNodeType) return false;

                    bool result = false;

                    var finalNodeType = ralveto.db.HierarchyNodeType.Unknown;

                    try_transaction((_sqlc) =>
                    {

                        // A single-pass block, as in EntityChildrenEvvirelNameTheSame. Every break
                        // leaves result false unless the count comparison has run.
                        while (true)
                        {
                            int right = rightId(entity.IdInFactory);
                            if (right <= entity.IdInFactory)
                            {
                                break;
                            }


                            // The first child's type becomes the reference value that all siblings
                            // are compared with.
                            var fc = sqlc.Table<ralveto.db.Hierarhy>().FirstOrDefault(row => (row.parent == entity.IdInFactory));
                            if (null == fc)
                                break;


                            finalNodeType = (ralveto.db.HierarchyNodeType)quickAttribItemNodeType.GetLong(fc.id);


                            int count_children = sqlc.ExecuteScalar<Int32>(string.Format($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}"));

                            bool twiceSpecified;

                            var table = entityAttribValueTableName(quickAttribItemNodeType.attrib, out twiceSpecified);
                            string query = null;

                            // The node type is matched as a value_id. The extra attrib_id filter
                            // is added only when twiceSpecified is false.
                            if (twiceSpecified)
                                query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {(long)finalNodeType}");
                            else
                                query = string.Format($"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {table} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {(long)finalNodeType} AND eav.attrib_id == {quickAttribItemNodeType.attrib.id}");

                            int count1 = sqlc.ExecuteScalar<Int32>(query);
                            // Example: four children with three matching rows gives false, while
                            // nodeType still reports the first child's type.
                            result = (count_children == count1);
                            break;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);

                    // Copied out after the callback, for the same reason as the name in
                    // EntityChildrenEvvirelNameTheSame.
                    nodeType = finalNodeType;
                    return result;
                }

                //Children

                public IEnumerable<Project.Props5.EntityID> EntityChildren(Project.Props5.EntityID entity)
                {

                    // Iterator method: nothing runs, including this factory check, until the
                    // caller starts enumerating.
                    if (entities_factory_id != entity.FactoryId)
                    {
                        yield break;
                    }

                    // The table query runs during enumeration and is not wrapped in lock(sqlc)
                    // here.
                    foreach (var child in sqlc.Table<ralveto.db.Hierarhy>().Where(row => (row.parent == entity.IdInFactory)))
                    {
                        // Each child's right bound is stored in the EntityID, so later subtree
                        // checks need not query it again.
                        yield return new Project.Props5.EntityID(entities_factory_id, child.id, child.right);
                    }
                }

                public IEnumerable<Project.Props5.EntityID> EntityChildrenParent(Project.Props5.EntityID entity)
                {
                    // No factory check here, and the parent's IdInFactory, not
                    // entities_factory_id, is passed as the first EntityID argument.
                    foreach (var child in sqlc.Table<ralveto.db.Hierarhy>().Where(row => (row.parent == entity.IdInFactory)))
                    {
                        yield return new Project.Props5.EntityID(entity.IdInFactory, child.id, child.right);
                    }
                }

                public bool EntityHasChildren(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    // True when the right bound exceeds the id. A missing row gives right 0, which
                    // also reads as no children.
                    return (RightId(entity.IdInFactory) > entity.IdInFactory);
                }

                public int EntityCountChildren(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return 0;

                    // Runs COUNT(*) on direct children only, without taking the sqlc lock.
                    var count_children = sqlc.ExecuteScalar<Int32>(string.Format($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}"));
                    return count_children;
                }

                public Project.Props5.EntityID EntityParent(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return Project.Props5.EntityID.Empty;
                    var parent_id = ParentId(entity.IdInFactory);
                    // Parent 0 means no parent row inside this factory, which is the case for
                    // top-level entities.
                    if(parent_id > 0)
                    {
                        return new Project.Props5.EntityID(entities_factory_id, parent_id, 0);
                    }



                    // Top-level entities report the factory's own parent entity, set in
                    // InitEntitiesFactory.
                    return entityFactoryParent;
                }

                //Path

                public List<Project.Props5.EntityID> EntityPath(Project.Props5.EntityID entity)
                {
                    // Foreign ids get an empty list rather than null.
                    var result = new List<Project.Props5.EntityID>();
                    if (entities_factory_id != entity.FactoryId) return result;
                    // The list starts with entityFactoryPath, the prefix passed in from outside
                    // this factory, when one is set.
                    if (null != entityFactoryPath) result.AddRange(entityFactoryPath);

                    lock (sqlc)
                    {
                        // The right bound is read under the same lock as the path statement, so
                        // both reads use one consistent state.
                        int right = rightId(entity.IdInFactory);


                        var t = proxyHierarhyPath.StatementMapping;

                        try
                        {
                            var stmt = t.StatementHandle;
                            SQLite.SQLite3.BindInt(stmt, 1, entity.IdInFactory);
                            // The path statement receives both the entity id and its right bound
                            // as parameters.
                            SQLite.SQLite3.BindInt(stmt, 2, right);


                            // Every returned row adds one EntityID in the order the statement
                            // yields rows, with right left as 0.
                            while (SQLite.SQLite3.Step(stmt) == SQLite.SQLite3.Result.Row)
                            {
                                int id = SQLite.SQLite3.ColumnInt(stmt, 0);
                                result.Add(new Project.Props5.EntityID(entities_factory_id, id, 0));
                            }
                        }
                        finally
                        {
                            // Finished runs in finally even when a step throws, as in parentId.
                            t.Finished();
                        }
                    }



                    return result;
                }

                //IsSelected/IsPostSelected
                public void EntitySetIsSelected(Project.Props5.EntityID entity, bool value)
                {
                    if (entities_factory_id != entity.FactoryId) return;
                    // Only this entity's own bit changes. The ...InHierarchy arrays are not
                    // recomputed here.
                    IsSelectedStates.Set(entity.IdInFactory, value);
                    // Bumps the revision so anything comparing revisions can see that the
                    // selection changed.
                    IsSelectedStates.IncRevision();
                }

                public bool EntityGetIsSelected(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsSelectedStates.IsSet(entity.IdInFactory);
                }


                public bool EntityGetIsSelectedInHierarchy(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    // Reads the derived array, which is filled by the bulk methods rather than by
                    // EntitySetIsSelected.
                    return IsSelectedStatesInHierarchy.IsSet(entity.IdInFactory);
                }

                public void EntitySetIsPostSelected(Project.Props5.EntityID entity, bool value)
                {
                    if (entities_factory_id != entity.FactoryId) return;
                    IsPostSelectedStates.Set(entity.IdInFactory, value);
                    // Same pattern as EntitySetIsSelected, using the post-selection array.
                    IsPostSelectedStates.IncRevision();
                }

                public bool EntityGetIsPostSelected(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsPostSelectedStates.IsSet(entity.IdInFactory);
                }

                //SUBTREE
                public bool EntityIsAnyChildsSelected(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    // The subtree bound is used to scan only the descendants.
                    int to = RightId(entity.IdInFactory);
                    // The range starts after the entity and ends at right + 1, an exclusive end.
                    // For id 5 and right 9 it checks 6..9, and a leaf gives the empty range 6..6.
                    return IsSelectedStates.IsAnySet(entity.IdInFactory + 1, to + 1);
                }

                public int EntityGetAllSelectedChildrenCount(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return 0;
                    int to = RightId(entity.IdInFactory);
                    // Counts selected descendants over the same exclusive range as
                    // EntityIsAnyChildsSelected. The entity's own bit is not included.
                    return IsSelectedStates.GetCountSetted(entity.IdInFactory + 1, to + 1);
                }

                public IEnumerable<Project.Props5.EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) yield break;

                    foreach (var child in sqlc.Table<ralveto.db.Hierarhy>().Where(row => (row.parent == entity.IdInFactory)))
                    {
                        // This range includes the child itself, so a child is yielded when it or
                        // any of its descendants is selected.
                        if (IsSelectedStates.IsAnySet(child.id, child.right + 1))
                        {
                            yield return new Project.Props5.EntityID(entities_factory_id, child.id, child.right);
                        }
                    }
                }


                public void EntitiesHiden(bool isParentHidden)
                {
                    // With a hidden parent every entity counts as hidden in the hierarchy.
                    // Otherwise the derived array is rebuilt from IsHiddenStates.
                    if (isParentHidden)
                        IsHiddenStatesInHierarchy.Set();
                    else
                        MakeHiddenStatesInHierarchy();
                }

                public void EntitiesSelectedHide(bool isParentHidden)
                {
                    // Adds every selected entity to the hidden set, then refreshes the derived
                    // array exactly as EntitiesHiden does.
                    IsHiddenStates.OR(IsSelectedStates);
                    if (isParentHidden)
                        IsHiddenStatesInHierarchy.Set();
                    else
                        MakeHiddenStatesInHierarchy();
                }

                public void EntitiesSelectedUnhide(bool isParentHidden)
                {
                    // Combines the hidden set with the selection through AND_XOR, then refreshes
                    // the derived array.
                    IsHiddenStates.AND_XOR(IsSelectedStates);
                    if (isParentHidden)
                        IsHiddenStatesInHierarchy.Set();
                    else
                        MakeHiddenStatesInHierarchy();
                }

                public void EntitiesSelectedIsolate(bool isParentHidden)
                {
                    // Starts from nothing hidden, then hides only what lies outside the selected
                    // subtrees.
                    IsHiddenStates.Reset();
                    if (isParentHidden)
                    {

                        IsHiddenStatesInHierarchy.Set();
                    }
                    else if (IsAnyParentSelected)
                    {
                        // When a parent outside this factory is selected, everything here stays
                        // visible in the hierarchy.
                        IsHiddenStatesInHierarchy.Reset();
                    }
                    else
                    {
                        try_transaction((_sqlc) =>
                        {
                            // Walks ids 1..count-1 in subtree order. A node whose whole subtree
                            // has no bit in IsSelectedStatesInHierarchy is hidden, and its subtree
                            // is skipped.
                            int count = IsHiddenStates.Count;
                            int i = 1;
                            while (i < count)
                            {
                                int right = rightId(i);
                                // Example: node 2 with right 5 has nothing selected in 2..5, so 2
                                // is hidden and the walk jumps to 6. Node 6 with right 10 contains
                                // selected 7, so the walk steps into 7.
                                if (IsSelectedStatesInHierarchy.IsAnySet(i, right + 1))
                                {
                                    // Stepping by one descends into the subtree, so each child is
                                    // tested separately.
                                    i = i + 1;
                                }
                                else
                                {
                                    IsHiddenStates.Set(i, true);
                                    // Only the subtree root is marked. Its descendants become
                                    // hidden through the derived array rebuilt below.
                                    i = right + 1;
                                }
                            }
                            return amazon.lib.ResultInfo.Ok;
                        }, false);

                        // Rebuilds the derived hidden array from the bits the walk set.
                        MakeHiddenStatesInHierarchy();
                    }
                }

                public void EntitiesUnhideAll()
                {
                    // Both arrays are cleared so no hidden state remains anywhere.
                    IsHiddenStates.Reset();
                    IsHiddenStatesInHierarchy.Reset();
                }

                public void EntitySetIsHidden(Project.Props5.EntityID entity, bool value)
                {
                    if (entities_factory_id != entity.FactoryId) return;
                    // Only the direct bit changes. There is no revision bump and no rebuild of the
                    // derived array.
                    IsHiddenStates.Set(entity.IdInFactory, value);
                }

                public bool EntityGetIsHidden(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsHiddenStates.IsSet(entity.IdInFactory);
                }

                public bool EntityGetIsHiddenInHierarchy(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsHiddenStatesInHierarchy.IsSet(entity.IdInFactory);
                }

                public void EntitiesSelectedRequire(bool isParentRequere)
                {
                    // Mirrors EntitiesSelectedHide, using the required arrays.
                    IsRequiredStates.OR(IsSelectedStates);
                    if (isParentRequere)
                        IsRequiredStatesInHierarchy.Set();
                    else
                        MakeRequiredStatesInHierarchy();
                }

                public void EntitiesSelectedUnrequire(bool isParentRequere)
                {
                    // Mirrors EntitiesSelectedUnhide, using the required arrays.
                    IsRequiredStates.AND_XOR(IsSelectedStates);
                    if (isParentRequere)
                        IsRequiredStatesInHierarchy.Set();
                    else
                        MakeRequiredStatesInHierarchy();
                }


                public void EntitiesUnrequireAll()
                {
                    IsRequiredStates.Reset();
                    IsRequiredStatesInHierarchy.Reset();
                }

                public bool EntityGetIsRequired(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsRequiredStates.IsSet(entity.IdInFactory);
                }



                public bool EntityGetIsRequiredInHierarchy(Project.Props5.EntityID entity)
                {
                    if (entities_factory_id != entity.FactoryId) return false;
                    return IsRequiredStatesInHierarchy.IsSet(entity.IdInFactory);
                }

                /// <summary>
                /// Recursive pre-order step of GetPathSelected for entity indx. parent is the path
                /// above indx. Each recorded selected entity appends parent plus itself to buffer,
                /// and index gets that path's start position. offset counts selected entities still
                /// to skip before recording starts. Returns false once added reaches count, and
                /// otherwise returns true with right set so the caller can jump to the next
                /// sibling.
                /// </summary>
                bool getPathSelected(List<Project.Props5.EntityID> parent, List<int> index, List<Project.Props5.EntityID> buffer, int indx, out int right, ref int offset, ref int added, int count)
                {
                    var isSeleted = IsSelectedStates;

                    if (isSeleted.IsSet(indx))
                    {
                        // Skipped entities still have their descendants visited, so a later page
                        // can start inside this subtree.
                        if (offset > 0)
                        {
                            --offset;
                        }
                        else
                        {
                            // index holds the position in buffer where this path begins. The paths
                            // have different lengths, so this is the only way to split buffer
                            // later.
                            index.Add(buffer.Count);
                            buffer.AddRange(parent);
                            buffer.Add(new Project.Props5.EntityID(EntitiesFactoryId, indx, 0));
                            added++;
                            // The limit is hit only by exact equality. A count of 0, or a count
                            // already below added, therefore never stops the walk.
                            if (added == count)
                            {
                                right = 0;
                                return false;
                            }
                        }
                    }

                    right = rightId(indx);
                    // A leaf has nothing more to visit.
                    if (indx == right) return true;

                    int cur = indx + 1;
                    // Subtrees with no selected descendant are never descended into, which saves a
                    // rightId query per skipped node.
                    if (isSeleted.IsAnySet(cur, right + 1))
                    {
                        // A new list is built per level, so siblings share the prefix without
                        // seeing each other's entries.
                        var entityPath = new List<Project.Props5.EntityID>(parent);
                        entityPath.Add(new Project.Props5.EntityID(EntitiesFactoryId, indx, 0));

                        while (cur <= right)
                        {
                            if (!getPathSelected(entityPath, index, buffer, cur, out int nested_right, ref offset, ref added, count))
                                return false;
                            // The next sibling starts right after the previous child's subtree
                            // ends.
                            cur = nested_right + 1;
                        }
                    }
                    return true;
                }

                /// <summary>
                /// Fills buffer with the paths of selected entities in subtree order, resuming
                /// after offset skipped entries and stopping when added reaches count. Example:
                /// node 1 with right 4 has children 2 (leaf) and 3 with right 4, and only 3 is
                /// selected. With an empty parent and offset 0, buffer becomes [1, 3], index gets
                /// 0, and added rises by 1.
                /// </summary>
                public void GetPathSelected(List<Project.Props5.EntityID> parent, List<int> index, List<Project.Props5.EntityID> buffer, ref int _offset, ref int _added, int count)
                {
                    // ref parameters cannot be captured by the lambda, so they are copied into
                    // locals here and written back after the transaction.
                    int offset = _offset;
                    int added = _added;

                    try_transaction((_cdbc) =>
                    {
                        int count0 = IsSelectedStates.Count;

                        int cur = 1;
                        // Only top-level subtrees are started here. Each iteration jumps past the
                        // subtree just visited.
                        while (cur < count0)
                        {
                            if (!getPathSelected(parent, index, buffer, cur, out int right, ref offset, ref added, count))
                                break;
                            cur = right + 1;
                        }


                        return amazon.lib.ResultInfo.Ok;
                    }, false);

                    // The remaining offset and the new added are returned, so a caller can
                    // continue paging from them.
                    _offset = offset;
                    _added = added;
                }


                public long GetEvvirelIdByEntityId(Project.Props5.EntityID entity)
                {
                    // Returns 0 for foreign ids, a missing id attribute or an entity with no
                    // stored value.
                    if (entities_factory_id != entity.FactoryId) return 0;
                    if (null == quickAttribItemEvvirelId) return 0;

                    lock (sqlc)
                    {
                        var evvirel_id = quickAttribItemEvvirelId.GetValue(entity.IdInFactory);
                        if (evvirel_id != null) return evvirel_id.Long;
                        return 0;
                    }
                }

                /// <summary>
                /// Returns null when the id attribute is missing. Entities without a value are
                /// skipped, so the result can be shorter than the input and positions do not line
                /// up. The ints are ids in this factory, and no factory check is made.
                /// </summary>
                public List<long> GetEvvirelIdsByEntities(List<int> entities)
                {
                    if (null == quickAttribItemEvvirelId) return null;

                    var ret_value = new List<long>(entities.Count);

                    lock (sqlc)
                    {

                        foreach (var id in entities)
                        {
                            var evvirel_id = quickAttribItemEvvirelId.GetValue(id);

                            if (null != evvirel_id)
                                ret_value.Add(evvirel_id.Long);
                        }
                    }
                    return ret_value;
                }

                public int GetEntityIDsByEvvirelId(long evvirelId, List<Project.Props5.EntityID> result)
                {
                    // Appends to result without clearing it. The return value is the number of ids
                    // appended, or 0 without a lookup proxy.
                    if (null == proxyIdByEvvirelId) return 0;
                    int count = 0;
                    try_transaction((_cdbc) =>
                    {
                        var entityIds = proxyIdByEvvirelId.With(evvirelId);
                        if (null != entityIds)
                        {
                            int count0 = entityIds.Count;
                            for (int j = 0; j < count0; j++)
                                result.Add(new Project.Props5.EntityID(entities_factory_id, entityIds[j].entity_id, 0));

                            count = count0;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);
                    return count;
                }

                /// <summary>
                /// Same lookup as the EntityID overload, appending raw ids in this factory instead.
                /// </summary>
                public int GetEntityIDsByEvvirelId(long evvirelId, List<int> result)
                {
                    if (null == proxyIdByEvvirelId) return 0;
                    int count = 0;
                    try_transaction((_cdbc) =>
                    {
                        var entityIds = proxyIdByEvvirelId.With(evvirelId);
                        if (entityIds != null)
                        {
                            int count0 = entityIds.Count;
                            for (int j = 0; j < count0; j++)
                                result.Add(entityIds[j].entity_id);

                            count = count0;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);
                    return count;
                }

                /// <summary>
                /// Appends every entity whose ATID equals atid and returns how many were added. An
                /// empty atid adds nothing. proxyIdByATID is dereferenced without a null check, so
                /// callers check it first and run this inside try_transaction.
                /// </summary>
                int restoreIdsByAuthoringToolID(string atid, List<Project.Props5.EntityID> result)
                {
                    if (!String.IsNullOrEmpty(atid))
                    {
                        var entityIds = proxyIdByATID.With(atid);
                        if (null != entityIds)
                        {
                            int count0 = entityIds.Count;
                            for (int j = 0; j < count0; j++)
                                result.Add(new Project.Props5.EntityID(entities_factory_id, entityIds[j].entity_id, 0));
                            return count0;
                        }
                    }
                    return 0;
                }

                public int GetEntityIDsByAuthoringToolID(string atid, List<Project.Props5.EntityID> result)
                {
                    if (null == proxyIdByATID) return 0;
                    int count = 0;
                    try_transaction((_sqlc) =>
                    {
                        count = restoreIdsByAuthoringToolID(atid, result);
                        return amazon.lib.ResultInfo.Ok;
                    }, false);
                    return count;
                }

                /// <summary>
                /// Resolves both ATIDs of every clash item to entities in this factory and appends
                /// them to the item's cache0 and cache1 lists. Items after an interrupt request are
                /// left untouched.
                /// </summary>
                public void RestoreClashGroupEntities(vim.Marker.Clash clash_group)
                {
                    if (null == proxyIdByATID) return;
                    try_transaction((_sqlc) =>
                    {
                        List<Project.Props5.EntityID> arrayEntities = new List<Project.Props5.EntityID>();
                        foreach (var item in clash_group.Items)
                        {
                            if (IsRequestInterrupt)
                            {
                                break;
                            }
                            // The same scratch list is reused, so it is cleared before each lookup
                            // and copied into the cache rather than stored.
                            arrayEntities.Clear();
                            if (restoreIdsByAuthoringToolID(item.AuthoringToolId0, arrayEntities) > 0)
                            {
                                // Locks the item while creating or extending its cache list.
                                lock (item)
                                {
                                    if (null == item.cache0)
                                    {
                                        item.cache0 = new List<Project.Props5.EntityID>(arrayEntities);
                                    }
                                    else
                                    {
                                        foreach (var e in arrayEntities)
                                        {
                                            item.cache0.Add(e);
                                        }
                                    }
                                }
                            }

                            arrayEntities.Clear();
                            if (restoreIdsByAuthoringToolID(item.AuthoringToolId1, arrayEntities) > 0)
                            {
                                lock (item)
                                {
                                    if (null == item.cache1)
                                    {
                                        item.cache1 = new List<Project.Props5.EntityID>(arrayEntities);
                                    }
                                    else
                                    {
                                        foreach (var e in arrayEntities)
                                        {
                                            item.cache1.Add(e);
                                        }
                                    }
                                }
                            }
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);

                }

                public void FillBCFComponetsBySelection(ConcurrentDictionary<string, bcf.Component> componetsMap)
                {
                    var quickATID = quickAttribEvvirelATID;
                    var quickIFC = quickAttribEvvirelIFC;

                    // When ifcEnumAttrib is 1, the ATID attribute supplies the IFC value, and no
                    // AuthoringToolId is filled.
                    if (1 == ifcEnumAttrib)
                    {
                        quickIFC = quickATID;
                        quickATID = null;
                    }

                    // With neither attribute available no component can be built, so the
                    // transaction is skipped.
                    if (null == quickATID && null == quickIFC) return;

                    try_transaction((_sqlc) =>
                    {
                        var isSelected = IsSelectedStates;
                        // Visits each selected id from 1 upward. NextSetBit returns a negative
                        // value when none remain.
                        for (var cur = isSelected.NextSetBit(1); cur >= 0; cur = isSelected.NextSetBit(cur + 1))
                        {
                            if (IsRequestInterrupt)
                            {
                                break;
                            }
                            // key_hash concatenates ATID and IFC text, so it identifies the
                            // component by both values together.
                            bcf.Component component = null;
                            string key_hash = "";

                            if (null != quickATID)
                            {
                                var atid = quickATID.GetString(cur);
                                if (!String.IsNullOrEmpty(atid))
                                {
                                    component = new bcf.Component() { AuthoringToolId = atid };
                                    key_hash = atid;
                                }
                            }
                            if (null != quickIFC)
                            {
                                var ifc = quickIFC.GetString(cur);
                                if (!String.IsNullOrEmpty(ifc))
                                {
                                    if (component == null)
                                        component = new bcf.Component();
                                    // When ifcEnumFormat is 1 the stored text is parsed as a Guid
                                    // and converted to the IFC form. new Guid throws
                                    // FormatException on text it cannot parse.
                                    if (1 == ifcEnumFormat)
                                    {
                                        var guid = new Guid(ifc);
                                        ifc = Ifc.IfcGuid.ToIfcGuid(guid);
                                    }
                                    component.IfcGuid = ifc;
                                    key_hash += ifc;
                                }
                            }
                            // Entities with neither value are skipped. TryAdd keeps the first
                            // component for a key and ignores later duplicates.
                            if (null != component)
                                componetsMap.TryAdd(key_hash, component);
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);
                }

                public List<Project.Props5.EntityID> GetEntityIDsByEvvirelID(long evvirelID)
                {
                    var result = new List<Project.Props5.EntityID>();
                    // Returns null, not an empty list, when nothing matches.
                    return (GetEntityIDsByEvvirelId(evvirelID, result) > 0) ? result : null;
                }

                public bool EntityExists(long evvirelId)
                {
                    // No transaction or lock here. A missing proxy or a null list turns the lifted
                    // comparison null > 0 into false.
                    var bufferEntities = proxyIdByEvvirelId?.With(evvirelId);
                    return (bufferEntities?.Count > 0);
                }

                public List<Project.Props5.EntityID> GetEntityIDsByAuthoringToolID(string authoringToolID)
                {
                    var result = new List<Project.Props5.EntityID>();
                    // Returns null, not an empty list, when nothing matches.
                    return (GetEntityIDsByAuthoringToolID(authoringToolID, result) > 0) ? result : null;
                }

                /// <summary>
                /// Replaces the current selection with every entity matching a component's ATID or
                /// IFC GUID, and returns those entities in id order. Returns null for an empty
                /// input, missing proxies or no matches.
                /// </summary>
                public List<Project.Props5.EntityID> EntitiesByBCFComponets(bcf.Component[] componets)
                {
                    if (null == componets || componets.Length == 0) return null;


                    var proxyATID = proxyIdByATID;
                    var proxyIFC = proxyIdByIFC;

                    // The same swap as in FillBCFComponetsBySelection, so lookups read from the
                    // attribute that filling wrote.
                    if (1 == ifcEnumAttrib)
                    {
                        proxyIFC = proxyATID;
                        proxyATID = null;
                    }

                    if (null == proxyATID && null == proxyIFC) return null;

                    List<Project.Props5.EntityID> result = null;

                    try_transaction((_sqlc) =>
                    {
                        var isSelected = IsSelectedStates;
                        // The previous selection is cleared before matching, so only the matched
                        // entities stay selected.
                        isSelected.Reset();
                        isSelected.IncRevision();
                        for (int i = 0; i < componets.Length; i++)
                        {
                            if (IsRequestInterrupt)
                            {
                                break;
                            }
                            var it = componets[i];
                            // null entries in the array are skipped.
                            if (null == it)
                                continue;
                            if (!String.IsNullOrEmpty(it.AuthoringToolId))
                            {
                                if (null != proxyATID)
                                {
                                    var elemIDs = proxyATID.With(it.AuthoringToolId);

                                    if (null != elemIDs)
                                    {
                                        foreach (var itelem in elemIDs)
                                        {
                                            isSelected.Set(itelem.entity_id, true);
                                        }
                                    }
                                }
                            }

                            if (!String.IsNullOrEmpty(it.IfcGuid))
                            {
                                if (null != proxyIFC)
                                {
                                    string ifcGUID = it.IfcGuid;
                                    // Reverses the conversion from FillBCFComponetsBySelection,
                                    // turning the IFC form back into Guid text before the lookup.
                                    if (1 == ifcEnumFormat)
                                        ifcGUID = Ifc.IfcGuid.FromIfcGuid(ifcGUID).ToString();
                                    var elemIDs = proxyIFC.With(ifcGUID);

                                    if (null != elemIDs)
                                    {
                                        foreach (var itelem in elemIDs)
                                        {
                                            isSelected.Set(itelem.entity_id, true);
                                        }
                                    }
                                }
                            }
                        }


                        // The cached count sizes the list. Zero matches leave result null.
                        int count = isSelected.CachedCountSetted;
                        if (count > 0)
                        {
                            result = new List<Project.Props5.EntityID>(count);
                            for (var cur = isSelected.NextSetBit(1); cur >= 0; cur = isSelected.NextSetBit(cur + 1))
                            {
                                result.Add(new Project.Props5.EntityID(entities_factory_id, cur, 0));
                            }
                        }

                        return amazon.lib.ResultInfo.Ok;
                    }, false);

                    return result;
                }
                /*---------BCF-----------*/

                public void InitEntitiesFactory(
                    int entities_factory_id,
                    Project.Props5.EntityID entityFactoryParent
                )
                {
                    // Entity methods compare against this id to reject foreign EntityIDs, and
                    // EntityParent returns entityFactoryParent for top-level entities.
                    this.entities_factory_id = entities_factory_id;
                    this.entityFactoryParent = entityFactoryParent;
                }
                public void InitIFCAttribs(int ifcEnumAttrib, int ifcEnumFormat)
                {
                    // Switches read by the BCF methods: ifcEnumAttrib 1 swaps which proxy or
                    // attribute serves IFC, and ifcEnumFormat 1 turns on Guid conversion.
                    this.ifcEnumAttrib = ifcEnumAttrib;
                    this.ifcEnumFormat = ifcEnumFormat;
                }
                void makeInHierarchy(ArrayStates from, ArrayStates to)
                {

                    // Clears the target first, so it holds only subtrees derived from the current
                    // source.
                    to.Reset();
                    try_transaction((_sqlc) =>
                    {
                        // The loop body moves cur past the subtree it marked. NextSetBit(cur) then
                        // looks from the first id after that subtree.
                        for (var cur = from.NextSetBit(1); cur >= 0; cur = from.NextSetBit(cur))
                        {
                            int right = rightId(cur) + 1;
                            // Marks cur and all its descendants. For set bits {2, 3} with
                            // rightId(2) = 5, it marks 2..5, and 3 is skipped as already covered.
                            to.Set(cur, right);
                            cur = right;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    },false);
                }

                /// <summary>
                /// Spreads each set bit over its own subtree in place. The set bit itself is
                /// already present, so only the descendants cur+1..right are added.
                /// </summary>
                public void MakeInHierarchy(ArrayStates states)
                {
                    try_transaction((_sqlc) =>
                    {
                        for (var cur = states.NextSetBit(1); cur >= 0; cur = states.NextSetBit(cur))
                        {
                            int right = rightId(cur) + 1;
                            // The walk resumes at the first id after the subtree, as in
                            // makeInHierarchy.
                            states.Set(cur + 1, right);
                            cur = right;
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }, false);
                }
            }
        }
    }
}
