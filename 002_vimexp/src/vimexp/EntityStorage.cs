/*
 * Writes an exported model's entity tree and attribute values into a new SQLite file, doing all
 * database work on one long-running worker task fed by a locked queue of deferred actions. Most
 * public Add* calls and DoneEntity wrap their data in pooled or one-off actions and enqueue them,
 * while StartEntity hands out ids on the caller's thread. The worker runs the actions in queue
 * order inside a single transaction. Done or DisposeAsync queues a marker that ends the loop; the
 * worker then commits and, unless cancelled or empty, runs up to three post-processing passes
 * (common properties, names, table splitting) and a VACUUM. RightIdFixer can instead renumber the
 * hierarchy in depth-first order before disposal, and AttributeValuesCopier lets an instance
 * entity reuse a source entity's stored attribute rows through an in-SQL copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Ifc;
using LocResources;
using SQLite;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using vim;
using vimexp;

namespace vimexp
{
    /// <summary>
    /// An instance is single-use: its worker starts in the constructor and its connection is closed
    /// when the worker ends, so every Add* call must come before Done or a dispose call.
    /// </summary>
    public class EntityStorage : StorageBase
    {
        /// <summary>
        /// Null until EnableAttributeValuesCopier is called; CopyEntityProperties and
        /// DropAttributeValuesCopierCache need it set, and the worker disposes and clears it once
        /// its task loop ends.
        /// </summary>
        AttributeValuesCopier _attribValuesCopier;

        public ralveto.db.AttribBase TempAttrib { get; } = new ralveto.db.AttribBase();

        /// <summary>
        /// These row objects are reused for every insert of their kind instead of allocating one
        /// per row; they are filled and inserted by code running on the worker, one insert at a
        /// time, and each insert's assigned id is read back before the object is reused.
        /// </summary>
        private readonly ValueString ValueString = new ValueString();
        private readonly ValueBlob ValueBlob = new ValueBlob();
        private readonly EntityAttribValue EntityAttribValue = new EntityAttribValue();
        private readonly Hierarhy Hierarchy = new Hierarhy();

        public const string FileExtension = "db";

        SQLiteConnection dbc;

        /// <summary>
        /// Cache from attribute descriptor to its Attrib row id, compared through
        /// AttribEqualityComparer, so each distinct descriptor is inserted once and later uses get
        /// the cached id. Attrib rows inserted directly by the post-processing passes do not go
        /// through it.
        /// </summary>
        private readonly Dictionary<AttribBase, int> storedAttribs = new Dictionary<AttribBase, int>(AttribEqualityComparerInst);
        /// <summary>
        /// Maps a string's 64-bit hash to the Value row first stored for it, so repeated strings
        /// share one row; on a collision the new string gets its own row but the map keeps the
        /// first id.
        /// </summary>
        private readonly Dictionary<long, int> stringValueHash = new Dictionary<long, int>();
        /// <summary>
        /// Ids of entities started but not yet finished; the top is the innermost open entity and
        /// is the default parent in DoneEntity. StartEntity and DoneEntity push and pop it on the
        /// caller's thread.
        /// </summary>
        private readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);
        /// <summary>
        /// Pending actions for the worker, guarded by _lock; EnqueueTask pulses _lock after each
        /// add so a waiting worker wakes.
        /// </summary>
        private readonly Queue<IDeferredAction> tasks = new Queue<IDeferredAction>(1000);
        private readonly object _lock = new object();

        /// <summary>
        /// When false, ApplyPostProcessing skips CommonPropertiesGenerator; the name and splitting
        /// passes still run.
        /// </summary>
        public bool NeedGenerateCommonProperties { get; set; } = true;

        /// <summary>
        /// Cancelled by CancelDisposeAsync, or by DisposeAsync either directly or through the
        /// caller's token; the worker stops taking actions once it is set.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The object actually serialized for VimedTreeNode values; the node's fields are copied
        /// into it first.
        /// </summary>
        private readonly VimedTreeNode _tempVtn = new VimedTreeNode();

        HashSet<string> dbg_scene_atids = new HashSet<string>();

        /// <summary>
        /// Raised with (entity id, new row id) after each single EntityAttribValue insert;
        /// AttributeValuesCopier subscribes its cache to learn where each entity's rows start and
        /// end. Rows added by the copier's bulk SQL do not raise it.
        /// </summary>
        private event Action<int, int> OnEavAdded;

        /// <summary>
        /// Runs once before the type is first used, so the shared attribute descriptors carry
        /// localized display names before any instance stores them.
        /// </summary>
        static EntityStorage()
        {
            SetupLocalizedAttributes();
        }

        /// <summary>
        /// Used by storedAttribs: hashes on AttribBase.Hash and compares with AttribBase.equals, so
        /// two separate descriptor objects that equals accepts share one cache entry.
        /// </summary>
        class AttribEqualityComparer : IEqualityComparer<AttribBase>
        {
            public bool Equals(AttribBase left, AttribBase right) { return left.equals(right); }
            public int GetHashCode(AttribBase obj) { return obj.Hash.GetHashCode(); }
        }

        static readonly AttribEqualityComparer AttribEqualityComparerInst = new AttribEqualityComparer();

        /// <summary>
        /// Base for actions recycled through ActionPool: Invoke runs Execute and then hands the
        /// instance back to its pool, so an action is enqueued once and not touched by the caller
        /// afterwards. The self-referencing type parameter gives each concrete action type its own
        /// pool.
        /// </summary>
        private abstract class PooledAction<TConcreteAction> : IDeferredAction
            where TConcreteAction : PooledAction<TConcreteAction>, new()
        {
            protected abstract void Execute(EntityStorage exerciser);
            public void Invoke(EntityStorage exerciser)
            {
                Execute(exerciser);
                // Release comes after Execute so the instance cannot be handed out again while its
                // data is still being written.
                Release();
            }
            public static TConcreteAction Acquire()
            {
                return ActionPool<TConcreteAction>.Acquire();
            }
            private void Release()
            {
                ActionPool<TConcreteAction>.Release((TConcreteAction)this);
            }
        }

        /// <summary>
        /// Holds one attribute value bound for an entity until the worker stores it. Reset copies
        /// the descriptor into the action's own AttribBase, so the caller can change or reuse its
        /// descriptor as soon as AddAttribute returns.
        /// </summary>
        private abstract class AddAttributeAction<TAttribDataType, TConcreteAction> : PooledAction<TConcreteAction>
            where TConcreteAction : PooledAction<TConcreteAction>, new()
        {
            protected readonly AttribBase _attrib = new AttribBase();
            protected int     _itemId;
            protected TAttribDataType _value;

            public void Reset(AttribBase attrib, int itemId, TAttribDataType value)
            {
                _attrib.CopyFrom(attrib);
                _itemId = itemId;
                _value = value;
            }

            protected override void Execute(EntityStorage exerciser)
            {
                AddAttribValueImpl(exerciser);
                Cleanup();
            }

            protected abstract void AddAttribValueImpl(EntityStorage exerciser);

            /// <summary>
            /// Drops the string and value references before the action goes back to the pool, so
            /// pooled actions do not keep them alive; the remaining fields are overwritten by the
            /// next Reset.
            /// </summary>
            private void Cleanup()
            {
                _attrib.category_name = null;
                _attrib.category_display_name = null;
                _attrib.name = null;
                _attrib.display_name = null;
                _value = default(TAttribDataType);
            }
        }
        /// <summary>
        /// Each concrete action only selects the AddEntityAttribute overload for its value type;
        /// the double overload also applies unit rescaling.
        /// </summary>
        private sealed class AddLongAttributeAction : AddAttributeAction<long, AddLongAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }
        private sealed class AddDoubleAttributeAction : AddAttributeAction<double, AddDoubleAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }
        private sealed class AddStringAttributeAction : AddAttributeAction<string, AddStringAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }
        private sealed class AddBlobAttributeAction : AddAttributeAction<byte[], AddBlobAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }
        /// <summary>
        /// Created per call rather than pooled; Invoke resolves the attribute id, serializes the
        /// node through AddEntityAttribValue and then drops its reference to the node.
        /// </summary>
        private sealed class AddVTNAttributeAction : IDeferredAction
        {
            readonly AttribBase _attrib = new AttribBase();
            int     _itemId;
            VimedTreeNode _value;

            public void Reset(AttribBase attrib, int itemId, VimedTreeNode value)
            {
                _attrib.CopyFrom(attrib);
                _itemId = itemId;
                _value = value;
            }

            public void Invoke(EntityStorage exerciser)
            {
                exerciser.AddAttribute(_attrib, out int attribId);
                exerciser.AddEntityAttribValue(_itemId, attribId, _value);
                _value = null;
            }
        }

        /// <summary>
        /// Wraps an arbitrary delegate so work such as the Done marker, level/grid and phase
        /// inserts and RightIdFixer's rebuild runs on the worker in queue order; allocated per use,
        /// not pooled.
        /// </summary>
        private sealed class DeferredAction : IDeferredAction
        {
            private readonly Action _action;
            public static DeferredAction Create(Action action)
            {
                return new DeferredAction(action);
            }
            private DeferredAction(Action action)
            {
                this._action = action;
            }
            public void Invoke(EntityStorage exerciser)
            {
                _action.Invoke();
            }
        }

        /// <summary>
        /// Writes one Hierarhy row (id, parent, right) through the storage's shared Hierarchy
        /// object on the worker.
        /// </summary>
        private sealed class AddHierarchyItemAction : PooledAction<AddHierarchyItemAction>
        {
            private int _id;
            private int _parent;
            private int _rightId;
            public void Reset(int id, int parent, int rightId)
            {
                _id = id;
                _parent = parent;
                _rightId = rightId;
            }
            protected override void Execute(EntityStorage exerciser)
            {
                var ht = exerciser.Hierarchy;
                ht.id = _id;
                ht.parent = _parent;
                ht.right = _rightId;
                exerciser.dbc.Insert(ht);
            }
        }

        /// <summary>
        /// Private: instances come from Create, which first builds a fresh database. The worker
        /// starts here, before the instance is returned, and waits on the empty queue until actions
        /// arrive.
        /// </summary>
        private EntityStorage(string dbFilePath, SQLiteConnection dbc)
        {
            this.dbc = dbc;
            FilePath = dbFilePath;

            // work thread starts here
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            // LongRunning hints the default scheduler to give ThreadWork its own thread, since it
            // blocks for the storage's whole lifetime.
            threadWorkTask = Task.Factory.StartNew(() => { ThreadWork(cancellationToken); }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Each overload resolves or inserts the Attrib row first and then stores the value against
        /// that id, so a value row never refers to an attribute that has no descriptor row yet.
        /// </summary>
        private void AddEntityAttribute(int itemId, AttribBase attrib, long value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, string value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, double value)
        {
            AddAttribute(attrib, out int attribId);
            // Rescaling applies only after EnableRescaleDoubleValues turned it on; the Attrib row
            // is stored the same either way.
            if (_needDoubleRescale)
            {
                value = RescaleDoubleValue(attrib, value);
            }
            AddEntityAttribValue(itemId, attribId, value);
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, byte[] value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        /// <summary>
        /// Call it before the source entity's attributes are stored: the copier's cache only sees
        /// rows added after it subscribes to OnEavAdded. It also has to precede
        /// CopyEntityProperties and DropAttributeValuesCopierCache.
        /// </summary>
        public void EnableAttributeValuesCopier()
        {
            _attribValuesCopier = new AttributeValuesCopier(this);
        }

        /// <summary>
        /// The copy runs in queue order, so every attribute of the source queued before this call
        /// is already stored when it executes.
        /// </summary>
        public void CopyEntityProperties(int instanceEntityId, int sourceEntityId)
        {
            EnqueueTask(AttributeValuesCopier.CopyAction.Acquire(instanceEntityId, sourceEntityId));
        }

        /// <summary>
        /// The cache clear is queued so it happens after every earlier insert and copy. If the
        /// copier was never enabled this throws right here.
        /// </summary>
        public void DropAttributeValuesCopierCache()
        {
            EnqueueTask(_attribValuesCopier.CacheDropActionInstance);
        }

        internal static int DbgNumInstances { get; private set; } = 0;

        /// <summary>
        /// Clears static debug state shared by all instances: the live-instance counter and the set
        /// StorePathAndEvvirelId uses to spot repeated evvirel ids.
        /// </summary>
        internal static void Reset()
        {
            DbgNumInstances = 0;

            dbgClearEvvirelIdMap();
        }

        /// <summary>
        /// The file gets a random 32-hex-digit name (a GUID in "N" format) with the .db extension,
        /// so each call in one directory gets a distinct file.
        /// </summary>
        public static EntityStorage CreateInDirectory(string directory)
        {
            string filename = Path.ChangeExtension(System.Guid.NewGuid().ToString("N"), FileExtension); //<- Generate PropertyDbFileName (random GUID)!!!
            return EntityStorage.Create(Path.Combine(directory, filename));
        }

        /// <summary>
        /// Increments the debug instance count, deletes any file already at dbPath, builds the
        /// schema and starts the worker; if CreateDB throws, no instance or worker is created.
        /// </summary>
        public static EntityStorage Create(string dbPath)
        {
            DbgNumInstances++;

            var dbc = EntityStorage.CreateDB(dbPath);
            var ret = new EntityStorage(dbPath, dbc);
            return ret;
        }

        /// <summary>
        /// Stops the worker without draining the queue: actions still queued are dropped, rows
        /// already written are committed by ThreadWork, and post-processing is skipped.
        /// </summary>
        public async Task CancelDisposeAsync()
        {
            _cancellationTokenSource.Cancel();
            Log.Write("Cancelling properties store task");
            await DisposeImplAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// With an uncancelled token, queues the Done marker so the worker runs every action queued
        /// so far and then post-processing; cancelling the token later still interrupts it. With a
        /// token already cancelled it acts like CancelDisposeAsync. Either way it returns once the
        /// worker has finished and closed the database.
        /// </summary>
        public async Task DisposeAsync(CancellationToken externalToken)
        {
            bool isCanceled = externalToken.IsCancellationRequested;
            if (!isCanceled)
            {
                externalToken.Register(() => _cancellationTokenSource.Cancel());
                Done();
                Log.Write($"Waiting for properties store task to be finished; done = {_done}");
            }
            else
            {
                _cancellationTokenSource.Cancel();
                Log.Write("Cancelling properties store task");
            }
            await DisposeImplAsync(isCanceled).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for ThreadWork to end. The inner exceptions of an AggregateException are logged
        /// before it is rethrown, and the task is disposed in every case. The debug count is
        /// decremented even if the wait throws.
        /// </summary>
        private async Task DisposeImplAsync(bool isCanceled)
        {
            DbgNumInstances--;
            try
            {
                await threadWorkTask.ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                foreach (Exception exNested in ex.InnerExceptions)
                {
                    Log.Warning(exNested.ToString());
                }
                throw;
            }
            finally
            {
                threadWorkTask.Dispose();
            }
        }

        /// <summary>
        /// Consumer side of the queue, run only on the worker. It blocks on _lock while the queue
        /// is empty, takes one action at a time and invokes it outside the lock, so producers can
        /// keep enqueueing during slow database work. The loop ends after the Done marker's action
        /// sets _done, or at once on cancellation, leaving any remaining actions unrun.
        /// </summary>
        private void ThreadMainLoop(CancellationToken cancellationToken)
        {
            // Without this pulse a worker waiting on an empty queue would not notice cancellation,
            // because Monitor.Wait only returns when pulsed.
            cancellationToken.Register(() =>
            {
                lock (_lock)
                {
                    Monitor.Pulse(_lock);
                }
            });

            // _done is only set by the Done marker running on this thread, so it is checked after
            // each action; actions queued behind the marker never run.
            while (!_done)
            {
                IDeferredAction task;
                lock (_lock)
                {
                    while (!cancellationToken.IsCancellationRequested && tasks.Count == 0)
                    {
                        Monitor.Wait(_lock);
                    }
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    task = tasks.Dequeue();
                }
                task.Invoke(this);
            }
        }

        /// <summary>
        /// The worker's whole lifetime: one transaction wraps every queued insert and is committed
        /// when the loop ends, even after cancellation. Post-processing runs only when an entity
        /// was started and no cancellation was requested. The connection is closed in every
        /// outcome, and any exception is logged and rethrown so it surfaces from the dispose call.
        /// </summary>
        private void ThreadWork(CancellationToken cancellationToken)
        {
            try
            {
                dbc.BeginTransaction();
                ThreadMainLoop(cancellationToken);
                dbc.Commit();

                // The copier is disposed here, on the worker, because its prepared command was
                // built on dbc, which the finally block below closes.
                _attribValuesCopier?.Dispose();
                _attribValuesCopier = null;

                if (!HasData)
                    return;

                Log.Write("EntityStorage: Finished thread loop");

                if (cancellationToken.IsCancellationRequested)
                    return;

                ApplyPostProcessing(cancellationToken);
                // VACUUM runs after the splitting pass has dropped the original EntityAttribValue
                // and Value tables, so their freed pages are given back and the file shrinks.
                dbc.Execute("VACUUM");

                string fileSize = Extensions2.ToSizeString(new FileInfo(FilePath).Length, false);
                Log.Write("file size: " + fileSize);
            }
            catch (Exception ex)
            {
                Log.Write("EntityStorage exception: {0}", ex);
                throw;
            }
            finally
            {
                CloseDbConnection();
            }
        }

        /// <summary>
        /// Dispose errors are only logged, so a failure while closing cannot hide an exception
        /// ThreadWork is already rethrowing; dbc is nulled either way.
        /// </summary>
        private void CloseDbConnection()
        {
            try
            {
                dbc.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write("EntityStorage exception: {0}", ex);
            }
            finally
            {
                dbc = null;
            }
        }

        /// <summary>
        /// One row per entity whose id changed in RightIdFixer: old_id is its id in the original
        /// Hierarhy, new_id its depth-first number.
        /// </summary>
        [NoRowId]
        internal class EntityRemap
        {
            [PrimaryKey, Unique]
            public int old_id { get; set; }
            public int new_id { get; set; }
        }

        /// <summary>
        /// Renumbers entities in depth-first order so that each entity's descendants have ids
        /// between its own id and its right value. It walks the existing Hierarhy, writes new rows
        /// to Hierarhy2 and old-to-new pairs to EntityRemap, rewrites EntityAttribValue with the
        /// new entity ids, then replaces Hierarhy. All SQL runs as one queued action on the
        /// storage's worker.
        /// </summary>
        public class RightIdFixer
        {
            private readonly EntityStorage _entityStorage;
            /// <summary>
            /// Starts from the children of default(EntityID) and fetches each node's children
            /// through EntityChildrenParent; the enter and leave events drive the renumbering.
            /// </summary>
            public sealed class EntityTraverser : Evvirel.TreeTraverser<EntityID>
            {
                public DBConnection _dbc;
                public EntityTraverser(DBConnection dbc)
                    : base(dbc.EntityChildren(default(EntityID)))
                {
                    _dbc = dbc;
                }

                protected override IEnumerable<EntityID> GetChildren(EntityID item)
                {
                    return _dbc.EntityChildrenParent(item);
                }
            }
            class Hierarhy2 : Hierarhy
            {
            }

            /// <summary>
            /// Reads the storage's connection on each use, so it only works while the worker still
            /// holds it open.
            /// </summary>
            private SQLiteConnection Dbc => _entityStorage.dbc;
            /// <summary>
            /// Counter for new ids; the first entity visited gets 1.
            /// </summary>
            int _current_item_id = 0;
            readonly Hierarhy2 _hierarchy2 = new Hierarhy2();
            /// <summary>
            /// Filled only for entities whose id changes; an id missing from it keeps its value.
            /// </summary>
            Dictionary<int, int> Old2newIds { get; } = new Dictionary<int, int>();

            private readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);

            public RightIdFixer(EntityStorage entityStorage)
            {
                _entityStorage = entityStorage;
            }

            /// <summary>
            /// Returns the old-to-new id map, or null when the database holds no hierarchy rows.
            /// Either way the storage has been disposed by the time it returns.
            /// </summary>
            public static async Task<Dictionary<int, int>> ProcessAsync(EntityStorage entityStorage, CancellationToken token, bool test = false)
            {
                var fixer = new RightIdFixer(entityStorage);
                if (await fixer.RunAsync(token, test).ConfigureAwait(false))
                {
                    var oldToNewMap = fixer.Old2newIds;
                    Log.Write($@"old2newIds : {oldToNewMap.Count} items");
                    return oldToNewMap;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Queues the rebuild and then disposes the storage, which runs the queue to its end,
            /// so success is read only after the queued action has run. Use it in place of the
            /// storage's own Done or dispose: an action queued behind the Done marker would never
            /// run.
            /// </summary>
            public async Task<bool> RunAsync(CancellationToken token, bool test)
            {
                bool success = true;
                _entityStorage.EnqueueTask(DeferredAction.Create(() =>
                {
                    using (var sw = ralveto.Utils.LogStopwatch.New("FixEntityTable")) {
                    // An empty Hierarhy means nothing to renumber; success false makes
                    // ProcessAsync return null.
                    int hierarhy_count = Dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM Hierarhy");
                    if (hierarhy_count == 0)
                    {
                        Log.Write("No hierarchy in scene");
                        success = false;
                        return;
                    }
                    // create new tables
                    Dbc.DropTable<Hierarhy2>();
                    Dbc.CreateTable<Hierarhy2>();

                    Dbc.DropTable<EntityRemap>();
                    Dbc.CreateTable<EntityRemap>();

                    // Commits the transaction ThreadWork opened, so the new tables and all rows
                    // queued so far are written before the traversal opens its own transaction.
                    Dbc.Commit();

                    DBConnection.NewLite(Dbc, out DBConnection dbc);
                    var hierarchyTraverser = new EntityTraverser(dbc);
                    
                    // Enter gives the node the next id and records it when it changed; leave
                    // writes its Hierarhy2 row after all descendants are numbered, so right is the
                    // largest id in its subtree. Example: root A with children B and C gives A=1,
                    // B=2, C=3 and rows (2,1,2), (3,1,3), (1,0,3).
                    hierarchyTraverser.OnNodeEnter += ProcessModelItem;
                    hierarchyTraverser.OnNodeLeave += DoneWithModelItem;

                    Dbc.BeginTransaction();
                    hierarchyTraverser.Traverse(() =>
                    {
                        return token.IsCancellationRequested;
                    });
                    // On cancellation the Hierarhy2 and EntityRemap rows written during the
                    // traversal are rolled back and the rebuild stops; success keeps its value.
                    if (token.IsCancellationRequested)
                    {
                        Dbc.Rollback();
                        return;
                    }

                    // replace right id
                    // then, replace rows in EntityAttribValue

                    string eav_name;
                    // In test mode the source is EntityAttribValue1, any earlier
                    // EntityAttribValue_tmp is dropped first, and the result stays in
                    // EntityAttribValue_tmp instead of replacing EntityAttribValue.
                    if (test)
                    {
                        eav_name = "EntityAttribValue1";
                        Dbc.Execute("drop TABLE if exists EntityAttribValue_tmp");
                    }
                    else
                        eav_name = "EntityAttribValue";

                    Dbc.Execute("CREATE TABLE EntityAttribValue_tmp ('id' integer primary key autoincrement not null, 'entity_id' integer, 'attrib_id' integer, 'value_id' integer)");

                    // First copies the rows of remapped entities with their new entity id, then
                    // the rows of entities absent from EntityRemap unchanged; row ids are kept,
                    // and since old_id is unique each source row is copied exactly once.
                    int count1 = Dbc.Execute($"INSERT INTO EntityAttribValue_tmp (id, entity_id, attrib_id, value_id) SELECT eav.id, remap.new_id, eav.attrib_id, eav.value_id FROM {eav_name} eav, EntityRemap remap WHERE remap.old_id == eav.entity_id");
                    int count2 = Dbc.Execute($"INSERT INTO EntityAttribValue_tmp (id, entity_id, attrib_id, value_id) SELECT eav.id, eav.entity_id, eav.attrib_id, eav.value_id FROM {eav_name} eav WHERE eav.entity_id NOT IN ( SELECT old_id FROM EntityRemap )");

                    Log.Write($@"EntityAttribValue1 : replaced: {count1} of {count2 + count1}");

                    // Swaps the rebuilt table in and commits; in test mode the traversal's
                    // transaction stays open and ThreadWork's final commit writes it.
                    if (!test) {
                        Dbc.Execute("drop table EntityAttribValue");
                        Dbc.Execute("ALTER TABLE EntityAttribValue_tmp RENAME TO EntityAttribValue;");
                        Dbc.Commit();
                    }
                    RenameHierarchy2Table();
                    }
                }));

                await _entityStorage.DisposeAsync(token);

                return success;
            }

            /// <summary>
            /// Only entities whose new id differs from their current one get a map entry and an
            /// EntityRemap row.
            /// </summary>
            private bool ProcessModelItem(EntityID entityId)
            {
                int newId = StartEntity();
                if (entityId.IdInFactory != newId)
                {
                    Old2newIds.Add(entityId.IdInFactory, newId);

                    var item = new EntityRemap
                    {
                        old_id = entityId.IdInFactory,
                        new_id = newId
                    };
                    Dbc.Insert(item);
                }

                return true;
            }

            /// <summary>
            /// Same numbering as EntityStorage.StartEntity, but on the fixer's own counter and
            /// stack.
            /// </summary>
            int StartEntity()
            {
                int id = ++_current_item_id;
                _hierarchyIdStack.Push(id);
                return id;
            }

            private void DoneWithModelItem()
            {
                DoneEntity2();
            }

            /// <summary>
            /// Pops the node just left; its parent is the node below it on the stack, or 0 for a
            /// top-level node, and right is the last id handed out so far.
            /// </summary>
            void DoneEntity2(int parent = -1)
            {
                int id = _hierarchyIdStack.Pop();
                if (parent == -1)
                {
                    parent = _hierarchyIdStack.Count > 0 ? _hierarchyIdStack.Peek() : 0;
                }

                AddHierarchyItem2(id, parent, _current_item_id);
            }

            /// <summary>
            /// One Hierarhy2 object is reused for every insert, like the storage's own row objects.
            /// </summary>
            void AddHierarchyItem2(int id, int parent, int right_id)
            {
                var ht = _hierarchy2;
                ht.id = id;
                ht.parent = parent;
                ht.right = right_id;
                Dbc.Insert(ht);
            }

            /// <summary>
            /// Hierarhy is replaced only when Hierarhy2 exists with columns, so the original table
            /// is never dropped without a replacement.
            /// </summary>
            private void RenameHierarchy2Table()
            {
                var tableInfo = Dbc.GetTableInfo("Hierarhy2");
                if (tableInfo != null && tableInfo.Count > 0)
                {
                    Dbc.DropTable<Hierarhy>();
                    Dbc.Execute("ALTER TABLE Hierarhy2 RENAME TO Hierarhy;");
                }
            }
        }

        /// <summary>
        /// Resolves a descriptor to its Attrib row id, inserting the row the first time. The four
        /// names are Unicode-normalized before both the lookup and the insert, so the cached key
        /// and the stored row carry the same text. Runs on the worker, which is the only user of
        /// storedAttribs.
        /// </summary>
        void AddAttribute(AttribBase att, out int attribId)
        {
            Attrib db_att1 = new ralveto.db.Attrib()
            {
                category_name = att.category_name?.Normalize(),
                category_display_name = att.category_display_name?.Normalize(),
                name = att.name?.Normalize(),
                display_name = att.display_name?.Normalize(),
                value_type = att.value_type,
            };

            if (storedAttribs.TryGetValue(db_att1, out attribId))
                return;

            // Insert fills db_att1.id with the new row's key, which becomes the cached id.
            dbc.Insert(db_att1);
            attribId = db_att1.id;
            storedAttribs.Add(db_att1, attribId);
        }

        /// <summary>
        /// Bypasses the queue and the pool: builds a fresh action and runs it at once on the
        /// calling thread, writing straight to dbc and the reused row objects. Handles long values
        /// only.
        /// </summary>
        public void AddAttributeInWorkThread(int item_id, AttribBase attrib, long val)
        {
            var a = new AddLongAttributeAction();
            a.Reset(attrib, item_id, val);
            a.Invoke(this);
        }

        /// <summary>
        /// Pooled path used by the queued overloads: take an action from the pool, load it and
        /// enqueue it; the pool gets it back after it runs.
        /// </summary>
        public void AddAttribute(int item_id, AttribBase attrib, long val)
        {
            var a = AddLongAttributeAction.Acquire();
            a.Reset(attrib, item_id, val);
            EnqueueTask(a);
        }

        /// <summary>
        /// Stored as long; in the default unchecked context values above long.MaxValue wrap, so
        /// ulong.MaxValue is stored as -1.
        /// </summary>
        public void AddAttribute(int item_id, AttribBase attrib, ulong val)
        {
            AddAttribute(item_id, attrib, (long)val);
        }

        public void AddAttribute(int item_id, AttribBase attrib, double val)
        {
            var a = AddDoubleAttributeAction.Acquire();
            a.Reset(attrib, item_id, val);
            EnqueueTask(a);
        }

        public void AddAttribute(int item_id, AttribBase attrib, string val)
        {
            var a = AddStringAttributeAction.Acquire();
            a.Reset(attrib, item_id, val);
            EnqueueTask(a);
        }

        public void AddAttribute(int item_id, AttribBase attrib, byte[] val)
        {
            var a = AddBlobAttributeAction.Acquire();
            a.Reset(attrib, item_id, val);
            EnqueueTask(a);
        }

        public void AddAttribute(int item_id, AttribBase attrib, VimedTreeNode val)
        {
            // value is non-pooled type, creating dedicated structure to avoid an extra allocation
            var a = new AddVTNAttributeAction();
            // Only the reference is kept, so changes the caller makes to the node before the
            // worker runs are what gets serialized.
            a.Reset(attrib, item_id, val);
            EnqueueTask(a);
        }

        /// <summary>
        /// levels and grids are captured by reference and read when the worker inserts the row, not
        /// when this is called.
        /// </summary>
        public void AddLevelsGrids(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            EnqueueTask(DeferredAction.Create(() =>
            {
                var data = new LevelGridData()
                {
                    grid_system_name = gridSystemName,
                    levels = levels,
                    grids = grids
                };
                dbc.Insert(data);
            }));
        }

        /// <summary>
        /// Last id handed out by StartEntity, starting at 0, so ids run 1, 2, 3 in start order.
        /// </summary>
        private int current_item_id;

        /// <summary>
        /// ThreadWork skips post-processing and VACUUM while this is false.
        /// </summary>
        public bool HasData { get { return current_item_id > 0; } }

        /// <summary>
        /// Hands out the next id on the caller's thread and marks it open; the Hierarhy row is
        /// written only by the matching DoneEntity, so calls must nest like brackets.
        /// </summary>
        public int StartEntity()
        {
            int id = ++current_item_id;
            _hierarchyIdStack.Push(id);
            return id;
        }

        /// <summary>
        /// Closes the innermost open entity. With the default parent -1 the parent is the enclosing
        /// open entity, or 0 for a root; right is the newest id so far, the last descendant.
        /// Example: Start→1, Start→2, Done writes (2,1,2), Start→3, Done writes (3,1,3), Done
        /// writes (1,0,3). A call without a matching StartEntity throws from Stack.Pop.
        /// </summary>
        public void DoneEntity(int parent = -1)
        {
            int id = _hierarchyIdStack.Pop();
            if (parent == -1)
            {
                parent = _hierarchyIdStack.Count > 0 ? _hierarchyIdStack.Peek() : 0;
            }

            AddHierarchyItem(id, parent, current_item_id);
        }

        /// <summary>
        /// Set only on the worker by the Done marker; read by ThreadMainLoop and by Done as a
        /// shortcut.
        /// </summary>
        bool _done;

        /// <summary>
        /// Queues a marker instead of setting _done directly, so every action enqueued before it
        /// still runs. Calls made before the first marker has run queue further markers; only the
        /// first one takes effect.
        /// </summary>
        public void Done()
        {
            if (_done)
                return;

            var delegateAction = DeferredAction.Create(() =>
            {
                _done = true;
            });

            EnqueueTask(delegateAction);
        }

        /// <summary>
        /// Runs on the worker after the main commit. An unbalanced StartEntity/DoneEntity count
        /// throws, which ThreadWork logs and rethrows. Order matters: the first two passes read
        /// EntityAttribValue and the Value rows, which PropertySeparator copies into numbered
        /// tables and then drops.
        /// </summary>
        private void ApplyPostProcessing(CancellationToken cancellationToken)
        {
            if (_hierarchyIdStack.Count != 0)
            {
                Log.Warning($"EntityStorage : StartEntity-DoneEntity mismatch (_hierarchyPersistentStack.Count = {_hierarchyIdStack.Count})");
                throw new InvalidOperationException("Object hierarchy is inconsistent");
            }
            if(NeedGenerateCommonProperties)
                CommonPropertiesGenerator.Run(this, _cadModelFileName, cancellationToken);
            EvvirelNameGenerator.Run(this, cancellationToken);
            PropertySeparator.Run(this, cancellationToken);
        }

        /// <summary>
        /// Base of the post-export passes: each wraps one EntityStorage and is run once through its
        /// static Run.
        /// </summary>
        public abstract class PostExportProcessBase
        {
            protected EntityStorage _storage;
            protected abstract void Execute(CancellationToken cancellationToken);

            protected PostExportProcessBase(EntityStorage storage)
            {
                _storage = storage;
            }
        }
        /// <summary>
        /// Adds two attributes in bulk SQL: the source file name for every entity, and, for each
        /// entity inside the id range of a named Object-type entity, a layer row carrying that
        /// entity's name.
        /// </summary>
        public class CommonPropertiesGenerator : PostExportProcessBase
        {
            CommonPropertiesGenerator(EntityStorage storage, string sourceFileAttValue)
                : base(storage)
            {
                _sourceFileAttValue = sourceFileAttValue;
            }

            public static void Run(EntityStorage storage, string sourceFileAttValue, CancellationToken cancellationToken)
            {
                new CommonPropertiesGenerator(storage, sourceFileAttValue)
                    .Execute(cancellationToken);
            }

            protected override void Execute(CancellationToken cancellationToken)
            {
                using (var logSw = ralveto.Utils.LogStopwatch.New("CommonPropertiesGenerator"))
                {
                    // With an empty hierarchy nothing is done and no transaction is opened.
                    if (!IsDbValid())
                        return;

                    _storage.dbc.BeginTransaction();
                    GenerateCommonProperties();
                    if (!cancellationToken.IsCancellationRequested)
                        _storage.dbc.Commit();
                    else
                        _storage.dbc.Rollback();
                }
            }

            private void GenerateCommonProperties()
            {
                var dbc = _storage.dbc;

                // These Attrib rows are inserted directly, not through AddAttribute, so
                // storedAttribs never learns their ids.
                var sourceFileAtt = new Attrib();
                sourceFileAtt.CopyFrom(EntityAttributes.NwSourceFileAttrib);
                dbc.Insert(sourceFileAtt);

                var layerAtt = new Attrib();
                layerAtt.CopyFrom(EntityAttributes.NwLayerAttrib);
                dbc.Insert(layerAtt);

                // A single Value row holds the file name, and every entity points at it.
                var sourceFileAttValue = new ValueString() { value = _sourceFileAttValue };
                dbc.Insert(sourceFileAttValue);

                // Links every Hierarhy entity to that single value in one statement.
                dbc.ExecuteScalar<int>(
                    "INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) " +
                    $"SELECT Hierarhy.id as entity_id, {sourceFileAtt.id} as attrib_id, {sourceFileAttValue.id} as value_id " +
                    "FROM Hierarhy");

                // Node types are stored directly in value_id, since they go through the long
                // overload, so comparing value_id with the enum's integer finds Object-type
                // entities.
                int attValue = (int)HierarchyNodeType.Object;
                var nodeTypeAtt = _storage.FindAttribByInternalValues(EntityAttributes.EvvirelNodeTypeAttrib);
                var nameAtt = _storage.FindAttribByInternalValues(EntityAttributes.NwNameAttrib);
                // With no name stored anywhere there is no layer name to hand down.
                if (nameAtt == null)
                    return;
                // For each Object-type entity that has a name, every entity whose id lies between
                // that entity's id and right, itself included, gets a layer row pointing at the
                // same name value. Example: an Object entity with id 5, right 8 and name value 42
                // gives entities 5 to 8 a layer value_id of 42.
                dbc.ExecuteScalar<int>(
                    "INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) " +
                    $"SELECT Hierarhy.id as entity_id, {layerAtt.id} as attrib_id, names.value_id as value_id FROM Hierarhy " +
                    $"JOIN EntityAttribValue as names ON names.attrib_id = {nameAtt.id} AND nodeTypes.entity_id = names.entity_id " +
                    $"JOIN EntityAttribValue as nodeTypes ON nodeTypes.attrib_id = {nodeTypeAtt.id} AND nodeTypes.value_id = {attValue} " +
                    "JOIN Hierarhy as layers ON layers.id = nodeTypes.entity_id WHERE Hierarhy.id <= layers.right AND Hierarhy.id >= layers.id");
            }

            /// <summary>
            /// Builds the same two attributes for the split layout: a value table and a view per
            /// attribute instead of rows in EntityAttribValue. It reads table_num values and
            /// EntityAttribValueN tables, which exist only after PropertySeparator has run.
            /// </summary>
            private void GenerateCommonPropertiesAsViews()
            {
                var dbc = _storage.dbc;

                // New table numbers continue after the table_num of the Attrib row with the
                // highest id.
                int lastTableNum = dbc.Query<Attrib>("SELECT * FROM Attrib ORDER BY Attrib.id DESC LIMIT 1")[0].table_num;

                var sourceFileAtt = new Attrib();
                sourceFileAtt.CopyFrom(EntityAttributes.NwSourceFileAttrib);
                sourceFileAtt.one_attrib_in_table = 1;
                sourceFileAtt.table_num = ++lastTableNum;
                dbc.Insert(sourceFileAtt);

                var layerAtt = new Attrib();
                layerAtt.CopyFrom(EntityAttributes.NwLayerAttrib);
                layerAtt.one_attrib_in_table = 1;
                layerAtt.table_num = ++lastTableNum;
                dbc.Insert(layerAtt);

                int sourcefileTableNum = sourceFileAtt.table_num;
                int sourceFileAttId = sourceFileAtt.id;
                string sourceFileValueTableName = "Value" + sourcefileTableNum;
                dbc.Execute($"CREATE TABLE {sourceFileValueTableName} ('id' integer primary key autoincrement not null, 'value' blob)");
                dbc.ExecuteScalar<int>($"INSERT INTO {sourceFileValueTableName}(value) VALUES (?)", _sourceFileAttValue);

                // value_id 1 is the file-name row just inserted into the fresh value table, whose
                // autoincrement ids start at 1.
                dbc.Execute($"CREATE VIEW EntityAttribValue{sourcefileTableNum} (id, entity_id, attrib_id, value_id) AS " +
                    $"SELECT Hierarhy.id as id, Hierarhy.id as entity_id, {sourceFileAttId} as attrib_id, 1 as value_id " +
                    "FROM Hierarhy");

                int layerTableNum = layerAtt.table_num;
                string layerValueTableName = "Value" + layerTableNum;
                int attValue = (int)HierarchyNodeType.Object;
                
                var nodeTypeAtt = _storage.FindAttribByInternalValues(EntityAttributes.EvvirelNodeTypeAttrib);
                var nameAtt = _storage.FindAttribByInternalValues(EntityAttributes.NwNameAttrib);

                dbc.Execute($"CREATE TABLE {layerValueTableName} ('id' integer primary key autoincrement not null, 'value' blob)");
                // Copies the name values of Object-type entities into the layer value table with
                // their original ids, so the view below can reuse the name value ids.
                dbc.ExecuteScalar<int>($"INSERT INTO {layerValueTableName} " +
                    $"SELECT Value{nameAtt.table_num}.id as id, Value{nameAtt.table_num}.value as value FROM Value{nameAtt.table_num} " +
                    $"JOIN EntityAttribValue{nameAtt.table_num} as Names ON Names.attrib_id = {nameAtt.id} AND Names.entity_id == NodeTypes.entity_id " +
                    $"JOIN EntityAttribValue{nodeTypeAtt.table_num} as NodeTypes ON NodeTypes.attrib_id = {nodeTypeAtt.id} AND NodeTypes.value_id = {attValue} " +
                    $"WHERE Names.value_id = Value{nameAtt.table_num}.id " +
                    $"ORDER BY Value{nameAtt.table_num}.id ASC");

                // Same range rule as the row-based version: entities between a layer entity's id
                // and right inherit its name value id.
                dbc.Execute($"CREATE VIEW EntityAttribValue{layerAtt.table_num} (entity_id, attrib_id, value_id) AS " +
                    $"SELECT Hierarhy.id as entity_id, {layerAtt.id} as attrib_id, layers.value_id as value_id FROM Hierarhy " +
                    $"JOIN (SELECT Hierarhy.id as id, Hierarhy.right as right, EntityAttribValue{nameAtt.table_num}.value_id as value_id FROM Hierarhy " +
                    $"JOIN EntityAttribValue{nodeTypeAtt.table_num} ON EntityAttribValue{nodeTypeAtt.table_num}.entity_id = Hierarhy.id AND EntityAttribValue{nodeTypeAtt.table_num}.attrib_id = {nodeTypeAtt.id} " +
                    $"JOIN EntityAttribValue{nameAtt.table_num} ON EntityAttribValue{nameAtt.table_num}.entity_id = Hierarhy.id AND EntityAttribValue{nameAtt.table_num}.attrib_id = {nameAtt.id} " +
                    $"WHERE EntityAttribValue{nodeTypeAtt.table_num}.value_id = {attValue}) as layers " +
                    $"WHERE Hierarhy.id <= layers.right AND Hierarhy.id >= layers.id");
            }

            private bool IsDbValid()
            {
                if (!_storage.dbc.Table<Hierarhy>().Deferred().Any())
                {
                    Log.Write("CommonPropertiesGenerator: Hierarhy table is empty");
                    return false;
                }
                return true;
            }

            private string _sourceFileAttValue;
        }
        /// <summary>
        /// Splits the single EntityAttribValue table and its Value rows into numbered pairs
        /// EntityAttribValueN and ValueN. Attributes are packed into the open pair in Attrib table
        /// order until it holds more rows than a size limit; the evvirel id and authoring tool id
        /// attributes each get a pair of their own. Each Attrib row is updated with its table_num
        /// and, when alone in its pair, one_attrib_in_table; the original tables are dropped after
        /// the commit.
        /// </summary>
        private class PropertySeparator : PostExportProcessBase
        {
            /// <summary>
            /// Passed by ref to the static helpers so they all advance the same table counter and
            /// names.
            /// </summary>
            struct SeparationState
            {
                public string table_eav_name;
                public int table_num;
                public SQLiteConnection dbc;
                public string table_v_name;
                public bool tableCreated;
                public int attrib_i;
                public int att_in_table;
                public int table_rows;
            }
            private PropertySeparator(EntityStorage storage) : base(storage) { }
            public static void Run(EntityStorage storage, CancellationToken cancellationToken)
            {
                new PropertySeparator(storage)
                    .Execute(cancellationToken);
            }

            protected sealed override void Execute(CancellationToken cancellationToken)
            {
                using (var logSw = ralveto.Utils.LogStopwatch.New("makePropsSeparate"))
                {
                    SeparationState state = default(SeparationState);
                    state.dbc = _storage.dbc;

                    state.dbc.BeginTransaction();

                    // Nothing to split: the transaction just begun is closed before returning.
                    if (state.dbc.ExecuteScalar<int>("SELECT count(*) FROM EntityAttribValue") == 0)
                    {
                        Log.Write($"EntityAttribValue table is empty");
                        state.dbc.Rollback();
                        return;
                    }

                    // Indexes on entity_id and attrib_id speed up the per-attribute copies below;
                    // they go away again with the original table.
                    state.dbc.Execute("CREATE INDEX IF NOT EXISTS HiParent on Hierarhy (parent)");
                    state.dbc.Execute("CREATE INDEX IF NOT EXISTS EAViEntityId on EntityAttribValue (entity_id)");
                    state.dbc.Execute("CREATE INDEX IF NOT EXISTS EAViAttribId on EntityAttribValue (attrib_id)");

                    // Row limit per pair: two thirds of (largest hierarchy id + 1), at least
                    // 10000. Example: largest id 29999 gives 20000; largest id 5000 gives 3334,
                    // which is raised to 10000.
                    int ext_rows = (state.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1) * 2 / 3;
                    if (ext_rows < 10000)
                        ext_rows = 10000;

                    // эта дополнительная проверка требуется, если предыдущие таблицы неполные
                    if (state.dbc.ExecuteScalar<int>("SELECT count(*) FROM EntityAttribValue") == 0)
                    {
                        Log.Write("EntityAttribValue table is empty");
                    }
                    else
                    {
                        state.dbc.ExecuteScalar<int>("SELECT MAX(attrib_id) FROM EntityAttribValue");
                    }

                    state.table_num = 1;
                    state.table_rows = 0;
                    state.table_eav_name = null;
                    state.table_v_name = null;
                    state.att_in_table = 0;
                    state.attrib_i = 0;
                    state.tableCreated = false;

                    // HashInternal of these two attributes identifies them among the stored Attrib
                    // rows.
                    long hashRT = EntityAttributes.EvvirelIdAttrib.HashInternal;
                    long hashAT = EntityAttributes.EvvirelAuthoringToolIdAttrib.HashInternal;

                    // The last attribute added to the still-open pair, or null when no pair is
                    // open; it is the one marked and closed when a dedicated pair has to start.
                    Attrib storedAttrib = null;

                    foreach (var attrib in state.dbc.Table<Attrib>())
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        // Dedicated pair: an open pair is closed first, so att_in_table restarts
                        // at 0 and this attribute ends alone with one_attrib_in_table set; its
                        // pair also gets a value_id index and is closed at once.
                        if (attrib.HashInternal == hashRT || attrib.HashInternal == hashAT)
                        {
                            if (storedAttrib != null)
                            {
                                table_add_att(storedAttrib, ref state);
                                storedAttrib = null;
                            }

                            // attrib_i, not attrib.id, is the attrib_id value that addToTable
                            // copies for this Attrib row.
                            state.attrib_i++;
                            attrib.table_num = state.table_num;
                            state.dbc.Update(attrib);
                            state.att_in_table++;
                            createTable(ref state);
                            addToTable(ref state);
                            state.dbc.Execute(string.Format("CREATE INDEX EAViValueId{0} on {1} (value_id)", state.table_num, state.table_eav_name));
                            table_add_att(attrib, ref state);
                            continue;
                        }

                        state.attrib_i++;
                        attrib.table_num = state.table_num;
                        state.dbc.Update(attrib);
                        state.att_in_table++;
                        if (!state.tableCreated)
                            createTable(ref state);
                        addToTable(ref state);

                        // Counts the open pair's rows after this attribute was copied, so a pair
                        // can end above the limit by one attribute's rows.
                        state.table_rows = state.dbc.ExecuteScalar<int>(
                            $"SELECT COUNT(*) FROM {state.table_eav_name}");

                        // Over the limit: close the pair with this attribute as its last;
                        // otherwise keep the pair open and remember the attribute.
                        if (state.table_rows > ext_rows)
                        {
                            table_add_att(attrib, ref state);
                            storedAttrib = null;
                        }
                        else
                            storedAttrib = attrib;
                    }
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        // Indexes the last pair if it is still open.
                        table_add_att(state.att_in_table == 1, ref state);
                        state.dbc.Commit();
                        // These drops happen after the commit, outside any transaction; the
                        // original tables' data now lives in the numbered pairs.
                        state.dbc.Execute(string.Format("DROP INDEX EAViEntityId"));
                        state.dbc.Execute(string.Format("DROP INDEX EAViAttribId"));
                        state.dbc.Execute("DROP TABLE EntityAttribValue");
                        state.dbc.Execute("DROP TABLE Value");
                    }
                    else
                    {
                        // Cancelled: every new pair and Attrib update is rolled back, and the
                        // original tables stay.
                        state.dbc.Rollback();
                    }
                }
            }

            /// <summary>
            /// Creates the pair for the current table_num, e.g. EntityAttribValue3 and Value3, and
            /// marks a pair as open.
            /// </summary>
            static void createTable(ref SeparationState state)
            {
                state.table_eav_name = "EntityAttribValue" + state.table_num;
                state.dbc.Execute("CREATE TABLE " + state.table_eav_name +
                    " ('id' integer primary key autoincrement not null, 'entity_id' integer, 'attrib_id' integer, 'value_id' integer)");
                state.table_v_name = "Value" + state.table_num;
                state.dbc.Execute("CREATE TABLE " + state.table_v_name +
                    " ('id' integer primary key autoincrement not null, 'value' blob)");
                state.tableCreated = true;
                return;
            }

            /// <summary>
            /// Copies the current attribute's link rows, then the Value rows they point at, keeping
            /// Value ids so value_id in the copies still finds its row. INSERT OR IGNORE skips
            /// value rows already copied for an earlier attribute of the same pair.
            /// </summary>
            static void addToTable(ref SeparationState state)
            {
                state.dbc.Execute<int>("INSERT INTO " + state.table_eav_name +
                    " (entity_id, attrib_id, value_id) SELECT eav.entity_id, eav.attrib_id, eav.value_id FROM EntityAttribValue eav WHERE eav.attrib_id == ?", state.attrib_i);
                state.dbc.Execute<int>("INSERT OR IGNORE INTO " + state.table_v_name +
                    " (id, value) SELECT v.id, v.value FROM EntityAttribValue eav INNER JOIN Value v ON v.id == eav.value_id WHERE eav.attrib_id == ?", state.attrib_i);
            }

            /// <summary>
            /// The entity_id index is always added; the attrib_id index only when the pair holds
            /// several attributes, since a single-attribute pair has one attrib_id throughout.
            /// </summary>
            static void table_add_att(bool one_attrib_in_table, ref SeparationState state)
            {
                if (state.table_eav_name != null)
                {
                    state.dbc.Execute(string.Format("CREATE INDEX EAViEntityId{0} on {1} (entity_id)", state.table_num, state.table_eav_name));
                    if (!one_attrib_in_table)
                        state.dbc.Execute(string.Format("CREATE INDEX EAViAttribId{0} on {1} (attrib_id)", state.table_num, state.table_eav_name));
                }
            }

            /// <summary>
            /// Closes the current pair: marks a lone attribute, drops the value table when nothing
            /// was copied into it, indexes the link table and moves to the next table_num with the
            /// counters reset.
            /// </summary>
            static void table_add_att(Attrib attrib, ref SeparationState state)
            {
                if (state.att_in_table == 1)
                {
                    attrib.one_attrib_in_table = 1;
                    state.dbc.Update(attrib);
                }
                if (state.dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM " + state.table_v_name) == 0)
                    state.dbc.Execute("DROP TABLE " + state.table_v_name);
                table_add_att(state.att_in_table == 1, ref state);
                state.table_rows = 0;
                state.table_num++;
                state.att_in_table = 0;
                state.table_eav_name = null;
                state.tableCreated = false;
            }
        }

        /// <summary>
        /// Gives every entity an evvirel name attribute: its own name if it has one; for an unnamed
        /// insert, the name of the entity entitiesTree records for it; otherwise its type, which
        /// may be null. Name, type and node-type rows are loaded into arrays indexed by entity id,
        /// and the results are written through the storage's string path, so equal names share
        /// Value rows.
        /// </summary>
        private class EvvirelNameGenerator : PostExportProcessBase
        {
            private EvvirelNameGenerator(EntityStorage storage) : base(storage) { }

            public static void Run(EntityStorage storage, CancellationToken cancellationToken)
            {
                new EvvirelNameGenerator(storage)
                    .Execute(cancellationToken);
            }

            protected sealed override void Execute(CancellationToken cancellationToken)
            {
                using (var logSw = ralveto.Utils.LogStopwatch.New("in EvvirelNameGenerator"))
                {
                    // Needs hierarchy rows and at least one string value; it also stops when
                    // neither a name nor a type attribute exists.
                    if (!IsTablesFilled())
                        return;

                    var attribs = GetWorkingAttribs(_storage);
                    if (!attribs.IsValid)
                        return;

                    // Arrays are indexed directly by entity id, so they are sized to the largest
                    // id plus one; slot 0 stands for the root parent.
                    int entitiesCount = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1;
                    var entitiesTree = GetEntitiesTree(entitiesCount);
                    var entitiesInfo = GetEntitiesInfoOptimized(entitiesCount, attribs);

                    _storage.dbc.BeginTransaction();

                    FillEvvirelNames(entitiesInfo, entitiesTree, attribs, cancellationToken);

                    if (!cancellationToken.IsCancellationRequested)
                        _storage.dbc.Commit();
                    else
                        _storage.dbc.Rollback();
                }
            }

            /// <summary>
            /// Per-entity facts gathered from EntityAttribValue; isInsert is true when the
            /// node-type value equals HierarchyNodeType.Insert.
            /// </summary>
            private struct EntityInfo
            {
                public string name;
                public string type;
                public bool isInsert;

                public override string ToString()
                {
                    return $"'{name ?? "null"}' '{type ?? "null"}' '{isInsert}'";
                }
            }

            /// <summary>
            /// Each slot indexed by a parent id receives the id of one child; when a parent has
            /// several children, the last row read wins. Example: rows with ids 2 and 3 both under
            /// parent 1 leave entitiesTree[1] = 3. Entities without children keep 0.
            /// </summary>
            private int[] GetEntitiesTree(int entitiesCount)
            {
                var entitiesTree = new int[entitiesCount];
                foreach (var hi in _storage.dbc.Table<Hierarhy>())
                    entitiesTree[hi.parent] = hi.id;
                return entitiesTree;
            }

            /// <summary>
            /// Scans every EntityAttribValue row and keeps those of the three attributes; it reads
            /// each attribute's id without a null check, so all three must exist.
            /// </summary>
            private EntityInfo[] GetEntitiesInfo(int entitiesCount, AttribWrapper attribs)
            {
                string[] GetAttribValues()
                {
                    // String values go into an array indexed by Value id and sized to the largest
                    // id plus one, so each value_id lookup is direct.
                    int count = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Value") + 1;
                    var allValues = new string[count];//optimization
                    foreach (var val in _storage.dbc.Table<ValueString>().Deferred())
                        allValues[val.id] = val.value;
                    return allValues;
                }

                var allValues = GetAttribValues();

                var entitiesInfo = new EntityInfo[entitiesCount];
                foreach (var eav in _storage.dbc.Table<EntityAttribValue>().Deferred())
                {
                    if (attribs.name.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].name = allValues[eav.value_id];
                    else if (attribs.nodeType.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].isInsert = eav.value_id == (int)HierarchyNodeType.Insert;
                    else if (attribs.type.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].type = allValues[eav.value_id];
                }

                return entitiesInfo;
            }

            /// <summary>
            /// Builds one query with a placeholder per attribute found, e.g. name and type present
            /// give "... == ? OR eav.attrib_id == ?" with their two ids, and streams the rows;
            /// yields nothing when none of the three exists.
            /// </summary>
            private IEnumerable<EntityAttribValue> GetEavForAttribs(AttribWrapper aw)
            {
                List<object> attribIds = new List<object>();
                if (aw.name != null)
                    attribIds.Add(aw.name.id);
                if (aw.type != null)
                    attribIds.Add(aw.type.id);
                if (aw.nodeType != null)
                    attribIds.Add(aw.nodeType.id);
                if (attribIds.Count == 0)
                    yield break;
                string queryStr = "SELECT * FROM EntityAttribValue eav WHERE eav.attrib_id == ?";
                for (int i = 1; i < attribIds.Count; i++)
                {
                    queryStr += " OR eav.attrib_id == ?";
                }
                var query = _storage.dbc.DeferredQuery<EntityAttribValue>(queryStr, attribIds.ToArray());
                foreach (var eav in query)
                {
                    yield return eav;
                }
            }

            /// <summary>
            /// Same result as GetEntitiesInfo, but reads only the rows of the wanted attributes and
            /// tolerates missing ones through the null checks.
            /// </summary>
            private EntityInfo[] GetEntitiesInfoOptimized(int entitiesCount, AttribWrapper attribs)
            {
                string[] GetAttribValues()
                {
                    int count = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Value") + 1;
                    var allValues = new string[count];//optimization
                    foreach (var val in _storage.dbc.Table<ValueString>().Deferred())
                        allValues[val.id] = val.value;
                    return allValues;
                }

                var allValues = GetAttribValues();

                var entitiesInfo = new EntityInfo[entitiesCount];
                foreach (var eav in GetEavForAttribs(attribs))
                {
                    // value_id is a Value row id for name and type, but the node-type number
                    // itself for the node type.
                    if (attribs.name?.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].name = allValues[eav.value_id];
                    else if (attribs.nodeType?.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].isInsert = eav.value_id == (int)HierarchyNodeType.Insert;
                    else if (attribs.type?.id == eav.attrib_id)
                        entitiesInfo[eav.entity_id].type = allValues[eav.value_id];
                }

                return entitiesInfo;
            }

            /// <summary>
            /// Writes one row per entity id from 1 to the largest hierarchy id, ids with no
            /// Hierarhy row included; cancellation stops the loop and Execute rolls back.
            /// </summary>
            private void FillEvvirelNames(EntityInfo[] entitiesInfo, int[] entitiesTree, AttribWrapper attribs, CancellationToken cancellationToken)
            {
                for (int i = 1; i < entitiesInfo.Length; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var item = entitiesInfo[i];

                    if (item.name != null)
                    {
                        _storage.AddEntityAttribValue(i, attribs.evvirelName.id, item.name);
                        continue;
                    }

                    // The pattern match also needs the looked-up name to be non-null; otherwise
                    // the type is used, even when it is null.
                    if (item.isInsert &&
                        entitiesInfo[entitiesTree[i]].name is string name)
                    {
                        _storage.AddEntityAttribValue(i, attribs.evvirelName.id, name);
                    }
                    else
                    {
                        _storage.AddEntityAttribValue(i, attribs.evvirelName.id, item.type);
                    }
                }
            }

            /// <summary>
            /// IsValid asks for a name or a type attribute; nodeType and evvirelName may still be
            /// null.
            /// </summary>
            private class AttribWrapper
            {
                public Attrib name;
                public Attrib type;
                public Attrib nodeType;
                public Attrib evvirelName;

                public bool IsValid => name != null || type != null;
            }

            /// <summary>
            /// Registers the evvirel name attribute through AddAttribute first, or reuses its
            /// cached row, so the lookup below can find it; the other three are looked up by name
            /// and category and may be null.
            /// </summary>
            private AttribWrapper GetWorkingAttribs(EntityStorage storage)
            {
                var tempAttribBase = new AttribBase();
                tempAttribBase.CopyFrom(EntityAttributes.EvvirelNameAttrib);

                storage.AddAttribute(tempAttribBase, out int _);

                return new AttribWrapper()
                {
                    name = storage.FindAttribByInternalValues(EntityAttributes.NwNameAttrib),
                    type = storage.FindAttribByInternalValues(EntityAttributes.NwTypeAttrib),
                    nodeType = storage.FindAttribByInternalValues(EntityAttributes.EvvirelNodeTypeAttrib),
                    evvirelName = storage.FindAttribByInternalValues(EntityAttributes.EvvirelNameAttrib)
                };
            }


            private bool IsTablesFilled()
            {
                if (!_storage.dbc.Table<Hierarhy>().Deferred().Any())
                {
                    Log.Write("evvirelNameGenerator: Hierarhy table is empty");
                    return false;
                }
                if (!_storage.dbc.Table<ValueString>().Deferred().Any())
                {
                    Log.Write($"ERROR in {"EvvirelNameGenerator"}: Value table is empty");
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Queued so the Hierarhy row is written by the worker in order with the entity's attribute
        /// rows.
        /// </summary>
        void AddHierarchyItem(int id, int parent, int right_id)
        {
            var action = AddHierarchyItemAction.Acquire();
            action.Reset(id, parent, right_id);
            EnqueueTask(action);
        }

        /// <summary>
        /// Matches on name and category only, ignoring display names and value type; returns the
        /// first match, or null when none matches.
        /// </summary>
        Attrib FindAttribByInternalValues(Attrib attrib)
        {
            return dbc.Find<Attrib>(record => record.name == attrib.name && record.category_name == attrib.category_name);
        }
        Attrib FindAttribByDisplayValues(Attrib attrib)
        {
            return dbc.Find<Attrib>(record => record.display_name == attrib.display_name && record.category_display_name == attrib.category_display_name);
        }
        /// <summary>
        /// Integers go straight into value_id; no Value row is created.
        /// </summary>
        void AddEntityAttribValue(int itemId, int attribId, long val)
        {
            var entAtt = EntityAttribValue;
            entAtt.entity_id = itemId;
            entAtt.attrib_id = attribId;
            entAtt.value_id = val;
            dbc.Insert(entAtt);
            // Reports the id Insert just assigned, keeping the copier's per-entity ranges current.
            OnEavAdded?.Invoke(itemId, entAtt.id);
        }

        void AddEntityAttribValue(int itemId, int attribId, double val)
        {
            var entAtt = EntityAttribValue;
            entAtt.entity_id = itemId;
            entAtt.attrib_id = attribId;
            // The double is carried in value_id through DoubleLongUnion, also without a Value row.
            entAtt.value_id = new DoubleLongUnion { Double = val }.Long;
            dbc.Insert(entAtt);
            OnEavAdded?.Invoke(itemId, entAtt.id);
        }

        /// <summary>
        /// Strings are deduplicated by a 64-bit hash of the normalized text. On a hash hit the
        /// stored text is read back and compared; only if it differs is a new row inserted, and
        /// that row's id is not cached, so later copies of the colliding string also get new rows.
        /// </summary>
        void AddEntityAttribValue(int itemId, int attribId, string val)
        {
            try
            {
                // If normalization throws, the text is logged and stored as given.
                val = val?.Normalize();
            }
            catch (Exception)
            {
                Log.Write($"Normalize text failed, original text:{val}");
            }

            var val_hash = (long)Hash.Long(val, 0UL);

            int valueId;
            if (stringValueHash.TryGetValue(val_hash, out valueId))
            {
                string val2 = dbc.Find<ValueString>(valueId).value;
                if (val2 != val)
                {
                    var attValue = ValueString;
                    attValue.value = val;
                    dbc.Insert(attValue);
                    valueId = attValue.id;
                }
            }
            else
            {
                var attValue = ValueString;
                attValue.value = val;
                dbc.Insert(attValue);
                valueId = attValue.id;
                stringValueHash[val_hash] = valueId;
            }

            var entAtt = EntityAttribValue;
            entAtt.entity_id = itemId;
            entAtt.attrib_id = attribId;
            entAtt.value_id = valueId;
            dbc.Insert(entAtt);
            OnEavAdded?.Invoke(itemId, entAtt.id);
        }

        /// <summary>
        /// Serializes only the copied fields of the node into a blob; a null node is stored as a
        /// null blob.
        /// </summary>
        void AddEntityAttribValue(int itemId, int attribId, VimedTreeNode value)
        {
            void CopyVtnToTemp(VimedTreeNode val)
            {
                _tempVtn.index = val.index;
                _tempVtn.transform = val.transform;
                _tempVtn.vimed_id = val.vimed_id;
                _tempVtn.source_id = val.source_id;
                _tempVtn.source_name = val.source_name;
                _tempVtn.aabb = val.aabb;
                _tempVtn.unique_id = val.unique_id;
                _tempVtn.cad_model_id = val.cad_model_id;
                _tempVtn.display_name = val.display_name;
                _tempVtn.stats = val.stats;
                _tempVtn.invisible = val.invisible;
                _tempVtn.ifcGuidAttrib = val.ifcGuidAttrib;
                _tempVtn.ifcGuidFormat = val.ifcGuidFormat;
            }

            if (value != null)
            {
                CopyVtnToTemp(value);
                byte[] data = VimedTreeNode.SerializeToBytes(_tempVtn);
                AddEntityAttribValue(itemId, attribId, data);
            }
            else
            {
                AddEntityAttribValue(itemId, attribId, (byte[])null);
            }
        }

        /// <summary>
        /// Blobs are not deduplicated: each call inserts a new value row.
        /// </summary>
        void AddEntityAttribValue(int itemId, int attribId, byte[] data)
        {
            var blob = ValueBlob;
            blob.value = data;
            dbc.Insert(blob);

            var entAtt = EntityAttribValue;
            entAtt.entity_id = itemId;
            entAtt.attrib_id = attribId;
            entAtt.value_id = blob.id;
            dbc.Insert(entAtt);
            OnEavAdded?.Invoke(itemId, entAtt.id);
        }

        // makes removing old db
        private static SQLiteConnection CreateDB(string dbPath)
        {
            // An existing file at dbPath is deleted first, so its data is lost and the new schema
            // starts empty.
            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
            }

            var dbc = new SQLiteConnection(dbPath, storeDateTimeAsTicks: true);
            try
            {
                dbc.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
                dbc.ExecuteScalar<string>("PRAGMA locking_mode = EXCLUSIVE");
                dbc.ExecuteScalar<string>("PRAGMA synchronous = OFF");
                dbc.ExecuteScalar<string>("PRAGMA page_size = 4096");
                dbc.ExecuteScalar<string>("PRAGMA encoding = utf16");
                dbc.CreateTable<Hierarhy>();
                dbc.CreateTable<EntityObject>();
                dbc.CreateTable<Attrib>();
                dbc.CreateTable<EntityAttribValue>();
                dbc.CreateTable<ValueBlob>();
                dbc.CreateTable<LevelGridData>();
                dbc.CreateTable<PhaseDesc>();
                dbc.Commit();
            }
            catch (Exception ex)
            {
                // On failure the connection is disposed before rethrowing, so no open handle stays
                // on the file.
                Log.Write(ex.ToString());
                dbc.Dispose();
                throw;
            }
            return dbc;
        }

        /// <summary>
        /// Returns null instead of creating a file when dbPath does not exist.
        /// </summary>
        private static SQLiteConnection OpenDB(string dbPath)
        {
            if (!File.Exists(dbPath))
                return null;
            return new SQLiteConnection(dbPath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Queued so phase rows are written by the worker in order with the other inserts.
        /// </summary>
        public void AddPhase(PhaseDesc phase)
        {
            EnqueueTask(DeferredAction.Create(() => dbc.Insert(phase)));
        }

        /// <summary>
        /// The phase is serialized on the caller's thread, before it is queued.
        /// </summary>
        public void AddPhase(int id, PhaseDef phase)
        {
            var dbPhase = new PhaseDesc()
            {
                id = id,
                value = vim.PhaseDef.SerializeToBytes(phase)
            };
            AddPhase(dbPhase);
        }
        private bool _needDoubleRescale;
        /// <summary>
        /// Does nothing when the model units are feet. Otherwise stores the linear scale and its
        /// square and cube; this has to happen before the worker processes the affected double
        /// attributes.
        /// </summary>
        public void EnableRescaleDoubleValues()
        {
            if (Utils.UnitInfo.Get().units == Units.FEET)
                return;
            _needDoubleRescale = true;
            _linearUnitsScale = Utils.UnitInfo.Get().scale;
            _areaUnitsScale = _linearUnitsScale * _linearUnitsScale;
            _volumeUnitsScale = _linearUnitsScale * _linearUnitsScale * _linearUnitsScale;
        }

        private double _linearUnitsScale;
        private double _areaUnitsScale;
        private double _volumeUnitsScale;
        private readonly Task threadWorkTask;
        private string _cadModelFileName = null;

        /// <summary>
        /// Divides by the scale matching the value type: 7 by the linear scale, 9 by its square, 10
        /// by its cube; other types pass through. Example: with scale 2, a value 10 of type 7
        /// becomes 5, 8 of type 9 becomes 2, 16 of type 10 becomes 2.
        /// </summary>
        private double RescaleDoubleValue(AttribBase attrib, double value)
        {
            // in order to be rescaled the value must not already be in feet, and be a length or area or volume
            switch (attrib.value_type)
            {
                case 7:
                    return value / _linearUnitsScale;
                case 9:
                    return value / _areaUnitsScale;
                case 10:
                    return value / _volumeUnitsScale;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Keeps only the file name part, so a full path ending in model.dat becomes model.dat;
        /// null or empty input leaves the previous name.
        /// </summary>
        public void SetSourceFileName(string modelFileName)
        {
            if (!string.IsNullOrEmpty(modelFileName))
            {
                _cadModelFileName = Path.GetFileName(modelFileName);
            }
        }

        /// <summary>
        /// Runs RightIdFixer and disposes the storage; RightIdFixer.RunAsync describes when it can
        /// be called.
        /// </summary>
        public Task<Dictionary<int, int>> FixRightIdsAndDisposeAsync(CancellationToken token, bool test = false)
        {
            return RightIdFixer.ProcessAsync(this, token, test);
        }

        protected EntityPath CreatePath(string authoringToolId)
        {
            if (authoringToolId == null)
                return EntityPath.CreateFromName(""); //invalid path
            else
            {
                //makes hash of property "full name"
                return EntityPath.CreateFromAuthoringToolId(authoringToolId);
            }
        }

        internal static void dbgClearEvvirelIdMap()
        {
            dbg_scene_evvirel_id.Clear();
        }

        /// <summary>
        /// Static, so repeated evvirel ids are detected across every instance until Reset clears
        /// it.
        /// </summary>
        static HashSet<ulong> dbg_scene_evvirel_id = new HashSet<ulong>();

        /// <summary>
        /// A contiguous run of EntityAttribValue rows: first row id and row count.
        /// </summary>
        public struct EavDesc
        {
            public int eavId;
            public int eavCount;
        }

        /// <summary>
        /// Learns from the stream of single-row inserts which contiguous id range holds each
        /// entity's attribute rows. It relies on each entity's rows being inserted back to back: a
        /// range is recorded for the previous entity when a row for a different entity arrives.
        /// Example: rows 10 to 14 for entity 5, then row 15 for entity 6, records entity 5 as (10,
        /// 5).
        /// </summary>
        public class EavDescCache
        {
            readonly Dictionary<int, EavDesc> _eavIds = new Dictionary<int, EavDesc>(100000);

            int _currentEntityId;
            int _startingEavId;
            int _currentEavId;

            /// <summary>
            /// False after a copy or a clear, so the current entity's rows are not recorded as a
            /// range when the next entity starts.
            /// </summary>
            bool _shouldAddEavDesc = true;

            public void Clear()
            {
                _eavIds.Clear();
                _shouldAddEavDesc = false;
            }

            /// <summary>
            /// Closes the current entity's range just before eavFirstId, then makes entityId
            /// current.
            /// </summary>
            void OnNewEntity(int entityId, int eavFirstId)
            {
                if (_shouldAddEavDesc)
                {
                    _eavIds.Add(_currentEntityId, new EavDesc { eavId = _startingEavId, eavCount = eavFirstId - _startingEavId });
                }
                _currentEntityId = entityId;
            }

            public void OnEavAdded(int entityId, int eavId)
            {
                _currentEavId = eavId;
                if (_currentEntityId != entityId)
                {
                    OnNewEntity(entityId, eavId);
                    _startingEavId = eavId;
                    _shouldAddEavDesc = true;
                }
            }

            /// <summary>
            /// Called just before an in-SQL copy: closes the current entity's range at the newest
            /// row, makes the instance current without recording its range, since its copied rows
            /// raise no events, and returns the source's range. Throws KeyNotFoundException when
            /// the source's range was never recorded, for example after a cache clear.
            /// </summary>
            public EavDesc GetEavDescForCopy(int instanceEntityId, int sourceEntityId)
            {
                OnNewEntity(instanceEntityId, _currentEavId + 1);
                _shouldAddEavDesc = false;
                return _eavIds[sourceEntityId];
            }
        }

        /// <summary>
        /// Copies a source entity's attribute rows to an instance entity inside SQLite, using the
        /// source's row range from EavDescCache.
        /// </summary>
        sealed class AttributeValuesCopier
        {
            private readonly EntityStorage _storage;
            private readonly EavDescCache _eavDescCache = new EavDescCache();

            /// <summary>
            /// Built on the first copy and reused for every later one; disposed with the copier.
            /// </summary>
            private CommandProxy _copyCommand;

            /// <summary>
            /// One shared action, enqueued each time the cache has to be cleared; it is not pooled.
            /// </summary>
            public readonly CacheDropAction CacheDropActionInstance;

            public sealed class CopyAction : PooledAction<CopyAction>
            {
                int _instanceEntityId;
                int _sourceEntityId;

                public static CopyAction Acquire(int instanceEntityId, int sourceEntityId)
                {
                    var a = PooledAction<CopyAction>.Acquire();

                    a._instanceEntityId = instanceEntityId;
                    a._sourceEntityId = sourceEntityId;

                    return a;
                }

                protected override void Execute(EntityStorage exerciser)
                {
                    exerciser._attribValuesCopier.CopyEntityAttributes(_instanceEntityId, _sourceEntityId);
                }
            }

            public sealed class CacheDropAction : IDeferredAction
            {
                readonly AttributeValuesCopier _copier;

                public CacheDropAction(AttributeValuesCopier copier)
                {
                    _copier = copier;
                }

                public void Invoke(EntityStorage exerciser)
                {
                    _copier.DropCache();
                }
            }

            public AttributeValuesCopier(EntityStorage storage)
            {
                _storage = storage;
                CacheDropActionInstance = new CacheDropAction(this);

                // Subscribes the cache to every later single-row insert; Dispose unsubscribes it.
                storage.OnEavAdded += _eavDescCache.OnEavAdded;
            }

            public void Dispose()
            {
                _copyCommand?.Dispose();
                _storage.OnEavAdded -= _eavDescCache.OnEavAdded;
            }

            private void DropCache()
            {
                _eavDescCache.Clear();
            }

            /// <summary>
            /// The path and evvirel id attributes must exist by the first copy, since their ids are
            /// written into the SQL text here. Each run copies up to LIMIT rows from the given id
            /// on, skipping those two attributes, and NULL lets SQLite assign new row ids.
            /// </summary>
            private static CommandProxy CreateCommand(EntityStorage storage)
            {
                int pathAttribId = storage.FindAttribByInternalValues(EntityAttributes.EntityPathAttrib).id;
                int evvirelIdAttribId = storage.FindAttribByInternalValues(EntityAttributes.EvvirelIdAttrib).id;

                return new CommandProxy(storage.dbc
                    , "INSERT INTO EntityAttribValue "
                        + "SELECT NULL id, ? entity_id, attrib_id, value_id FROM EntityAttribValue "
                        + $"WHERE id >= ? AND attrib_id NOT IN ({pathAttribId}, {evvirelIdAttribId})"
                        + "LIMIT ?"
                        );
            }

            private void CopyEntityAttributes(int instanceEntityId, int sourceEntityId)
            {
                var eavDesc = _eavDescCache.GetEavDescForCopy(instanceEntityId, sourceEntityId);

                int attribCount = eavDesc.eavCount - 2; // need to exclude two attribs: object path and evvirel id

                _copyCommand = _copyCommand ?? CreateCommand(_storage);

                // The arguments fill the three placeholders in order: instance id, first source
                // row id, row count. Example: a source range (10, 6) that includes its path and
                // evvirel id gives a LIMIT of 4.
                _copyCommand.With(instanceEntityId, eavDesc.eavId, attribCount);
            }
        }
        /// <summary>
        /// Producer side: enqueue under the lock and pulse so a worker blocked in Monitor.Wait
        /// wakes up; callable from any thread.
        /// </summary>
        private void EnqueueTask(IDeferredAction task)
        {
            lock (_lock)
            {
                tasks.Enqueue(task);
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// Turns a unique id into a 22-character IFC GUID. A 45-character id is read as a
        /// 36-character GUID, a separator and an 8-digit hex number that is XORed into the GUID's
        /// last 8 hex digits; 22-character text is returned as is; anything else is parsed as a
        /// GUID and converted. Returns null for null or empty input and for text that does not
        /// parse.
        /// </summary>
        public static string ConvertIfcGuid(string unique_id)
        {
            if (string.IsNullOrEmpty(unique_id))
                return null;

            string ifcGuid = null;
            string guidText = unique_id;
            if (guidText.Length == 45)
            {
                // Constructing a Guid here only checks the first 36 characters; malformed input
                // throws FormatException.
                new System.Guid(guidText.Substring(0, 36));
                int elementId = int.Parse(guidText.Substring(37), NumberStyles.AllowHexSpecifier);
                // Example: last GUID digits 00000010 and element id 00000003 give 00000013.
                int lastPart = int.Parse(guidText.Substring(28, 8), NumberStyles.AllowHexSpecifier) ^ elementId;
                guidText = guidText.Substring(0, 28) + lastPart.ToString("x8");
            }

            // Checked after the rewrite, so a converted 45-character id, now 36 characters, goes
            // to the GUID branch.
            if (guidText.Length == 22)
            {
                ifcGuid = guidText;
            }
            else if (System.Guid.TryParse(guidText, out System.Guid parsedGuid))
            {
                ifcGuid = IfcGuid.ToIfcGuid(parsedGuid);
            }
            else
            {
                Log.WriteError("Error parsing ifc guid: " + guidText, (Exception)null);
            }
            return ifcGuid;
        }

        /// <summary>
        /// Node types whose numeric value is 1, 2 or 3 get no IFC GUID; every other value does.
        /// </summary>
        private static bool IsBATIdNodeType(HierarchyNodeType nodeType)
        {
            switch ((int)nodeType)
            {
                case 1:
                case 2:
                case 3:
                    return false;
                default:
                    return true;
            }
        }

        private void StoreDiscipline(int item_id, int discipline)
        {
            // Stores the value 1 under each attribute returned for the discipline flags.
            foreach (var attrib in GetDisciplineAttribs(discipline))
            {
                AddAttribute(item_id, attrib, (long)1);
            }
        }

        /// <summary>
        /// Получает атрибуты соответствующие hub категориям сцены, на основе значений Discipline при создании сцены
        /// при расширении списка Discipline/HubCategory необходимо их дополнять в список attribs
        /// Категории соответствию списку - ArchFilter.DefaultCategoryHiArch - вариант который для нас наиболее подходит
        /// </summary>
        public static IEnumerable<Attrib> GetDisciplineAttribs(int discipline)
        {
            // Each set flag adds its own attribute, so a combined value such as Architectural plus
            // Structural yields two.
            var disc = (SViewPoint.ViewDiscipline)discipline;

            if(disc.HasFlag(SViewPoint.ViewDiscipline.Architectural))
            {
                yield return EntityAttributes.EvvirelDisciplineArchAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Structural) )
            {
                yield return EntityAttributes.EvvirelDisciplineStructAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Mechanical))
            {
                yield return EntityAttributes.EvvirelDisciplineMechAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Electrical))
            {
                yield return EntityAttributes.EvvirelDisciplineElecAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Plumbing))
            {
                yield return EntityAttributes.EvvirelDisciplinePipesAttrib;
            }
        }

        /// <summary>
        /// Shorthand without an IFC GUID and with discipline 0.
        /// </summary>
        public void StoreEvvirelParams(int itemId, HierarchyNodeType nodeType, string authoringToolId, EntityPath path)
        {
            StoreEvvirelParams(itemId, nodeType, authoringToolId, null, path, 0);
        }

        /// <summary>
        /// Queues, in this order, the node type, the authoring tool id, the converted IFC GUID, the
        /// path with its evvirel id and the discipline flags. Missing both id and path only logs
        /// once; the path is then built from an empty name.
        /// </summary>
        public void StoreEvvirelParams(int itemId, HierarchyNodeType nodeType, string authoringToolId, string ifcGuid, EntityPath path, int discipline = 0)
        {
            if (path == null && authoringToolId == null)
            {
                Log.WriteOnce("Both 'authoringToolId' and 'path' must not be null");
            }

            // The int goes through the long overload, so the node type lands directly in value_id,
            // which the post-processing queries compare against.
            AddAttribute(itemId, EntityAttributes.EvvirelNodeTypeAttrib, (int)nodeType);

            if (authoringToolId != null)
            {
                AddAttribute(itemId, EntityAttributes.EvvirelAuthoringToolIdAttrib, authoringToolId);
            }

            if (ifcGuid != null && IsBATIdNodeType(nodeType))
            {
                string convertedIfcGuid = ConvertIfcGuid(ifcGuid);
                // An id that does not parse stores null as the IFC GUID value.
                AddAttribute(itemId, EntityAttributes.EvvirelIfcGuidAttrib, convertedIfcGuid);
            }

            if (path == null)
            {
                path = CreatePath(authoringToolId);
            }
            StorePathAndEvvirelId(itemId, path);
            StoreDiscipline(itemId, discipline);
        }

        /// <summary>
        /// The evvirel id is the path's hash; these two are the attributes AttributeValuesCopier
        /// leaves out when copying. The repeat check runs only when the global setting is on and
        /// only logs.
        /// </summary>
        public void StorePathAndEvvirelId(int itemId, EntityPath path)
        {
            byte[] pathS = EntityPath.SerializeToBytes(path);
            AddAttribute(itemId, EntityAttributes.EntityPathAttrib, pathS);
            AddAttribute(itemId, EntityAttributes.EvvirelIdAttrib, path.Hash);

            if (ralveto.Utils.GlobalConfig.SettingsInstance.CheckUniqueEvvirelId)
            {
                if (dbg_scene_evvirel_id.Contains(path.Hash))
                {
                    Log.WarningOnce(3, $"dbg: EvvirelId '{path.Hash}' already exist in scene");
                    return;
                }
                dbg_scene_evvirel_id.Add(path.Hash);
            }
        }

        /// <summary>
        /// Overwrites display names on the shared static descriptors, so every storage and every
        /// other user of them sees the localized text.
        /// </summary>
        static void SetupLocalizedAttributes()
        {
            // set localized attributes values
            EntityAttributes.NwNameAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwNameAttrib.display_name = Resources.NwNameAttribName;
            EntityAttributes.NwTypeAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwTypeAttrib.display_name = Resources.NwTypeAttribName;
            EntityAttributes.NwLayerAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwLayerAttrib.display_name = Resources.NwLayerAttribName;
            EntityAttributes.NwSourceFileNameAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwSourceFileNameAttrib.display_name = Resources.NwSourceFileNameAttribName;
            EntityAttributes.NwSourceFileAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwSourceFileAttrib.display_name = Resources.NwSourceFileAttribName;

            EntityAttributes.EvvirelAuthoringToolAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelAuthoringToolAttrib.display_name = Resources.EvvirelAuthoringToolAttribName;
            EntityAttributes.EvvirelExportAuthorAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelExportAuthorAttrib.display_name = Resources.EvvirelExportAuthorAttribName;
            EntityAttributes.EvvirelExportTimeStampAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelExportTimeStampAttrib.display_name = Resources.EvvirelExportTimeStampAttribName;

            var locDic = new Dictionary<string, string>
            {
                {"LcOaNode", Resources.NwItemCategoryName},
                {"LcOaSceneBaseUserName", Resources.NwNameAttribName},
                {"LcRevitData_Type", Resources.LcRevitData_Type}
            };
            Constants.InitLocalized(locDic);
        }
    }
}
