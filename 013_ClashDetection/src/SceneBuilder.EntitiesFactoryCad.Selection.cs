/*
 * Keeps selection, post-selection and hiding consistent across a root model whose node array can
 * embed linked CAD parts, each with its own database connection and state bit arrays. The root's
 * bit arrays are indexed by node index, and each linked part that exposes properties holds a
 * second set of arrays indexed by its own entity ids. Most methods apply an operation to the root
 * connection first and then repeat it for every accessible linked node, passing down what the
 * root's hierarchy says about that node. The paged readers walk root bits and linked bits in one
 * interleaved order, and that order depends on the cached totals that the count-update methods
 * refresh. Revision counters on the bit arrays decide when hierarchy states and visuals are
 * rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;
using vim;
using Object = System.Object;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// В Props5 есть GroupId для отображения в сцененном дереве. Свойства тоже есть.
    /// А для полноценной работы нужен Factory объекта.
    ///
    /// В текущей версии пошла попытка свести всё к одному: Фабрика СADSATR(VIM) с массивом описывающим каждый объект
    /// и используется индекс в массиве в качестве Id объекта.
    ///
    /// Независимо от представления в 3д элементы получают положение в дереве.
    ///
    /// Хз, что лучше будет для встроенного формата.
    /// </summary>
    private partial class EntitiesFactoryCad: IEntitiesFactory
    {
        /// <summary>
        /// Converts the level and grid markers attached to each drawable linked part into absolute
        /// viewer coordinates, using that link's own placement transform.
        /// </summary>
        public void UpdateBindLevelsAndGrids()
        {
            // Index 0 is skipped; entity ids in this factory are node indices starting at 1, and i
            // holds the array length as the loop bound.
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                NodeModel nodeModel = nodes[idxInFactory];

                // Covers nodes without a linked part (null) as well as links that are not
                // currently drawable.
                if (nodeModel.instanceCadPart?.AccessibleDraw != true)
                    continue;
                EntityID entityId = new EntityID(EntitiesFactoryId, idxInFactory);

                // Reset for every node and built at most once, when the first of the two maps
                // holds entries for this entity, then shared by its levels and grids.
                Transform_d worldToViewer = null;
                // Levels also receive the link origin's Y value as a base height; grids get only
                // the transform.
                double baseHeight = nodeModel.instanceCadPart.transform.Orig.y;
                if (THIS.linkToLevelsMap.TryGetValue(entityId, out var linkLevelsList))
                {
                    if (worldToViewer == null)
                        worldToViewer = THIS.project.bind3D.ConvertWorldToViewer(nodeModel.instanceCadPart.transform);
                    foreach (LevelMem levelMem in linkLevelsList)
                        levelMem.ToAbs(worldToViewer,baseHeight);
                }
                if (THIS.linkToGridsMap.TryGetValue(entityId, out var linkGridsList))
                {
                    if (worldToViewer == null)
                        worldToViewer = THIS.project.bind3D.ConvertWorldToViewer(nodeModel.instanceCadPart.transform);
                    foreach (GridMem gridMem in linkGridsList)
                        gridMem.ToAbs(worldToViewer);
                }
            }
        }

        /// <summary>
        /// A link is any node that carries a linked part, whether or not that part is loaded; ids
        /// at or beyond the node count are reported as non-links instead of failing.
        /// </summary>
        public bool IsLink(EntityID id)
        {
            return id.IdInFactory < nodes.Length && nodes[id.IdInFactory].instanceCadPart!=null;
        }

        /// <summary>
        /// Callers must check IsLink first, because a non-link id throws
        /// ArgumentOutOfRangeException here instead of returning false.
        /// </summary>
        public bool IsLinkLoaded(EntityID id)
        {
            if(!IsLink(id))
                throw new ArgumentOutOfRangeException(nameof(id), "Not a link");
            
            return nodes[id.IdInFactory].instanceCadPart.Loaded;
        }
        
        /// <summary>
        /// Passing null returns every visible link, while true or false keeps only the links whose
        /// Loaded flag matches. A null node array yields an empty sequence, and since the query is
        /// lazy, nodes are filtered only when the result is enumerated.
        /// </summary>
        public IEnumerable<EntityID> GetAllLinks(bool? loaded)
        {
            return nodes?.Where((NodeModel node) =>
            {
                // The type test also rules out nodes with no linked part, so no separate null
                // check is needed.
                if (node?.instanceCadPart is InstanceCadPart && node.Visible)
                {
                    if (!loaded.HasValue)
                        return true;
                    return node.instanceCadPart.Loaded == loaded.Value;
                }
                return false;
            }).Select((NodeModel node) =>
            {
                // The id comes from the node's stored id, not from its array position.
                return new EntityID(EntitiesFactoryId, node.id);
            }) ?? Enumerable.Empty<EntityID>();
        }
        
        /// <summary>
        /// Returns null for an empty slot or a node without a link; an index outside the array
        /// throws.
        /// </summary>
        public InstanceCadPart GetInstanceCadPart(int idInFactory)
        {
            return nodes[idInFactory]?.instanceCadPart;
        }
        
        /// <summary>
        /// Cached totals across the root and every accessible link. They change only through
        /// UpdateCountSelected and UpdateCountPostSelected, and the paged readers below trust them
        /// to decide early exits.
        /// </summary>
        public int CountSelected { get; private set;} 
        public int CountPostSelected { get; private set;} 

        /// <summary>
        /// When true, the hide operations still update state but skip all per-part visual
        /// refreshes.
        /// </summary>
        private bool isBatchMode => treeModel.IsBatchMode;

        /// <summary>
        /// Entity 1 is the top node of this factory, so these two ask whether the whole model or
        /// anything inside it is selected.
        /// </summary>
        public bool IsSelected => EntityGetIsSelected(new EntityID(cad.dbc.EntitiesFactoryId, 1));
        public bool IsAnyChildsSelected => EntityIsAnyChildsSelected(new EntityID(cad.dbc.EntitiesFactoryId, 1));

        /// <summary>
        /// Clears selection in the root and in every accessible link, resetting both the direct
        /// bits and the hierarchy bits.
        /// </summary>
        public void unSelectAll()
        {
            DBConnection dbc = cad.dbc;
            dbc.IsSelectedStates.Reset();
            dbc.IsSelectedStates.IncRevision();
            dbc.IsSelectedStatesInHierarchy.Reset();
            // Once the cleared hierarchy carries the same revision as the cleared selection,
            // MakeSelectedStatesInInHierarchy treats the root as current and does not rebuild it.
            dbc.IsSelectedStatesInHierarchy.Revision = cad.dbc.IsSelectedStates.Revision;

            // Starts at 2 because node 1 is the model's top node, whose state lives in the root
            // connection already cleared above.
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbcChild = nodeModel.instanceCadPart.dbc;
                        // A cleared root cannot select any link's parent, so each link's inherited
                        // flag has to drop along with its own bits.
                        dbcChild.IsAnyParentSelected = false;
                        dbcChild.IsSelectedStates.Reset();
                        dbcChild.IsSelectedStates.IncRevision();
                        dbcChild.IsSelectedStatesInHierarchy.Reset();
                        dbcChild.IsSelectedStatesInHierarchy.Revision = cad.dbc.IsSelectedStates.Revision;
                    }
            }
        }

        /// <summary>
        /// Clears post-selection in the root and every accessible link; hierarchy states and
        /// selection are left unchanged.
        /// </summary>
        public void unPostSelectAll()
        {
            DBConnection dbc = cad.dbc;
            dbc.IsPostSelectedStates.Reset();
            dbc.IsPostSelectedStates.IncRevision();

            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbcChild = nodeModel.instanceCadPart.dbc;
                        dbcChild.IsPostSelectedStates.Reset();
                        dbcChild.IsPostSelectedStates.IncRevision();
                    }
            }
        }
        
        /// <summary>
        /// Adds the root's cached set-bit count to the cached counts of all accessible links. Links
        /// whose props are not accessible add nothing.
        /// </summary>
        public void UpdateCountSelected()
        {
            int count = cad.dbc.IsSelectedStates.CachedCountSetted;
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbcChild = nodeModel.instanceCadPart.dbc;
                        count += dbcChild.IsSelectedStates.CachedCountSetted;
                    }
            }
            CountSelected = count;
        }
        
        /// <summary>
        /// Same summation as UpdateCountSelected, but over the post-selected bits.
        /// </summary>
        public void UpdateCountPostSelected()
        {
            int count = cad.dbc.IsPostSelectedStates.CachedCountSetted;
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbcChild = nodeModel.instanceCadPart.dbc;
                        count += dbcChild.IsPostSelectedStates.CachedCountSetted;
                    }
            }
            CountPostSelected = count;
        }

        /// <summary>
        /// Marks a window of up to count selected entities as post-selected and returns how many
        /// were marked. currentOffset is where this factory's entries begin in a combined list, and
        /// indx is the first global position wanted.
        /// </summary>
        public int SetPostSelectedFromSelected(int currentOffset, int indx, int count)
        {
            if (CountSelected == 0)
                return 0;
            
            // A start past the end of this factory's share means nothing is marked; CountSelected
            // must already be current for this to hold.
            if (indx > currentOffset + CountSelected)
                return 0;

            // Example: with currentOffset 10 and indx 12, offset is 2, so the first two selected
            // entries in walk order are skipped before marking starts.
            int offset = indx - currentOffset;

            int size = 0;
            
            ArrayStates states = cad.dbc.IsSelectedStates;
            ArrayStates postStates = cad.dbc.IsPostSelectedStates;

            
            // Walk order: each root bit in index order, and right after it all selected bits of
            // that node's link, in ascending id order.
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                if (states.IsSet(idxInFactory))
                {
                    if (offset > 0)
                        offset--;
                    else
                    {
                        postStates.Set(idxInFactory, true);
                        // The revision is bumped on every single set so that anything comparing
                        // revisions sees the change even if the method returns early.
                        postStates.IncRevision();
                        size++;
                        if (size == count)
                            return size;
                    }
                }
                
                NodeModel nodeModel = nodes[idxInFactory];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        ArrayStates subStates = subDBC.IsSelectedStates;
                        ArrayStates subPostStates = subDBC.IsPostSelectedStates;
                        int subCount = subStates.CachedCountSetted;
                        if (subCount > 0)
                        {
                            // A link whose whole selection falls inside the skip window is passed
                            // over in one step, using its cached count instead of scanning bits.
                            if (subCount <= offset)
                            {
                                offset -= subCount;
                            }
                            else
                            {
                                // Scanning starts at bit 1, matching the 1-based entity ids; the
                                // loop stops when NextSetBit returns a negative value.
                                for (int j = subStates.NextSetBit(1); j >= 0; j = subStates.NextSetBit(j + 1))
                                {
                                    if (offset > 0)
                                        offset--;
                                    else
                                    {
                                        subPostStates.Set(j, true);
                                        subPostStates.IncRevision();
                                        size++;
                                        if (size == count)
                                            return size;
                                    }
                                }
                            }
                        }
                    }
            }
            return size;
        }
        
        /// <summary>
        /// Intersects post-selection with selection in the root and every accessible link, so
        /// anything that is no longer selected also stops being post-selected.
        /// </summary>
        public void CorrectPostSelectedFromSelected()
        {
            cad.dbc.IsPostSelectedStates.AND(cad.dbc.IsSelectedStates);
            cad.dbc.IsPostSelectedStates.IncRevision();
            
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        subDBC.IsPostSelectedStates.AND(subDBC.IsSelectedStates);
                        subDBC.IsPostSelectedStates.IncRevision();
                    }
            }
        }

        /// <summary>
        /// Appends up to count selected entity ids to buffer, starting at global position indx, and
        /// returns how many were added. It uses the same walk order, offset arithmetic and early
        /// exits as SetPostSelectedFromSelected.
        /// </summary>
        public int GetSelected(int currentOffset, List<EntityID> buffer, int indx, int count)
        {
            if (CountSelected == 0)
                return 0;
            
            if (indx > currentOffset + CountSelected)
                return 0;

            int offset = indx - currentOffset;

            int size = 0;
            
            ArrayStates states = cad.dbc.IsSelectedStates;
            int factoryId = cad.dbc.EntitiesFactoryId;

            
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                if (states.IsSet(idxInFactory))
                {
                    if (offset > 0)
                        offset--;
                    else
                    {
                        buffer.Add(new EntityID(factoryId, idxInFactory));
                        size++;
                        if (size == count)
                            return size;
                    }
                }
                
                NodeModel nodeModel = nodes[idxInFactory];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        ArrayStates subStates = subDBC.IsSelectedStates;
                        int subCount = subStates.CachedCountSetted;
                        if (subCount > 0)
                        {
                            if (subCount <= offset)
                            {
                                offset -= subCount;
                            }
                            else
                            {
                                int subFactoryId = subDBC.EntitiesFactoryId;
                                for (int j = subStates.NextSetBit(1); j >= 0; j = subStates.NextSetBit(j + 1))
                                {
                                    if (offset > 0)
                                        offset--;
                                    else
                                    {
                                        // Ids found in a link carry that link's factory id and its
                                        // local index, not the root's.
                                        buffer.Add(new EntityID(subFactoryId, j));
                                        size++;
                                        if (size == count)
                                            return size;
                                    }
                                }
                            }
                        }
                    }
            }
            return size;
        }
        
        /// <summary>
        /// Paged reader over post-selected bits. It mirrors GetSelected but compares against
        /// CountPostSelected, which UpdateCountPostSelected must have refreshed.
        /// </summary>
        public int GetPostSelected(int currentOffset, List<EntityID> buffer, int indx, int count)
        {
            if (CountPostSelected == 0)
                return 0;
            
            if (indx > currentOffset + CountPostSelected)
                return 0;

            int offset = indx - currentOffset;

            int size = 0;
            
            ArrayStates states = cad.dbc.IsPostSelectedStates;
            int factoryId = cad.dbc.EntitiesFactoryId;

            
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                if (states.IsSet(idxInFactory))
                {
                    if (offset > 0)
                        offset--;
                    else
                    {
                        buffer.Add(new EntityID(factoryId, idxInFactory));
                        size++;
                        if (size == count)
                            return size;
                    }
                }
                
                NodeModel nodeModel = nodes[idxInFactory];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        ArrayStates subStates = subDBC.IsPostSelectedStates;
                        int subCount = subStates.CachedCountSetted;
                        if (subCount > 0)
                        {
                            if (subCount <= offset)
                            {
                                offset -= subCount;
                            }
                            else
                            {
                                int subFactoryId = subDBC.EntitiesFactoryId;
                                for (int j = subStates.NextSetBit(1); j >= 0; j = subStates.NextSetBit(j + 1))
                                {
                                    if (offset > 0)
                                        offset--;
                                    else
                                    {
                                        buffer.Add(new EntityID(subFactoryId, j));
                                        size++;
                                        if (size == count)
                                            return size;
                                    }
                                }
                            }
                        }
                    }
            }
            return size;
        }

        /// <summary>
        /// Appends every entity that is selected but not post-selected, with no paging, and returns
        /// how many it added. Existing buffer contents are kept.
        /// </summary>
        public int GetAllSelectedAndNotPostSelected(List<EntityID> buffer)
        {
            if (CountSelected == 0)
                return 0;
            int size = 0;
            int factoryId = cad.dbc.EntitiesFactoryId;
            
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                if (cad.dbc.IsSelectedStates.IsSet(idxInFactory) && !cad.dbc.IsPostSelectedStates.IsSet(idxInFactory))
                {
                        buffer.Add(new EntityID(factoryId, idxInFactory));
                        size++;
                }
                
                NodeModel nodeModel = nodes[idxInFactory];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        // A pooled scratch array is filled with NOT post-selected AND selected, so
                        // the link's real state arrays stay untouched.
                        ArrayStates tempStates = subDBC.poolArrayStates.Get();
                        tempStates.Set(subDBC.IsPostSelectedStates);
                        tempStates.Invert();
                        tempStates.AND(subDBC.IsSelectedStates);
                        
                        
                        if (tempStates.CountSetted > 0)
                        {
                            int subFactoryId = subDBC.EntitiesFactoryId;
                            for (int j = tempStates.NextSetBit(1); j >= 0; j = tempStates.NextSetBit(j + 1))
                            {
                                buffer.Add(new EntityID(subFactoryId, j));
                                size++;
                            }
                        }
                        // The scratch array goes back to the same link's pool on every path
                        // through this branch.
                        subDBC.poolArrayStates.Put(tempStates);
                    }
            }
            
            return size;
        }
        
        /// <summary>
        /// Paged like GetSelected, but for each selected entity it appends its whole path to buffer
        /// and records in index the buffer position where that path begins. Example: two paths of
        /// lengths 3 and 2 give index entries 0 and 3, assuming buffer started empty.
        /// </summary>
        public int GetPathSelected(int currentOffset, List<int> index, List<EntityID> buffer, int indx, int count)
        {
            if (CountSelected == 0)
                return 0;
            
            if (indx > currentOffset + CountSelected)
                return 0;

            int offset = indx - currentOffset;

            int size = 0;
            
            ArrayStates states = cad.dbc.IsSelectedStates;
            int factoryId = cad.dbc.EntitiesFactoryId;
            
            for (int i = nodes.Length, idxInFactory = 1; idxInFactory < i; idxInFactory++)
            {
                if (states.IsSet(idxInFactory))
                {
                    if (offset > 0)
                        offset--;
                    else
                    {
                        List<EntityID> path = cad.dbc.EntityPath(new EntityID(factoryId, idxInFactory));
                        // The start position is recorded before AddRange, so it points at the
                        // first element of the new path.
                        index.Add(buffer.Count);
                        buffer.AddRange(path);
                        size++;
                        if (size == count)
                            return size;
                    }
                }
                
                NodeModel nodeModel = nodes[idxInFactory];
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection subDBC = nodeModel.instanceCadPart.dbc;
                        int subCount = subDBC.IsSelectedStates.CachedCountSetted;
                        if (subCount > 0)
                        {
                            if (subCount <= offset)
                            {
                                offset -= subCount;
                            }
                            else
                            {
                                // The path to the link node in the root hierarchy serves as the
                                // prefix the link connection builds on for its own entities.
                                List<EntityID> path = cad.dbc.EntityPath(new EntityID(factoryId, idxInFactory));
                                // offset and size are passed by reference, so skipping and
                                // counting carry on across the link's entities.
                                subDBC.GetPathSelected(path,index,buffer, ref offset, ref size, count);
                            }

                            // The link may have filled the window, so the limit is rechecked here
                            // rather than inside the link loop.
                            if (size == count)
                                return size;
                        }
                    }
            }
            return size;
        }

        /// <summary>
        /// Bumping revisions makes the next MakeSelectedStatesInInHierarchy see stale hierarchy
        /// states in the root and in each link.
        /// </summary>
        public void InvalidSelectedStatesInInHierarchy()
        {
            cad.dbc.IsSelectedStates.IncRevision();

            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];
                if(nodeModel!=null&&nodeModel.instanceCadPart!=null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.IsSelectedStates.IncRevision();
                    }
            }
        }

        /// <summary>
        /// Rebuilds the inherited (hierarchy) selection states, first for the root and then for
        /// each accessible link. The root has to come first, because each link's inherited parent
        /// flag is read from the root's result.
        /// </summary>
        public void MakeSelectedStatesInInHierarchy()
        {
            DBConnection dbc = cad.dbc;
            
            // The root's work and the parent-flag pass run only when the selection revision has
            // moved past the one the hierarchy was built from.
            if (dbc.IsSelectedStatesInHierarchy.Revision != dbc.IsSelectedStates.Revision)
            {
                // 0) Первый вызов MakeSelectedStatesInInHierarchy вычислит доступную ему иерархию
                dbc.MakeSelectedStatesInHierarchy();

                // 1) Сообщить другим моделям об их положении в иерархии
                for (int i = 2; i < nodes.Length; i++)
                {
                    NodeModel nodeModel = nodes[i];
                    if(nodeModel!=null&&nodeModel.instanceCadPart!=null)
                        if (nodeModel.instanceCadPart.AccessibleProps)
                        {
                            // The link node's own id is looked up in the root hierarchy, so a
                            // selected ancestor in the root makes every entity in the link count
                            // as under a selected parent.
                            bool requestParentSelected = dbc.IsSelectedStatesInHierarchy.IsSet(nodeModel.id);
                            if (nodeModel.instanceCadPart.dbc.IsAnyParentSelected != requestParentSelected)
                            {
                                nodeModel.instanceCadPart.dbc.IsAnyParentSelected = requestParentSelected;
                                // The link's revision is bumped only when its flag actually
                                // changes, so links whose parent state is unchanged are not marked
                                // stale.
                                nodeModel.instanceCadPart.dbc.IsSelectedStates.IncRevision();
                            }
                        }
                }
            }

            // 2) Вызов MakeSelectedStatesInInHierarchy для остальных моделей, их настройка
            for (int i = 2; i < nodes.Length; i++)
            {
                // Step 2 runs even when the root was current, so links invalidated on their own
                // still get rebuilt.
                NodeModel nodeModel = nodes[i];

                if (nodeModel != null && nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                        nodeModel.instanceCadPart.dbc.MakeSelectedStatesInHierarchy();
            }
        }

        /// <summary>
        /// Returns true when every selected entity in the root and in every accessible link is also
        /// hidden, including when nothing is selected at all.
        /// </summary>
        public bool IsAllSelectedAreHidden()
        {
            DBConnection dbc = cad.dbc;
            if (dbc.IsSelectedStates.CachedCountSetted > 0 &&
                !dbc.IsSelectedStates.IsAllSettedAreOther(dbc.IsHiddenStates, 1, nodes.Length))
                return false;

            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];

                if (nodeModel != null && nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbcChild = nodeModel.instanceCadPart.dbc;
                        // Links are checked over their own array size, starting at 1, while the
                        // root is checked over 1 up to the node count.
                        if (dbcChild.IsSelectedStates.CachedCountSetted > 0 && !dbcChild.IsSelectedStates.IsAllSettedAreOther(dbcChild.IsHiddenStates, 1, dbcChild.IsSelectedStates.Count))
                            return false;
                    }
            }

            return true;
        }
        
        /// <summary>
        /// Refreshes selection highlighting per linked node: the part-level highlight follows the
        /// root hierarchy, and object-level highlight runs only when the link's selection revision
        /// differs from the one stored on the node.
        /// </summary>
        public void updateVisualSelected()
        {
            DBConnection dbc = cad.dbc;

            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];

                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    // Part-level highlight is refreshed for every linked node, even when its props
                    // are not accessible.
                    if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                        THIS.setPartAllSelected(nodeModel.instanceCadPart);
                    else
                        THIS.updatePartSelected(nodeModel.instanceCadPart, false);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        // The revision stored on the node acts as a cache key, so links whose
                        // selection did not change skip the object-level refresh.
                        if (nodeModel.IsSelectedStatesRevizion != nodeModel.instanceCadPart.dbc.IsSelectedStates.Revision)
                        {
                            nodeModel.IsSelectedStatesRevizion = nodeModel.instanceCadPart.dbc.IsSelectedStates.Revision;

                            if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                                THIS.setObjectsAllSelected(nodeModel.instanceCadPart);
                            else
                                THIS.updateObjectsSelected(nodeModel.instanceCadPart);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes combined selected-and-hidden inherited flags to every linked node and refreshes
        /// its objects unconditionally.
        /// </summary>
        public void updateObjectsAllHideRequireSelect()
        {
            DBConnection dbc = cad.dbc;

            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel nodeModel = nodes[i];

                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    THIS.updatePartAllHideRequireSelect(nodeModel.instanceCadPart, dbc.IsSelectedStatesInHierarchy.IsSet(i),
                        dbc.IsHiddenStatesInHierarchy.IsSet(i));

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        // Storing the current revision here means the next updateVisualSelected
                        // call skips this link until its selection changes again.
                        nodeModel.IsSelectedStatesRevizion = nodeModel.instanceCadPart.dbc.IsSelectedStates.Revision;
                        THIS.updateObjectsAllHideRequireSelect(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        public int EntitiesFactoryId => cad.dbc.EntitiesFactoryId;

        public ralveto.db.HierarchyNodeType EntityNodeType(EntityID entity)
        {
            return cad.dbc.EntityNodeType(entity);
        }

        /// <summary>
        /// Reports whether all visible direct children and link roots of an entity share one
        /// non-zero node type, which goes to nodeType. Returns false for an invisible node, for a
        /// child of type 0, on the first mismatch, or when nothing is found.
        /// </summary>
        public bool EntityChildrenNodeTypeTheSame(EntityID entity, out HierarchyNodeType nodeType)
        {
            nodeType = 0;
            NodeModel nodeModel = nodes[entity.IdInFactory];
            if (nodeModel.Invisible)
                return false;
            bool result = false;
            
            // Nodes are stored in nested-set order: a node's descendants occupy ids id+1 through
            // right_id, and its direct children among them are those whose parent_id equals id.
            if (nodeModel.id < nodeModel.right_id)
            {
                bool first = true;
                for (int i = nodeModel.id + 1; i <= nodeModel.right_id; i++)
                {
                    if (nodes[i].parent_id == nodeModel.id && !nodes[i].Invisible)
                    {
                        if (first)
                        {
                            first = false;
                            nodeType = cad.dbc.EntityNodeType(new EntityID(EntitiesFactoryId, i));
                            // A type of 0 counts as unknown, so the answer is false instead of
                            // matching on it.
                            if (nodeType == 0)
                                return false;
                        }
                        else
                        {
                            if (nodeType != cad.dbc.EntityNodeType(new EntityID(EntitiesFactoryId, i)))
                                return false;                
                        }
                    }
                }

                // first stays true when no visible direct child was seen, and then the tree part
                // adds nothing to the result.
                if (!first)
                {
                    result = true;
                }
            }

            if (nodeModel.instanceCadPart != null)
                if (nodeModel.instanceCadPart.AccessibleProps)
                {
                    // Root entities of an accessible link count as children of the link node and
                    // are typed by the link's own connection.
                    int count = nodeModel.roots.Count;
                    if (count > 0)
                    {
                        bool first = true;
                        for (int i = 0; i < count; i++)
                        {
                            EntityID r = nodeModel.roots[i];
                            if (first)
                            {
                                first = false;
                                nodeType = nodeModel.instanceCadPart.dbc.EntityNodeType(r);
                                if (nodeType == 0)
                                    return false;
                            }
                            else
                            {
                                if (nodeType != nodeModel.instanceCadPart.dbc.EntityNodeType(r))
                                    return false;
                            }
                        }

                        result = true;
                    }
                }

            return result;
        }

        /// <summary>
        /// Yields the visible direct children in the root tree first, then the link's root entities
        /// if this node holds an accessible link.
        /// </summary>
        public IEnumerable<EntityID> EntityChildren(EntityID entity)
        {
            NodeModel nodeModel = nodes[entity.IdInFactory];
            if (nodeModel.Invisible)
                yield break;
            
            if (nodeModel.id < nodeModel.right_id)
            {
                for (int i = nodeModel.id + 1; i <= nodeModel.right_id; i++)
                {
                    if (nodes[i].parent_id == nodeModel.id && !nodes[i].Invisible)
                        yield return new EntityID(EntitiesFactoryId, i);
                }
            }

            
            // Link roots are returned as stored and carry the link's factory id.
            if (nodeModel.instanceCadPart != null)
                if (nodeModel.instanceCadPart.AccessibleProps)
                    foreach (EntityID id in nodeModel.roots)
                        yield return id;
        }

        /// <summary>
        /// Link roots are checked first, and tree children count only when their Visible flag is
        /// set.
        /// </summary>
        public bool EntityHasChildren(EntityID entity)
        {
            NodeModel nodeModel = nodes[entity.IdInFactory];
            if (nodeModel.Invisible)
                return false;
            
            if (nodeModel != null)
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                        if (nodeModel.roots.Count > 0)
                            return true;

            for (int i = nodeModel.id + 1; i <= nodeModel.right_id; i++)
            {
                if (nodes[i].parent_id == nodeModel.id && nodes[i].Visible)
                    return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Returns the number of link roots plus the visible direct children. Example: a node with
        /// 2 link roots and 3 visible direct children returns 5.
        /// </summary>
        public int EntityCountChildren(EntityID entity)
        {
            NodeModel nodeModel = nodes[entity.IdInFactory];
            if (nodeModel.Invisible)
                return 0;
            int result = 0;
            if (nodeModel != null)
                if (nodeModel.instanceCadPart != null)
                    if (nodeModel.instanceCadPart.AccessibleProps)
                        result = nodeModel.roots.Count;

            for (int i = nodeModel.id + 1; i <= nodeModel.right_id; i++)
            {
                if (nodes[i].parent_id == nodeModel.id&&nodes[i].Visible)
                    result++;
            }
            
            return result;
        }
        
        /// <summary>
        /// True only when the node's linked part is a point-cloud part; an empty slot gives false.
        /// </summary>
        public bool IsPCloud(EntityID entity)
        {
            return nodes[entity.IdInFactory]?.instanceCadPart is InstanceCadPartPointCloud;
        }

        public EntityID EntityParent(EntityID entity)
        {
            return cad.dbc.EntityParent(entity);
        }

        public List<EntityID> EntityPath(EntityID entity)
        {
            return cad.dbc.EntityPath(entity);
        }

        /// <summary>
        /// Per-entity selection, post-selection and path queries are routed to the root connection,
        /// which resolves ids in its own factory.
        /// </summary>
        public void EntitySetIsSelected(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsSelected(entity, value);
        }

        public bool EntityGetIsSelected(EntityID entity)
        {
            return cad.dbc.EntityGetIsSelected(entity);
        }

        public bool EntityGetIsSelectedInHierarchy(EntityID entity)
        {
            return cad.dbc.EntityGetIsSelectedInHierarchy(entity);
        }
        
        public void EntitySetIsPostSelected(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsPostSelected(entity, value);
        }

        public bool EntityGetIsPostSelected(EntityID entity)
        {
            return cad.dbc.EntityGetIsPostSelected(entity);
        }

        /// <summary>
        /// True if any root bit among the node's descendants is set, or if any accessible link in
        /// the node's subtree, the node itself included, has a selected entity.
        /// </summary>
        public bool EntityIsAnyChildsSelected(EntityID entity)
        {
            NodeModel nodeModel = nodes[entity.IdInFactory];
            // The range ends at right_id + 1, so it covers exactly the descendant ids. Example: a
            // node with id 5 and right_id 9 checks bits 6 through 9.
            if (cad.dbc.IsSelectedStates.CachedCountSetted > 0 &&
                cad.dbc.IsSelectedStates.IsAnySet(nodeModel.id + 1, nodeModel.right_id + 1))
                return true;
            // Scans from id rather than id+1, so a link held by the node itself is included.
            for (int i = nodeModel.id; i <= nodeModel.right_id; i++)
            {
                NodeModel nodeModel2 = nodes[i];

                if (nodeModel2 != null && nodeModel2.instanceCadPart != null)
                    if (nodeModel2.instanceCadPart.AccessibleProps)
                        if (nodeModel2.instanceCadPart.dbc.IsSelectedStates.CachedCountSetted > 0)
                            return true;
            }
            return false;
        }

        /// <summary>
        /// Starts from the root connection's count, then adds, for each accessible link in the
        /// subtree, its selected roots plus each root's selected descendants.
        /// </summary>
        public int EntityGetAllSelectedChildrenCount(EntityID entity)
        {
            int result = cad.dbc.EntityGetAllSelectedChildrenCount(entity);
            NodeModel nodeModel = nodes[entity.IdInFactory];
            for (int i = nodeModel.id; i <= nodeModel.right_id; i++)
            {
                NodeModel nodeModel2 = nodes[i];

                if (nodeModel2 != null && nodeModel2.instanceCadPart != null)
                    if (nodeModel2.instanceCadPart.AccessibleProps)
                    {
                        DBConnection dbc = nodeModel2.instanceCadPart.dbc;
                        foreach (EntityID root in nodeModel2.roots)
                        {
                            if (dbc.EntityGetIsSelected(root))
                                result++;
                            result += dbc.EntityGetAllSelectedChildrenCount(root);
                        }
                    }
            }

            return result;
        }

        /// <summary>
        /// Yields direct children that are selected or have selected descendants, then the link
        /// roots with the same property.
        /// </summary>
        public IEnumerable<EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(EntityID entity)
        {
            NodeModel nodeModel = nodes[entity.IdInFactory];

            // The cheap bit-range test decides whether the per-child scan is worth doing at all.
            if (cad.dbc.IsSelectedStates.CachedCountSetted > 0 &&
                cad.dbc.IsSelectedStates.IsAnySet(nodeModel.id + 1, nodeModel.right_id + 1))
            {
                for (int i = nodeModel.id + 1; i <= nodeModel.right_id; i++)
                {
                    if (nodes[i].parent_id == nodeModel.id && (EntityGetIsSelected(new EntityID(EntitiesFactoryId, i)) || EntityIsAnyChildsSelected(new EntityID(EntitiesFactoryId, i))))
                        yield return new EntityID(EntitiesFactoryId, i);
                }
            }

            if (nodeModel.instanceCadPart != null)
                if (nodeModel.instanceCadPart.AccessibleProps)
                    if (nodeModel.instanceCadPart.dbc.IsSelectedStates.CachedCountSetted > 0)
                    {
                        DBConnection dbc = nodeModel.instanceCadPart.dbc;
                        foreach (EntityID root in nodeModel.roots)
                        {
                            if (dbc.EntityGetIsSelected(root) || dbc.EntityIsAnyChildsSelected(root))
                                yield return root;
                        }
                    }
        }

        /// <summary>
        /// Recomputes hidden states in the root, then hands each linked node whether the root
        /// hierarchy hides it, so the link can hide everything inside it.
        /// </summary>
        public void EntitiesHiden(bool isParentHidden)
        {
            // The root has no parent above it, so it always starts from not hidden.
            cad.dbc.EntitiesHiden(false);
            foreach (NodeModel nodeModel in nodes)
            {
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    // The flag passed down is taken per node from the root's hierarchy result.
                    isParentHidden = cad.dbc.IsHiddenStatesInHierarchy.IsSet(nodeModel.id);
                    if (!isBatchMode)
                        THIS.updatePartHide(nodeModel.instanceCadPart, isParentHidden);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.EntitiesHiden(isParentHidden);
                        if (!isBatchMode)
                            THIS.updateObjectsHide(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        /// <summary>
        /// Returns without doing anything when neither the top node nor anything below it is
        /// selected.
        /// </summary>
        public void EntitiesSelectedHide(bool isParentHidden)
        {
            // Both checks use entity 1, so they cover the whole model.
            if (!IsSelected && !IsAnyChildsSelected)
                return;
            cad.dbc.EntitiesSelectedHide(false);
            foreach (NodeModel nodeModel in nodes)
            {
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    isParentHidden = cad.dbc.IsHiddenStatesInHierarchy.IsSet(nodeModel.id);
                    if (!isBatchMode)
                        THIS.updatePartHide(nodeModel.instanceCadPart, isParentHidden);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.EntitiesSelectedHide(isParentHidden);
                        if (!isBatchMode)
                            THIS.updateObjectsHide(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        /// <summary>
        /// Same propagation as EntitiesSelectedHide, but it unhides selected entities in the root
        /// and in each accessible link.
        /// </summary>
        public void EntitiesSelectedUnhide(bool isParentHidden)
        {
            if (!IsSelected && !IsAnyChildsSelected)
                return;
            cad.dbc.EntitiesSelectedUnhide(false);
            foreach (NodeModel nodeModel in nodes)
            {
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    isParentHidden = cad.dbc.IsHiddenStatesInHierarchy.IsSet(nodeModel.id);
                    if (!isBatchMode)
                        THIS.updatePartHide(nodeModel.instanceCadPart, isParentHidden);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.EntitiesSelectedUnhide(isParentHidden);
                        if (!isBatchMode)
                            THIS.updateObjectsHide(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        /// <summary>
        /// Hides everything outside the selection: top-level branches with no selected node and no
        /// selected descendant are hidden as a whole, then the result is spread and pushed into
        /// each link.
        /// </summary>
        public void EntitiesSelectedIsolate(bool isParentHidden)
        {
            // Этот список будет скрытым
            DBConnection dbc = cad.dbc;
            dbc.IsHiddenStates.Reset();

            //Выставить Isolate на невыбранных верхнего уровня
            int count = dbc.IsHiddenStates.Count;
            // i advances by hand because a hidden branch jumps over its whole subtree.
            for (int i = 1; i < count;)
            {
                NodeModel nodeModel = nodes[i];
                if (nodeModel != null)
                {
                    if (!dbc.IsSelectedStatesInHierarchy.IsSet(i) &&
                        !EntityIsAnyChildsSelected(new EntityID(dbc.EntitiesFactoryId, i)))
                    {
                        dbc.IsHiddenStates.Set(i, true);
                        // Example: hiding node 3 with right_id 7 makes the next check node 8,
                        // since nodes 4 to 7 are covered once the hidden state is spread through
                        // the hierarchy.
                        i = nodeModel.right_id + 1;
                        continue;
                    }
                }

                i++;
            }

            //Вроде бы достаточно первого уровня
            dbc.MakeHiddenStatesInHierarchy();

            // Unlike hide and unhide, this pass updates visuals whether or not batch mode is
            // active, and also updates transparency.
            foreach (NodeModel nodeModel in nodes)
            {
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    isParentHidden = dbc.IsHiddenStatesInHierarchy.IsSet(nodeModel.id);

                    // Each part gets its inherited hidden flag from the root hierarchy computed
                    // just above.
                    THIS.updatePartHideAndTransparency(nodeModel.instanceCadPart, isParentHidden);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.EntitiesSelectedIsolate(isParentHidden);
                        THIS.updateObjectsHideAndTransparency(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        /// <summary>
        /// Unhides everything in the root and in every accessible link, and resets part-level
        /// hiding to not hidden.
        /// </summary>
        public void EntitiesUnhideAll()
        {
            cad.dbc.EntitiesUnhideAll();
            foreach (NodeModel nodeModel in nodes)
            {
                if (nodeModel != null && nodeModel.instanceCadPart != null)
                {
                    if (!isBatchMode)
                        THIS.updatePartHide(nodeModel.instanceCadPart, false);

                    if (nodeModel.instanceCadPart.AccessibleProps)
                    {
                        nodeModel.instanceCadPart.dbc.EntitiesUnhideAll();
                        if (!isBatchMode)
                            THIS.updateObjectsHide(nodeModel.instanceCadPart);
                    }
                }
            }
        }

        /// <summary>
        /// Only the root connection's state changes; links and visuals are updated when one of the
        /// bulk hide methods runs.
        /// </summary>
        public void EntitySetIsHidden(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsHidden(entity, value);
        }
    }
}
