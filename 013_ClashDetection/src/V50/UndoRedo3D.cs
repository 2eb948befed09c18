/*
 * Keeps an undo/redo history of the 3D scene as a list of Change entries plus a cursor
 * (currentIndex), where each entry bundles parts for camera, section cut, selection, visual
 * operations, link reloads and scene transforms. Scene events and the public Notify methods
 * produce lightweight IChangeData descriptors. These either go straight into history or are
 * buffered while an accumulation scope is open, and LateTick reopens such a scope every frame so
 * one frame's events become one entry. Undo restores snapshot-type parts from the nearest earlier
 * entry that has them, while link and transform parts carry both states and are reversed in place.
 * Undo and Redo apply parts inside an ignore scope so the resulting scene events are not recorded
 * again. Old entries are trimmed from the front once estimated memory passes a platform limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;
using vim;
using aux;
using Vector3 = UnityEngine.Vector3;

namespace V50
{
    public class UndoRedo3D
    {
        /// <summary>
        /// Set once in the constructor from the standalone/tablet constants below; compared against
        /// the summed TotalMemoryTaken of all entries when trimming old history.
        /// </summary>
        readonly int ALLOWED_MEMORY_TAKEN;
        /// <summary>
        /// Trimming never leaves fewer entries than this, and no trimming is attempted at all while
        /// the count is at or below it.
        /// </summary>
        readonly int MIN_HISTORY_LENGTH;

        const int MIN_HISTORY_LENGTH_TABLET = 2;
        const int MIN_HISTORY_LENGTH_STANDALONE = 4;

        const int ALLOWED_MEMORY_TAKEN_TABLET = 200000;
        const int ALLOWED_MEMORY_TAKEN_STANDALONE = 7000000;

        /// <summary>
        /// Enum values in declaration order; CreateChange walks them in this order, so parts inside
        /// a new Change are stored camera first, then section cut, selection, visual, links,
        /// transform.
        /// </summary>
        IEnumerable<ChangeType> allChangeTypes;
        /// <summary>
        /// History entries, oldest first; currentIndex points at the entry that reflects the
        /// current scene, entries after it form the redo chain.
        /// </summary>
        List<Change> changes = new List<Change>();
        /// <summary>
        /// -1 means an empty history; after any store or insert it is a valid index into changes.
        /// </summary>
        int currentIndex = -1;

        /// <summary>
        /// Nesting counter for GetIgnoreChangesDisposable scopes; while above zero, every
        /// notification and tick-driven camera recording is dropped.
        /// </summary>
        int ignoreCounter = 0;
        /// <summary>
        /// Set while a camera part is being applied, so the camera flight it starts is not
        /// recorded; Tick clears it once the fly coroutine has stopped.
        /// </summary>
        bool ignoreSingleCameraChanges = false;

        /// <summary>
        /// Descriptors buffered while accumulateCounter &gt; 0; they are turned into one Change
        /// when the last scope closes.
        /// </summary>
        List<IChangeData> accumulatedChanges = new List<IChangeData>();
        int accumulateCounter = 0;

        /// <summary>
        /// Tick records a new camera entry only when the last recorded one is older than 5 seconds
        /// and the camera has moved more than 20 units away (400 is 20 squared).
        /// </summary>
        const float CAMERA_RECORD_TIME = 5;
        const float CAMERA_RECORD_DISTANCE_SQR = 400;
        const int ANY_HISTORY_MEMORY_TAKEN = 1000; //constant for any history - for example, 1000 symbols in a string or one simple point.
                                                   //Need to take it into account when calculating memory consumption.


        public static UndoRedo3D Instance => LSingleton<UndoRedo3D>.Instance;
        /// <summary>
        /// Null whenever SceneBuilder has no instance; the selection and visual parts use it both
        /// to capture and to clear state.
        /// </summary>
        static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

        /// <summary>
        /// Static shortcut for callers that want several events merged into one history entry;
        /// dispose the result to flush.
        /// </summary>
        public static IDisposable AccumulateChangesS()
        {
            return Instance.AccumulateChanges();
        }

        /// <summary>
        /// Declaration order drives the order of parts in a new Change (see allChangeTypes).
        /// </summary>
        enum ChangeType { CAMERA = 1, SECTION_CUT = 2, SELECTION = 3, VISUAL_OPS = 4, LINKS_RELOAD = 5, SCENE_TRANSFORM = 6 }
        /// <summary>
        /// Fallback used by Undo when no earlier entry holds a part of this type: camera keeps the
        /// current view, section cut, selection and visual parts get null state. Links and
        /// transform return null and callers skip null, though Undo handles those two types before
        /// reaching here.
        /// </summary>
        IChangePart GetFakeResetChange(ChangeType changeType)
        {
            switch (changeType)
            {
                case ChangeType.CAMERA:
                    return CameraChange.CreateCurrent();
                case ChangeType.SECTION_CUT:
                    return new SectionCutChange(null);
                case ChangeType.SELECTION:
                    return new SelectionChange(null, 0);
                case ChangeType.VISUAL_OPS:
                    return new VisualChange(null, 0);
                case ChangeType.LINKS_RELOAD:
                    return null;
                case ChangeType.SCENE_TRANSFORM:
                    return null;
            }

            Debug.LogError($"Exception: unexpected type: {changeType}");
            return null;
        }
        /// <summary>
        /// True only for links reload and scene transform, whose parts store both the old and new
        /// state and can be reversed by themselves. The other types are snapshots of the state
        /// after a change, so undoing them means reapplying the previous snapshot.
        /// </summary>
        bool HasBothChangeStates(ChangeType changeType)
        {
            switch (changeType)
            {
                case ChangeType.CAMERA:
                    return false;
                case ChangeType.SECTION_CUT:
                    return false;
                case ChangeType.SELECTION:
                    return false;
                case ChangeType.VISUAL_OPS:
                    return false;
                case ChangeType.LINKS_RELOAD:
                    return true;
                case ChangeType.SCENE_TRANSFORM:
                    return true;
            }

            Debug.LogError($"Exception: unexpected type: {changeType}");
            return false;
        }
        bool IgnoreChanges => ignoreCounter > 0;

        /// <summary>
        /// Observable flags for UI buttons; RefreshCanUndoRedo must be called after every change to
        /// changes or currentIndex to keep them in sync.
        /// </summary>
        readonly EventedProperty<bool> _canUndo = new EventedProperty<bool>();
        public IGetEventedProperty<bool> CanUndo => _canUndo;
        readonly EventedProperty<bool> _canRedo = new EventedProperty<bool>();
        public IGetEventedProperty<bool> CanRedo => _canRedo;
        /// <summary>
        /// Accumulation scope opened by the last LateTick; held so the next LateTick can close it
        /// and flush that frame's events.
        /// </summary>
        IDisposable tickAccumulation;



        /// <summary>
        /// The platform is read once here, so limits do not follow later changes of Is_Standalone.
        /// Subscribes to scene and project events that clear history or record changes.
        /// </summary>
        public UndoRedo3D()
        {
            ALLOWED_MEMORY_TAKEN = GlobalObservers.Is_Standalone.Value ? ALLOWED_MEMORY_TAKEN_STANDALONE : ALLOWED_MEMORY_TAKEN_TABLET;
            MIN_HISTORY_LENGTH = GlobalObservers.Is_Standalone.Value ? MIN_HISTORY_LENGTH_STANDALONE : MIN_HISTORY_LENGTH_TABLET;

            allChangeTypes = EnumUtil.GetValues<ChangeType>();
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            SceneBuilder.OnChangedVisualState += HandleChangedVisualState;
            SceneLoader.Instance.SceneLoaded += Instance_SceneLoaded;
            SceneBuilder.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;
            RefreshCanUndoRedo();
        }

        /// <summary>
        /// Undo needs currentIndex &gt;= 1 because entry 0 is the base state with nothing before it
        /// to restore. Redo needs at least one entry after currentIndex.
        /// </summary>
        void RefreshCanUndoRedo()
        {
            _canUndo.Value = currentIndex >= 1 && currentIndex < changes.Count; //undo can't roll back camera position. undo can't be last if it's camera position
            _canRedo.Value = currentIndex >= 0 && currentIndex < changes.Count - 1; // redo doesn't happen if we are at the last element of chain
        }

        /// <summary>
        /// Builds the list of parts to restore for the entry at currentIndex, moves the cursor back
        /// one step, then applies the parts with recording suppressed.
        /// </summary>
        public async Task Undo_WithBlockUI()
        {
            // Runs before the bounds check so the present camera view can be reached again via
            // Redo; this may insert an entry right after currentIndex.
            SaveCurrentCameraPosInRedoIfNoNearUndoRedoCameraPositions();

            if (currentIndex >= 1 && currentIndex < changes.Count)
            {
                var change = changes[currentIndex];
                var changeParts = new List<IChangePart>();
                // Part types come in the stored order of the entry's parts, and each type is
                // resolved separately.
                foreach (var changeType in change.GetChangeTypes())
                {
                    if (HasBothChangeStates(changeType))
                    {
                        changeParts.Add(change.GetChangePartByType(changeType));
                        continue;
                    }

                    // FindLastIndex with a start index searches backward from currentIndex - 1 to
                    // 0, so this finds the newest earlier snapshot of the type. Example: entries
                    // [camera+visual, camera, visual], undoing index 2 restores the visual part of
                    // index 0.
                    var prevChangeWithType = changes.FindLastIndex(currentIndex - 1, ch => ch.HasFlag(changeType));
                    if (prevChangeWithType >= 0)
                    {
                        changeParts.Add(changes[prevChangeWithType].GetChangePartByType(changeType));
                    }
                    else
                    {
                        // No earlier snapshot exists, so the type is reset to its empty state
                        // instead.
                        var res = GetFakeResetChange(changeType);
                        if (res != null) { changeParts.Add(res); }
                    }
                }

                // The cursor and buttons are updated before the awaited apply, so the UI already
                // shows the new position while the scene is being restored.
                currentIndex--;
                RefreshCanUndoRedo();

                // Suppresses the scene events raised by applying the parts, so undo does not
                // create new history; the counter drops again when the scope ends, even after the
                // await.
                using (GetIgnoreChangesDisposable())
                    await Apply_WithBlockUI(changeParts, true);

                RefreshCanUndoRedo();
            }
        }


        /// <summary>
        /// Saves the current camera position as an entry directly after currentIndex unless it lies
        /// within 20 units of the nearest camera snapshot at or before the cursor, or of the
        /// nearest one after it. This lets Redo return to where the user was before undoing.
        /// </summary>
        void SaveCurrentCameraPosInRedoIfNoNearUndoRedoCameraPositions()
        {
            var tooCloseToUndo = false;
            var tooCloseToRedo = false;
            var lastCameraChange = GetLastCameraChange(out float _); //find last camera change under current index change
            if (lastCameraChange != null)
            {
                var distanceBtwPoints = lastCameraChange.pos - CameraChange.CurrentPosition();
                tooCloseToUndo = distanceBtwPoints.magnitude < 20;
            }
            var nextCameraChange = GetNextCameraChange();
            if (nextCameraChange != null)
            {
                var distanceBtwPoints = nextCameraChange.pos - CameraChange.CurrentPosition();
                tooCloseToRedo = distanceBtwPoints.magnitude < 20;
            }

            if (!tooCloseToUndo && !tooCloseToRedo)
            {
                // CreateChange reads the camera state now; the entry is inserted without moving
                // currentIndex, so it becomes the first redo step and does not clear the redo
                // chain.
                var cameraChange = CreateChange(new List<IChangeData> { new ChangeDataCamera() }); //save current pos in redo-chain        
                var position = currentIndex + 1;
                // position is at least 0 since currentIndex is never below -1, and Insert accepts
                // an index equal to Count to append.
                if (position >= 0 && position <= changes.Count)
                {
                    changes.Insert(position, cameraChange);
                }
            }
        }

        /// <summary>
        /// Moves the cursor forward one step and applies that entry's parts with undo = false, so
        /// two-state parts use their target state and snapshots are applied as stored.
        /// </summary>
        public async Task Redo_WithBlockUI()
        {
            if (currentIndex >= 0 && currentIndex < changes.Count - 1)
            {
                var position = currentIndex + 1;
                // A copy is needed because ApplyVisualAndSelectionTogether removes items from the
                // list it receives, which must not alter the stored entry.
                var changesList = changes[position].GetChangePartsCopy();
                currentIndex++;
                RefreshCanUndoRedo();

                using (GetIgnoreChangesDisposable())
                    await Apply_WithBlockUI(changesList, false);

                RefreshCanUndoRedo();
            }
        }

        /// <summary>
        /// Records a camera-only entry on request. With ignoreIfCloseToLastPosition it records only
        /// when the camera is more than 10 units from the last camera snapshot at or before the
        /// cursor, or when there is none.
        /// </summary>
        public void NotifyCameraChanged(bool ignoreIfCloseToLastPosition = false)
        {
            if (IgnoreChanges || ignoreSingleCameraChanges) { return; }

            bool needToChange = false;
            if (!ignoreIfCloseToLastPosition)
            {
                needToChange = true;
            }
            else
            {
                needToChange = false;
                var change = GetLastCameraChange(out float _); //find last camera change
                if (change != null)
                {
                    if ((CameraChange.CurrentPosition() - change.pos).magnitude > 10)
                    {
                        needToChange = true;
                    }
                }
                else
                {
                    needToChange = true;
                }

            }
            if (needToChange)
            {
                AccumulateOrAddNewChange(new ChangeDataCamera());
            }
        }

        /// <summary>
        /// The two sets are kept as given by reference; Undo reloads current and Redo reloads
        /// willBe.
        /// </summary>
        public void NotifyLinksReload(HashSet<EntityID> current, HashSet<EntityID> willBe)
        {
            if (IgnoreChanges) { return; }

            AccumulateOrAddNewChange(new ChangeDataLinksReload(current, willBe));
        }

        /// <summary>
        /// Recorded before the transform happens, holding both ends, so Undo and Redo can set
        /// either state directly.
        /// </summary>
        public void NotifyGonnaChangeTrasform(EntityID sceneId, UnitTransform transformFrom, UnitTransform transformTo)
        {
            if (IgnoreChanges) { return; }

            AccumulateOrAddNewChange(new ChangeDataSceneTransform(sceneId, transformFrom, transformTo));
        }


        public void NotifySectionCutChanged()
        {
            HandleSectionCutChanged();
        }

        /// <summary>
        /// Clipping-mode changes caused by map clipping are not recorded.
        /// </summary>
        private void SceneBuilder2_ClippingModeChanged(bool byMapClipping)
        {
            if (!byMapClipping)
            {
                HandleSectionCutChanged();
            }
        }

        /// <summary>
        /// Records camera and section cut together, so undoing restores the view that went with the
        /// cut.
        /// </summary>
        private void HandleSectionCutChanged()
        {
            if (IgnoreChanges) { return; }

            var changesData = new List<IChangeData>{ 
                    new ChangeDataCamera()
                    , new ChangeDataSectionCut()
                };

            AccumulateOrAddNewChange(changesData);
        }

        /// <summary>
        /// Empty when none of the watched flags is set; AddNewChange then ignores it, and
        /// accumulation just adds nothing.
        /// </summary>
        private void HandleChangedVisualState(SceneBuilder.ChangedVisualState visualChange)
        {
            if (IgnoreChanges) { return; }

            var changesData = ExtractChanges(visualChange);

            AccumulateOrAddNewChange(changesData);
        }

        /// <summary>
        /// Closes the previous frame's accumulation scope, which flushes that frame's events as one
        /// entry when no other scope is open, then opens a new one. Until the first LateTick,
        /// events are stored immediately.
        /// </summary>
        public void LateTick()
        {
            tickAccumulation?.Dispose();
            tickAccumulation = AccumulateChanges();
        }

        /// <summary>
        /// Clears ignoreSingleCameraChanges only once the camera flight started by an applied
        /// camera part has finished.
        /// </summary>
        public void Tick()
        {
            TickCameraChanges();

            if (ignoreSingleCameraChanges && !Singleton<AdvancedCamera>.Instance.IsFlyCoroutineRunning)
            {
                ignoreSingleCameraChanges = false;
            }
        }


        /// <summary>
        /// Loading a scene starts a fresh history; the accumulation buffer and counters are left as
        /// they are.
        /// </summary>
        private void Instance_SceneLoaded()
        {
            Clear();
        }

        private void HandleProjectUnloading(ralveto.Project arg1, bool arg2)
        {
            Clear();
        }

        /// <summary>
        /// Records the camera periodically while the user moves around. Example: last camera
        /// snapshot taken at time 10 at (0,0,0), now time 16 and camera at (25,0,0): 6 &gt; 5 and
        /// 625 &gt; 400, so a camera entry is added. With no camera snapshot at all, one is
        /// recorded at once.
        /// </summary>
        private void TickCameraChanges()
        {
            if (!IgnoreChanges && !ignoreSingleCameraChanges && SceneBuilder.Instance != null)
            {
                var change = GetLastCameraChange(out float cameraTime); //find last camera change
                var needToChange = false;
                if (change != null)
                {
                    var camera = UnityHelpers.CameraTransform;
                    var cameraPosition = camera.position;

                    // Time is taken from the entry that holds the camera part, which may be a
                    // combined entry created for other reasons.
                    var time = Time.time - cameraTime;
                    var distanceSqr = (change.pos - cameraPosition).sqrMagnitude;

                    needToChange = time > CAMERA_RECORD_TIME && distanceSqr > CAMERA_RECORD_DISTANCE_SQR;
                }
                else
                {
                    needToChange = true;
                }

                if (needToChange)
                {
                    AccumulateOrAddNewChange(new ChangeDataCamera());
                }
            }
        }


        /// <summary>
        /// FindIndex with a start index searches forward to the end, so this returns the first
        /// camera snapshot in the redo chain, or null.
        /// </summary>
        CameraChange GetNextCameraChange()
        {
            CameraChange resultChange = null;
            int nextIndex = currentIndex + 1;
            // Needed because FindIndex throws when the start index is past the end, which happens
            // when currentIndex is the last entry.
            if (changes.IsIndexInRange(nextIndex))
            {
                var position = changes.FindIndex(nextIndex, change => change.HasFlag(ChangeType.CAMERA));
                if (position >= 0)
                {
                    resultChange = changes[position].GetChangePartByType(ChangeType.CAMERA) as CameraChange;
                }
            }
            return resultChange;
        }

        /// <summary>
        /// Returns the newest camera snapshot at or before currentIndex and the Time.time of its
        /// entry; time stays 0 when none is found.
        /// </summary>
        private CameraChange GetLastCameraChange(out float time)
        {
            CameraChange resultChange = null;
            time = 0;
            // Also guards the empty history (currentIndex -1), for which FindLastIndex would
            // throw.
            if (changes.IsIndexInRange(currentIndex))
            {
                var position = changes.FindLastIndex(currentIndex, change => change.HasFlag(ChangeType.CAMERA));
                if (position >= 0)
                {
                    resultChange = changes[position].GetChangePartByType(ChangeType.CAMERA) as CameraChange;
                    time = changes[position].time;
                }
            }
            return resultChange;
        }

        /// <summary>
        /// Counter-based, so scopes can nest; each disposer decrements the counter once
        /// IgnoreDisposed runs.
        /// </summary>
        public IDisposable GetIgnoreChangesDisposable()
        {
            var disposer = new ActionDisposer(IgnoreDisposed);
            ignoreCounter++;
            return disposer;
        }

        private void IgnoreDisposed()
        {
            ignoreCounter--;
        }

        /// <summary>
        /// Counter-based nesting; descriptors are buffered until the last open scope is disposed,
        /// at which point they become a single Change.
        /// </summary>
        public IDisposable AccumulateChanges()
        {
            var disposer = new ActionDisposerOnce(AccumulatorDisposed);
            accumulateCounter++;

            return disposer;
        }

        /// <summary>
        /// A negative count means more disposals than scopes were opened; it is logged and reset to
        /// 0, which also triggers a flush.
        /// </summary>
        private void AccumulatorDisposed()
        {
            accumulateCounter--;
            if (accumulateCounter < 0)
            {
                Debug.LogError("UndoRedo unexpected accumulateCounter");
                accumulateCounter = 0;
            }
            if (accumulateCounter == 0)
            {
                AddAccumulatedChanges();
            }
        }

        private void AccumulateChanges(List<IChangeData> changesData)
        {
            accumulatedChanges.AddRange(changesData);
        }


        /// <summary>
        /// Without a tree model the buffered events are dropped rather than stored, since selection
        /// and visual snapshots could not be captured.
        /// </summary>
        private void AddAccumulatedChanges()
        {
            if (SceneBuilder.Instance?.TreeModel == null)
            {
                accumulatedChanges.Clear();
                return;
            }

            if (accumulatedChanges.Count > 0)
            {
                // The buffer is copied and cleared before storing, so it is empty again before any
                // part is created.
                var tempChanges = new List<IChangeData>(accumulatedChanges);
                accumulatedChanges.Clear();
                AddNewChange(tempChanges);
            }
        }

        /// <summary>
        /// Visual and selection changes are stored together with a camera and section-cut snapshot,
        /// so undoing them also brings back the view and cut that were active at that time.
        /// </summary>
        private List<IChangeData> ExtractChanges(SceneBuilder.ChangedVisualState visualChange)
        {
            var changesData = new List<IChangeData>();

            if (visualChange.Color || visualChange.Hidden || visualChange.Require || visualChange.Transparency)
            {
                changesData.Add(new ChangeDataVisual());
            }
            if (visualChange.Selection)
            {
                changesData.Add(new ChangeDataSelection());
            }
            if (changesData.Count > 0)
            {
                changesData.Add(new ChangeDataCamera());
                changesData.Add(new ChangeDataSectionCut());
            }
            return changesData;
        }

        private void AccumulateOrAddNewChange(IChangeData changesData)
        {
            AccumulateOrAddNewChange(new List<IChangeData> { changesData });
        }

        /// <summary>
        /// Single entry point for all recording: buffered while any accumulation scope is open,
        /// otherwise stored at once.
        /// </summary>
        private void AccumulateOrAddNewChange(List<IChangeData> changesData)
        {
            if (accumulateCounter > 0)
            {
                AccumulateChanges(changesData);
            }
            else
            {
                AddNewChange(changesData);
            }
        }

        /// <summary>
        /// Null or empty lists create nothing.
        /// </summary>
        private void AddNewChange(List<IChangeData> changesData)
        {
            if (changesData?.Count > 0)
            {
                var change = CreateChange(changesData);
                AddNewChange(change);
            }
        }

        /// <summary>
        /// A camera-only entry is inserted after the cursor and keeps the redo chain, so looking
        /// around never discards redo steps. Any other entry first drops everything after the
        /// cursor and is then appended.
        /// </summary>
        private void AddNewChange(Change change)
        {
            if (change != null)
            {
                if (change.IsSingleCameraChange()) //single camera change - just add to undo, do not clear history, do not force preparation for redo, do not change change-history from app
                {
                    InsertChangeInUndo(change);
                    ClearHistoryByMemoryLimit();
                }
                else
                {
                    // A real edit invalidates the redo chain, so it is removed before the new
                    // entry becomes the last one.
                    ClearRedo();
                    StoreChangeInUndo(change);
                }
                ClearHistoryByMemoryLimit();
            }
        }

        /// <summary>
        /// Merges descriptors into one Change, keeping only the last descriptor of each type;
        /// snapshot parts read the scene state now, not when the event fired. Example: [Camera,
        /// Visual, Selection, Camera, SectionCut] gives one entry with camera, section cut,
        /// selection and visual parts. Returns null when no descriptor matches.
        /// </summary>
        private Change CreateChange(List<IChangeData> changesData)
        {
            Change change = null;
            foreach (var changeType in allChangeTypes)
            {
                var data = changesData.FindLast(ch => ch.changeType == changeType);
                if (data != null)
                {
                    // All parts share this time stamp, which TickCameraChanges compares against.
                    if (change == null) { change = new Change(Time.time); }
                    FillChange(change, data);
                }
            }

            return change;
        }

        /// <summary>
        /// Places the entry right after the cursor and moves the cursor onto it, so any redo
        /// entries stay after it. Logs an error when that position is outside 0..Count.
        /// </summary>
        private void InsertChangeInUndo(Change change)
        {
            var position = currentIndex + 1;
            if (position >= 0 && position <= changes.Count)
            {
                changes.Insert(position, change);
                currentIndex = position;
                RefreshCanUndoRedo();
            }
            else
            {
                Debug.LogError($"Exception: unable to insert change. Index: {currentIndex}, Count: {changes.Count}");
            }
        }

        /// <summary>
        /// Appends at the end and moves the cursor there; callers clear the redo chain first.
        /// </summary>
        private void StoreChangeInUndo(Change change)
        {
            changes.Add(change);
            currentIndex = changes.Count - 1;
            RefreshCanUndoRedo();
        }

        /// <summary>
        /// Sums memory only when there are more entries than the minimum, so short histories are
        /// never trimmed.
        /// </summary>
        private void ClearHistoryByMemoryLimit()
        {
            if (changes.Count > MIN_HISTORY_LENGTH)
            {
                long memomyTaken = changes.Sum(change => change.TotalMemoryTaken);
                memomyTaken = ClearUndoList(memomyTaken);
                RefreshCanUndoRedo();
            }
        }

        /// <summary>
        /// Removes the oldest entries while the total exceeds the limit, never removing the entry
        /// at currentIndex or going below MIN_HISTORY_LENGTH. Example on tablet (limit 200000, min
        /// 2): five entries of 150000, 50000, 1000, 1000, 1000 with cursor 4 total 203000; removing
        /// entry 0 leaves 53000, so one entry goes and the cursor becomes 3.
        /// </summary>
        private long ClearUndoList(long memomyTaken)
        {
            int removeAmount = 0;
            int removeAmountt = 0;
            while (memomyTaken > ALLOWED_MEMORY_TAKEN
                && removeAmount < currentIndex //don't clear current change data. it's useful to show undo-enabled
                && changes.IsIndexInRange(removeAmount)
                && changes.Count - removeAmountt > MIN_HISTORY_LENGTH)
            {
                memomyTaken -= changes[removeAmount].TotalMemoryTaken;
                removeAmountt++;
                removeAmount++;
            }

            if (removeAmountt > 0)
            {
                var removedIndex = removeAmountt;
                if (removedIndex < changes.Count)
                {
                    var change = changes[removedIndex]; //merge straggled data that doesn't happened in log remaining.
                                                        //for example, if last log change is camera change, we need to take other values from the camera chain
                    foreach (var changeType in allChangeTypes)
                    {
                        if (!HasBothChangeStates(changeType) && !change.HasFlag(changeType))
                        {
                            // FindLastIndex from removedIndex - 1 looks only among the entries
                            // about to be removed, so the new first entry inherits the newest
                            // snapshot of every type it lacks and Undo can still restore that type
                            // later.
                            var previousChangeWithType = changes.FindLastIndex(removedIndex - 1, ch => ch.HasFlag(changeType));
                            if (previousChangeWithType >= 0)
                            {
                                change.TakeChangePartFromAnother(changeType, changes[previousChangeWithType]);
                            }
                        }
                    }
                }

                // Removing the front shifts all indexes, so the cursor moves back by the same
                // count to keep pointing at the same entry.
                changes.RemoveRange(0, removeAmountt);
                currentIndex -= removeAmountt;
            }

            return memomyTaken;
        }

        /// <summary>
        /// Drops every entry after the cursor; when there are none, only the button state is
        /// refreshed.
        /// </summary>
        private void ClearRedo()
        {
            var startPosition = currentIndex + 1;
            if (startPosition >= 0 && startPosition < changes.Count)
            {
                var removeCount = changes.Count - startPosition;
                changes.RemoveRange(startPosition, removeCount);
                currentIndex = changes.Count - 1;
            }
            RefreshCanUndoRedo();
        }

        /// <summary>
        /// Empties history and resets the cursor to its empty value; the flags then report neither
        /// undo nor redo.
        /// </summary>
        private void Clear()
        {
            changes.Clear();
            currentIndex = -1;
            RefreshCanUndoRedo();
        }



        /// <summary>
        /// Visual and selection are applied first in one combined call, then the remaining parts
        /// one after another in list order, each awaited before the next.
        /// </summary>
        private async Task Apply_WithBlockUI(List<IChangePart> changeParts, bool undo)
        {

            await ApplyVisualAndSelectionTogether(changeParts);

            foreach (var changePart in changeParts)
            {
                await ApplyChange_WithBlockUI(changePart, undo);
            }
        }

        /// <summary>
        /// Only when both a visual and a selection part are present are they taken out of the list
        /// and sent as one batch: the visual operations plus a none operation carrying the
        /// selection. With just one of them, the list is left untouched and the part is applied on
        /// its own later.
        /// </summary>
        private async Task ApplyVisualAndSelectionTogether(List<IChangePart> changeParts)
        {
            if (changeParts.Find(ch => ch.changeType == ChangeType.VISUAL_OPS) is VisualChange visual)
            {
                if (changeParts.Find(ch => ch.changeType == ChangeType.SELECTION) is SelectionChange selection)
                {
                    changeParts.Remove(visual);
                    changeParts.Remove(selection);

                    // Copies the stored operations so adding the selection operation does not
                    // modify the stored part; null operations become an empty list.
                    List<SceneBuilder.VisualOperation> visualOperations = visual.visualOperations == null ? new List<SceneBuilder.VisualOperation>() : new List<SceneBuilder.VisualOperation>(visual.visualOperations);
                    if (selection.selection != null)
                    {
                        var change = SceneBuilder.VisualOperation.CreateNone(selection.selection);
                        visualOperations.Add(change);
                    }
                    await HelperV5.SetVisualOperationsAsync_WithBlockerUI(visualOperations, false);
                }
            }
        }

        /// <summary>
        /// Null parts are skipped, so a descriptor that yields nothing adds no part.
        /// </summary>
        private void FillChange(Change change, IChangeData changeData)
        {
            IChangePart part = changeData.CreateChangePart();
            if (part != null) { change.AddChangePart(part); }
        }

        /// <summary>
        /// Wraps each part's Apply in a LogStopwatch scope labelled with the direction and part
        /// type.
        /// </summary>
        private async Task ApplyChange_WithBlockUI(IChangePart changePart, bool undo)
        {
            if (changePart.changeType == ChangeType.CAMERA)
            {
                ignoreSingleCameraChanges = true; //let camera fly to position before changes cause new camera changes
            }

            var undoString = undo ? "Undo" : "Redo";
            using (LogStopwatch.New($"{undoString} '{changePart.changeType}'", null, true, false, 10))
            {
                await changePart?.Apply(undo);
            }
        }

        /// <summary>
        /// One restorable piece of an entry; memotyTaken feeds the history memory estimate and
        /// Apply restores state, where undo selects the old state for two-state parts.
        /// </summary>
        interface IChangePart
        {
            ChangeType changeType { get; }
            long memotyTaken { get; }
            Task Apply(bool undo);
        }

        /// <summary>
        /// A history entry: parts of distinct types captured at the same moment, plus the Time.time
        /// at which it was created.
        /// </summary>
        class Change
        {
            public float time;

            /// <summary>
            /// Each entry costs a fixed 1000 plus its parts. Camera parts count 0, so a camera-only
            /// entry costs 1000 and the tablet limit of 200000 holds about 200 of them before
            /// trimming starts.
            /// </summary>
            public long TotalMemoryTaken => ANY_HISTORY_MEMORY_TAKEN + changeParts.Sum(change => change.memotyTaken);

            /// <summary>
            /// Returns a new list so callers may remove items without changing this entry.
            /// </summary>
            public List<IChangePart> GetChangePartsCopy()
            {
                return new List<IChangePart>(changeParts);
            }

            private List<IChangePart> changeParts = new List<IChangePart>();

            public Change(float time)
            {
                this.time = time;
            }

            public bool HasFlag(ChangeType changeType)
            {
                return changeParts.Exists((part) => part.changeType == changeType);
            }

            public IEnumerable<ChangeType> GetChangeTypes()
            {
                foreach (var changePart in changeParts)
                {
                    yield return changePart.changeType;
                }
            }

            public IChangePart GetChangePartByType(ChangeType changeType)
            {
                return changeParts.Find(part => part.changeType == changeType);
            }

            public bool IsSingleCameraChange()
            {
                return changeParts.Count == 1 && changeParts[0].changeType == ChangeType.CAMERA;
            }

            /// <summary>
            /// Replaces this entry's part of the given type with the other entry's part object,
            /// which is then shared between both entries.
            /// </summary>
            public void TakeChangePartFromAnother(ChangeType changeType, Change otherChange)
            {
                changeParts.RemoveAll(ch => ch.changeType == changeType);
                if (otherChange.HasFlag(changeType))
                {
                    changeParts.Add(otherChange.GetChangePartByType(changeType));
                }
            }

            public void AddChangePart(IChangePart changePart)
            {
                if (changePart != null)
                {
                    changeParts.Add(changePart);
                }
            }
        }

        /// <summary>
        /// Snapshot of camera position and forward direction; it does not depend on the undo flag.
        /// </summary>
        public class CameraChange : IChangePart
        {
            public readonly Vector3 pos;
            public readonly Vector3 forward;

            ChangeType IChangePart.changeType => ChangeType.CAMERA;

            long IChangePart.memotyTaken => 0;

            public CameraChange(Vector3 pos, Vector3 forward)
            {
                this.pos = pos;
                this.forward = forward;
            }

            /// <summary>
            /// Starts a camera flight and returns at once without waiting for it to finish; the up
            /// vector is derived from the stored forward direction.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                Vector3 upVectror = AdvancedCamera.CalculateUp(forward);
                Singleton<AdvancedCamera>.Instance.FlyCamera(pos, forward, upVectror, false, null);
                return Task.CompletedTask;
            }

            public static CameraChange CreateCurrent()
            {
                Transform transform = UnityHelpers.Camera3d.transform;
                return new CameraChange(transform.position, transform.forward);
            }

            public static Vector3 CurrentPosition()
            {
                return UnityHelpers.Camera3d.transform.position;
            }
        }

        /// <summary>
        /// Two-state part holding the loaded-head sets before and after a links reload.
        /// </summary>
        class LinksChange : IChangePart
        {
            ChangeType IChangePart.changeType => ChangeType.LINKS_RELOAD;

            long IChangePart.memotyTaken => 0;

            public HashSet<EntityID> loadedHeadsFrom { get; private set; }
            public HashSet<EntityID> loadedHeadsTo { get; private set; }

            public LinksChange(HashSet<EntityID> loadedHeadsFrom, HashSet<EntityID> loadedHeadsTo)
            {
                this.loadedHeadsFrom = loadedHeadsFrom;
                this.loadedHeadsTo = loadedHeadsTo;
            }

            /// <summary>
            /// Starts the reload with the set for the chosen direction and yields frame by frame
            /// until the reload's completion callback clears inProgress.
            /// </summary>
            async Task IChangePart.Apply(bool undo)
            {
                var heads = undo ? loadedHeadsFrom : loadedHeadsTo;

                bool inProgress = true;
                Action inProgressEndedCallBack = () => { inProgress = false; };

                HelperV5.ReloadLinksByLowestLinksState(heads, false, inProgressEndedCallBack);
                while (inProgress)
                {
                    await Task.Yield();
                }
            }
        }

        /// <summary>
        /// Two-state part holding a scene's transform before and after a change.
        /// </summary>
        class SceneTransformChange : IChangePart
        {
            ChangeType IChangePart.changeType => ChangeType.SCENE_TRANSFORM;

            long IChangePart.memotyTaken => 0;

            EntityID sceneID;
            UnitTransform transformFrom;
            UnitTransform transformTo;

            public SceneTransformChange(EntityID sceneID, UnitTransform transformFrom, UnitTransform transformTo)
            {
                this.sceneID = sceneID;
                this.transformFrom = transformFrom;
                this.transformTo = transformTo;
            }

            /// <summary>
            /// Applies the old transform on undo and the new one on redo, with no pivot.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                var transformToUse = undo ? transformFrom : transformTo;
                Vector3? pivot = null;
                SceneProps.Instance.SetUnitTransform(sceneID, ref transformToUse, in pivot, true);
                return Task.CompletedTask;
            }
        }


        /// <summary>
        /// Snapshot of the section cut state; a null snapshot is used by GetFakeResetChange.
        /// </summary>
        class SectionCutChange : IChangePart
        {
            private SectionCutSave sectionCut;

            ChangeType IChangePart.changeType => ChangeType.SECTION_CUT;

            long IChangePart.memotyTaken => 0;

            public SectionCutChange(SectionCutSave sectionCut)
            {
                this.sectionCut = sectionCut;
            }

            /// <summary>
            /// Restores the stored snapshot regardless of the undo flag.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                SectionCutSave.Restore(sectionCut);
                return Task.CompletedTask;
            }

            public static SectionCutChange Create()
            {
                return new SectionCutChange(SectionCutSave.GetCurrent());
            }
        }

        /// <summary>
        /// Snapshot of the current selection together with its memory estimate taken from
        /// TotalAmountParrots.
        /// </summary>
        public class SelectionChange : IChangePart
        {
            public readonly SceneBuilder.SmartSelection selection;

            public readonly long memoryTakenBySelection;

            ChangeType IChangePart.changeType => ChangeType.SELECTION;

            long IChangePart.memotyTaken => memoryTakenBySelection;
            

            public SelectionChange(SceneBuilder.SmartSelection selection, long memoryTakenBySelection)
            {
                this.selection = selection;
                this.memoryTakenBySelection = memoryTakenBySelection;
            }

            /// <summary>
            /// When the stored selection yields a value it is applied through HelperV5; otherwise
            /// everything in the tree model is unselected.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                var selection = GeneralHelper.CreateNN<SceneBuilder.SmartSelection>(this.selection);
                if (selection != null)
                {
                    return HelperV5.SetSelection_WithBlockUI("Apply seletion from undo-redo", selection.Value);
                }
                else
                {
                    treeModel?.UnSelectedAll();
                    return Task.CompletedTask;
                }
            }

            /// <summary>
            /// Captures the current selection from the tree model; without a model or selection it
            /// stores null with a cost of 0.
            /// </summary>
            public static SelectionChange Create()
            {
                var selection = treeModel?.GetCurrentSelection();
                if (selection != null)
                {
                    return new SelectionChange(selection, selection.TotalAmountParrots);
                }
                else
                {
                    return new SelectionChange(null, 0);
                }
            }
        }

        /// <summary>
        /// Snapshot of the tree model's visual operations with a memory estimate.
        /// </summary>
        class VisualChange : IChangePart
        {
            public readonly List<SceneBuilder.VisualOperation> visualOperations;
            public readonly long memoryTakenByVisualOperations;

            ChangeType IChangePart.changeType => ChangeType.VISUAL_OPS;

            long IChangePart.memotyTaken => memoryTakenByVisualOperations;

            public VisualChange(List<SceneBuilder.VisualOperation> visualOperations, long memoryTakenByVisualOperations)
            {
                this.visualOperations = visualOperations;
                this.memoryTakenByVisualOperations = memoryTakenByVisualOperations;
            }      

            /// <summary>
            /// Always passes a fresh list (empty for a null snapshot), so the stored operations
            /// list is never handed out.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                List<SceneBuilder.VisualOperation> opsToPass = visualOperations == null ? new List<SceneBuilder.VisualOperation>() : new List<SceneBuilder.VisualOperation>(visualOperations);
                return HelperV5.SetVisualOperationsAsync_WithBlockerUI(opsToPass, true);
            }

            /// <summary>
            /// The memory estimate is the sum of TotalAmountParrots over the selections of all
            /// operations; operations without a selection add 0.
            /// </summary>
            public static VisualChange Create()
            {
                List<SceneBuilder.VisualOperation> ops = treeModel?.GetVisualOperations();
                long memory = 0;
                if (ops != null)
                {
                    foreach (var op in ops)
                    {
                        memory += op.Selection?.TotalAmountParrots ?? 0;
                    }
                }

                return new VisualChange(ops, memory);
            }
        }


        /// <summary>
        /// Deferred description of a change: snapshot types carry no data and read the scene only
        /// when CreateChangePart runs, while links and transform descriptors carry their from/to
        /// values.
        /// </summary>
        interface IChangeData
        {
            ChangeType changeType { get; }
            IChangePart CreateChangePart();
        }

        struct ChangeDataCamera : IChangeData
        {
            public ChangeType changeType => ChangeType.CAMERA;

            IChangePart IChangeData.CreateChangePart() => CameraChange.CreateCurrent();
        }

        struct ChangeDataSectionCut : IChangeData
        {
            public ChangeType changeType => ChangeType.SECTION_CUT;

            IChangePart IChangeData.CreateChangePart() => SectionCutChange.Create();
        }

        /// <summary>
        /// Holds the sets passed to NotifyLinksReload until the entry is built.
        /// </summary>
        struct ChangeDataLinksReload : IChangeData
        {
            public ChangeType changeType => ChangeType.LINKS_RELOAD;

            HashSet<EntityID> dataFrom;
            HashSet<EntityID> dataTo;

            public ChangeDataLinksReload(HashSet<EntityID> dataFrom, HashSet<EntityID> dataTo)
            {
                this.dataFrom = dataFrom;
                this.dataTo = dataTo;
            }

            IChangePart IChangeData.CreateChangePart()
            {
                return new LinksChange(dataFrom, dataTo);
            }
        }

        /// <summary>
        /// Holds the scene id and both transforms passed to NotifyGonnaChangeTrasform until the
        /// entry is built.
        /// </summary>
        struct ChangeDataSceneTransform : IChangeData
        {
            public ChangeType changeType => ChangeType.SCENE_TRANSFORM;

            EntityID sceneID;
            UnitTransform transformFrom;
            UnitTransform transformTo;

            public ChangeDataSceneTransform(EntityID sceneID, UnitTransform transformFrom, UnitTransform transformTo)
            {
                this.sceneID = sceneID;
                this.transformFrom = transformFrom;
                this.transformTo = transformTo;
            }

            IChangePart IChangeData.CreateChangePart()
            {
                return new SceneTransformChange(sceneID, transformFrom, transformTo);
            }
        }

        struct ChangeDataSelection : IChangeData
        {
            public ChangeType changeType => ChangeType.SELECTION;

            IChangePart IChangeData.CreateChangePart() => SelectionChange.Create();
        }

        struct ChangeDataVisual : IChangeData
        {
            public ChangeType changeType => ChangeType.VISUAL_OPS;

            IChangePart IChangeData.CreateChangePart() => VisualChange.Create();
        }
    }
}
