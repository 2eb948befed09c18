/*
 * Holds the per-thread working state and small helper types SceneBuilder uses for background
 * traversal and fragment loading, plus the async scene load. ThreadData bundles a wakeup event, a
 * camera snapshot, traversal queues and load lists, and loadLoopAdd queues unloaded fragments
 * under a lock before signalling LoadListEvent. RenderList passes render items across threads
 * through three rotating lists, swapped under BufLock. UpdateData sizes how many fragments to
 * process per frame from a smoothed speed and a frame-time budget. LoadAsync checks resource
 * estimates, downloads missing content for non-local projects, then reloads links and reapplies
 * visual operations.
 */
using amazon;
using amazon.lib;
using aux;
using FTS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;
using vim;
using static aux.UnityHelpers;
using static UnityEngine.Mathf;
using V3 = vim.Vector3d;
using VF3 = UnityEngine.Vector3;
using VF4 = UnityEngine.Vector4;
using ClippingPlanes = SceneBuilder.ClippingBox;

public sealed partial class SceneBuilder {

    #region Threads controll

    /// <summary>
    /// Being a struct, every copy of ThreadData shares the event, lists, queues and combine map by
    /// reference, but gets its own copy of the flags and camera fields, so flag changes on a copy
    /// do not reach the original.
    /// </summary>
    struct ThreadData
    {
        public volatile bool Run;
        public Thread thread;

        public AutoResetEvent threadEvent;
        public volatile bool threadWakeuped;
        /// <summary>
        /// Sets threadWakeuped before signalling, so the thread released by the event already sees
        /// the flag as true.
        /// </summary>
        public void wakeup()
        {
            threadWakeuped = true;
            threadEvent.Set();
        }
        /// <summary>
        /// Signals the event without touching threadWakeuped, so the flag keeps whatever value it
        /// had.
        /// </summary>
        public void _wakeup()
        {
            threadEvent.Set();
        }

        public volatile bool threadStepActive;
        public volatile bool threadLoadingActive;

        public volatile bool threadLoadingBusy;
        public void loadLoopReset()
        {
            // Drops every pending load under the same lock that loadLoopAdd takes, so a concurrent
            // add either lands before the clear or after it.
            lock (LoadList) LoadList.Clear();
        }
        public void loadLoopAdd(CadPart cadPart, Fragment fragment)
        {
            lock (LoadList)
            {
                // Only fragments that are not yet loaded are queued; there is no duplicate check,
                // so adding the same fragment twice before it loads queues it twice.
                if (fragment.IsNotLoaded) LoadList.AddLast(new FragmentLoad { cadPart = cadPart, fragment = fragment });
            }
            // The event is set outside the lock and even when nothing was queued, so the waiting
            // side can wake and find no new entries.
            LoadListEvent.Set();
        }
        public void loadLoopAdd(FragmentLoad fragmentLoad)
        {
            lock (LoadList)
            {
                // Same rule as the overload above, for a caller that already built the
                // FragmentLoad.
                if (fragmentLoad.fragment.IsNotLoaded) LoadList.AddLast(fragmentLoad);
            }
            LoadListEvent.Set();
        }


        /// <summary>
        /// Static, so one counter and one lock are shared by all ThreadData copies, not held per
        /// thread.
        /// </summary>
        public static int Guard;
        public static object GuardLock = new object();

        public bool CameraOrtho;
        public VF3 CameraPos;
        public float NearClipPlane;
        public float LimitPriority;
        public float MaxDistance;

        public bool requeredStep;

        public int env_revision;
        public int env_revision_combined;

        public bool breakByWalkCount;
        public int WalkFragments;

        public UnityEngine.Plane[] FrustumPlanesClip;
        public UnityEngine.Plane[] FrustumPlanesClip1;
        public UnityEngine.Plane[] FrustumPlanesClip6;

        #region traverseStandardFillPriorityStack data

        public PriorityQueueFB priorityStackFB;

        #endregion

  
        public WalkerRoot walkerRoot;

        public QuantizedBvh.NodeOverlapContextFunc BvhFProcessObject;              
		
		public PointCloudTree.NodeOverlapContextFunc PointCloudTreeFProcessObject;

        public PriorityQueueGC priorityStackGC;

        public AutoResetEvent LoadListEvent;
        public CycleListStruct<FragmentLoad> LoadList;
      
        public CycleListStruct<FragmentLoad> LoadingList;
        public CycleListStruct<FragmentLoad> PreLoadingList;
        public CycleList<FragmentLoad> NativeTexturesWorkList;

        public int GCworkExecCounter;

        /// <summary>
        /// Nulls the queues, walker, BVH callback, work lists and combine map. Flags, camera fields
        /// and LoadListEvent keep their values.
        /// </summary>
        public void clear()
        {
            priorityStackFB = null;
            walkerRoot = null;
            BvhFProcessObject = null;
            priorityStackGC = null;
            LoadList = null;
            LoadingList = null;
            PreLoadingList = null;
            NativeTexturesWorkList = null;
            combineMap = null;
        }

        public Dictionary<long, ThreadCombineSlot> combineMap;
    }

    #endregion

    /////////////////////////////////////////////////////////////////////////

    private class PriorityQueueGC
    {
        /// -----------------------------------------------------------------------
        /// Priority queue with no dynamic memory allocations.
        public struct Item
        {
            public ObjID objId;
            public float priority;
            public int requered;
        }

        public PriorityQueueGC()
        {
            _baseHeap = new List<Item>();
        }

        public PriorityQueueGC(int capacity)
        {
            _baseHeap = new List<Item>(capacity);
        }

        /// <summary>
        /// Orders by requered first, then by priority ascending, then by object index. With
        /// x.requered = 1 and y.requered = 0 the result is 1, so x ranks after y. Equal priorities
        /// fall back to IndxObj, e.g. 7 against 3 gives 4, so index 3 comes first.
        /// </summary>
        int compare(Item x, Item y)
        {
            if (x.requered != y.requered)
                return x.requered;
            // The float difference is held as a double, and only its sign is used.
            double ret = x.priority - y.priority;
            if (ret == 0) return x.objId.IndxObj - y.objId.IndxObj;
            else if (ret < 0) return -1;
            else return 1;
        }

        public void Enqueue(Item item)
        {
            insert(item);
        }

        /// <summary>
        /// Returns the smallest item by compare, i.e. the lowest priority value among items with
        /// the same requered value.
        /// </summary>
        public Item Dequeue()
        {
            if (!IsEmpty)
            {
                Item result = _baseHeap[0];
                deleteRoot();
                return result;
            }
            else
                throw new InvalidOperationException("Priority queue is empty");
        }

        public Item Peek()
        {
            if (!IsEmpty)
                return _baseHeap[0];
            else
                throw new InvalidOperationException("Priority queue is empty");
        }

        public bool IsEmpty
        {
            get { return _baseHeap.Count == 0; }
        }

        public void Clear()
        {
            _baseHeap.Clear();
        }

        /// <summary>
        /// Zero or negative means no limit; a positive value caps the heap size in insert.
        /// </summary>
        public int MaxCount { get; set; }

        public int Count
        {
            get { return _baseHeap.Count; }
        }

        public int Capacity
        {
            get { return _baseHeap.Capacity; }
        }

        void exchangeElements(int pos1, int pos2)
        {
            Item val = _baseHeap[pos1];
            _baseHeap[pos1] = _baseHeap[pos2];
            _baseHeap[pos2] = val;
        }

        /// <summary>
        /// Sifts the new item up, then, when over MaxCount, drops the last list slot. That slot is
        /// a leaf, so the heap stays valid, but it is not always the worst item. Example: MaxCount
        /// 3, heap [1,5,7], insert 2: it lands at index 3, swaps with 5 at index 1 giving
        /// [1,2,7,5], and 5 is removed.
        /// </summary>
        void insert(Item item)
        {
            _baseHeap.Add(item);
            heapifyFromEndToBeginning(_baseHeap.Count - 1);
            if (MaxCount > 0 && _baseHeap.Count > MaxCount)
            {
                _baseHeap.RemoveAt(_baseHeap.Count - 1);
            }
        }

        /// <summary>
        /// Parent of index pos is (pos-1)/2, e.g. pos 4 has parent 1. Returns the final index of
        /// the moved item, or -1 when pos is past the end.
        /// </summary>
        int heapifyFromEndToBeginning(int pos)
        {
            if (pos >= _baseHeap.Count) return -1;
            while (pos > 0)
            {
                int parentPos = (pos - 1) / 2;
                if (compare(_baseHeap[parentPos], _baseHeap[pos]) > 0)
                {
                    exchangeElements(parentPos, pos);
                    pos = parentPos;
                    continue;
                }
                break;
            }
            return pos;
        }

        void deleteRoot()
        {
            if (_baseHeap.Count <= 1)
            {
                _baseHeap.Clear();
                return;
            }
            // Moves the last item into the root and sifts it down, so removal costs O(log n) with
            // no shifting of the list.
            _baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
            _baseHeap.RemoveAt(_baseHeap.Count - 1);
            heapifyFromBeginningToEnd(0);
        }

        void heapifyFromBeginningToEnd(int pos)
        {
            if (pos >= _baseHeap.Count) return;
            while (true)
            {
                // on each iteration exchange element with its smallest child
                int smallest = pos;
                int left = 2 * pos + 1;
                int right = 2 * pos + 2;
                if (left < _baseHeap.Count &&
                    compare(_baseHeap[smallest], _baseHeap[left]) > 0)
                {
                    smallest = left;
                }
                if (right < _baseHeap.Count &&
                    compare(_baseHeap[smallest], _baseHeap[right]) > 0)
                {
                    smallest = right;
                }
                if (smallest != pos)
                {
                    // the smallest child has higher priority
                    // than its parent so exchange them
                    exchangeElements(smallest, pos);
                    pos = smallest;
                    continue;
                }
                break;
            }
        }

        List<Item> _baseHeap;
    }

    /// <summary>
    /// Stores the given list itself, so later changes to that list show through ObjectsLink.
    /// </summary>
    public class ZoneData
    {
        public EntityID EntityId { get; }
        public string Name { get; }
        public List<ObjID> ObjectsLink { get; }

        public ZoneData(EntityID entityId, string name, List<ObjID> objectsLink)
        {
            EntityId = entityId;
            Name = name;
            ObjectsLink = objectsLink;
        }
    }

    #region SceneFar

    internal class SceneTransformInfo : IFarScene
    {
        public bool isFar { get; set; }
        
        internal Transform_d transformCadCS;
        internal Vector3d offsetViewerCS;
        internal Vector3d sceneCenterViewerCS;
        internal Vector3d sceneExtents;
        internal bool invisible;
    }

    #endregion

    #region  TwoPlanes
    /// <summary>
    /// One normal n shared by two offsets d1 and d2, describing two parallel planes.
    /// </summary>
    public class TwoPlanes
    {
        public VF3 n;
        public float d1;
        public float d2;
        public TwoPlanes Clone()
        {
            // n is a Vector3 value, so the clone shares nothing with the source.
            return new TwoPlanes { n = n, d1 = d1, d2 = d2 };
        }
    }
    #endregion

    public class ClippingBox
    {
        public TwoPlanes[] planes;
        public ClippingBox()
        {
            // Always three plane pairs; Clone relies on this count.
            planes = new TwoPlanes[3];
            planes[0] = new TwoPlanes();
            planes[1] = new TwoPlanes();
            planes[2] = new TwoPlanes();
        }

        public ClippingBox Clone()
        {
            ClippingBox clippingBox = new ClippingBox();
            // Loops over the new box's three slots and reads the same indices from this box, so
            // planes here must hold at least three entries.
            for (int c = 0; c < clippingBox.planes.Length; c++)
            {
                clippingBox.planes[c] = planes[c].Clone();
            }
            return clippingBox;
        }
    }
    
    #region renderAll flag

    /// <summary>
    /// Scoped counter meant for a using block: the constructor increments isRenderAll and Dispose
    /// decrements it, so nested scopes stack. Disposing twice decrements twice.
    /// </summary>
    public class RenderAllMode : IDisposable
    {
        SceneBuilder THIS;
        public RenderAllMode()
        {
            // Captures Instance once, so Dispose decrements the same SceneBuilder even if Instance
            // changes later; with no instance both calls do nothing.
            THIS = Instance;
            if (THIS == null)
                return;
            lock (THIS)
                THIS.isRenderAll++;
        }
        public void Dispose()
        {
            if (THIS == null)
                return;
            lock (THIS)
                THIS.isRenderAll--;
        }
    }
    #endregion

    private struct RenderList
    {
        public struct Item
        {
            public ObjID objId;
            public int fragment_offset;
            public int visible_color;
        }

        public List<Item> Items;

        /// <summary>
        /// A negative value marks the counts as stale; MainFromBuf sets -1 after each swap.
        /// </summary>
        public int _LoadedCount;
        public int _NotLoadedCount;
        public int LoadedCount()
        {
            // Recomputes both counts only when stale. Items with no valid access, or whose part is
            // not drawable, are counted in neither total.
            if (_LoadedCount < 0)
            {
                int LoadedCount = 0, NotLoadedCount = 0;
                foreach (var renderItem in Items)
                {
                    Fragment fragment = null;
                    THIS.GetObjAccess(renderItem.objId, out ObjRegularAccess access, out ObjPointCloudAccess pointCloudAccess);
                    if (access.IsValid)
                    {
                        if (access.instanceCadPart.AccessibleDraw)
                        {
                            // The fragment index is the object's base fragment index plus the
                            // item's offset, e.g. 10 + 2 reads ofragments[12].
                            fragment = access.instanceCadPart.ofragments[access.Const.ofragment_index + renderItem.fragment_offset];
                        }
                    }
                    else if (pointCloudAccess.IsValid)
                    {
                        if (pointCloudAccess.instanceCadPart.AccessibleDraw)
                        {
                            fragment = pointCloudAccess.instanceCadPart.cadPart.fragments[pointCloudAccess.indxFragment];
                        }
                    }
                    if (fragment != null)
                        if (fragment.IsLoaded) LoadedCount++; else NotLoadedCount++;
                }
                _LoadedCount = LoadedCount;
                _NotLoadedCount = NotLoadedCount;
            }
            return _LoadedCount;
        }

        public object BufLock;
        public List<Item> Buf;
        public bool BufChanged;

        public List<Item> ThreadItems;
        public List<Item> ThreadWorkItems;

        /// <summary>
        /// Swaps rather than copies: the filled ThreadItems becomes Buf and the previous Buf comes
        /// back as ThreadItems for reuse. Calling it twice before MainFromBuf sends the earlier
        /// result back to ThreadItems, so only the newest reaches Items.
        /// </summary>
        public void ThreadToBuf()
        {
            lock (BufLock)
            {
                var tmp = Buf;
                Buf = ThreadItems;
                ThreadItems = tmp;
                BufChanged = true;
            }
        }
        /// <summary>
        /// Takes Buf into Items only when a new result was posted; the old Items goes back into
        /// Buf, so the three lists rotate without allocation. The lists are not cleared here.
        /// </summary>
        public void MainFromBuf()
        {
            lock (BufLock)
            {
                if (BufChanged)
                {
                    var tmp = Buf;
                    Buf = Items;
                    Items = tmp;
                    BufChanged = false;
                    _LoadedCount = -1;
                }
            }
        }
    }

    private struct ScreenShot
    {
        public enum State
        {
            None,
            Interval,
            Request,
            ExistInterval,
            Exist
        }

        public State state;
        public RenderTexture backupTexture;
        public int IntervalStart;
        public int Interval;
        public int RequestObjects;
        public int RequestObjectsStep;
        public int RequestObjectsAll;
        public bool Top;

        public bool ExistOrInterval => state == State.Exist || state == State.ExistInterval;

        bool PostEffectsEnabled
        {
            set
            {
                SettingsService.Instance.CurrentSettings.ArePostEffectsEnabled.Value = value;
            }
        }

        /// <summary>
        /// Turns tone-mapping adaptation off while a screenshot exists or an interval is running,
        /// and back on for None and Request. It does nothing in forced VR, without a camera, or
        /// when ToneMapping is missing or disabled, and writes only when the value differs.
        /// </summary>
        public void UpdatePostEffectsByScreenShotState()
        {
            if (VRManager.VRForced) return;
            var camera = UnityHelpers.Camera3d;
            if (camera == null) return;
            var toneMapping = camera.GetComponent<ToneMapping>();
            if (toneMapping != null && toneMapping.enabled)
            {
                switch (state)
                {
                    case State.Exist:
                    case State.ExistInterval:
                    case State.Interval:
                        if (toneMapping.AdaptationAnable) toneMapping.AdaptationAnable = false;
                        return;
                    default:
                        if (!toneMapping.AdaptationAnable) toneMapping.AdaptationAnable = true;
                        return;
                }
            }
        }
    }

    private struct UpdateData
    {
        /// <summary>
        /// Target seconds of work per frame. It also serves as the 10% tolerance band used in
        /// FragmentsCompute.
        /// </summary>
        public const float FrameTime = 0.1f;
        public const float FrameTimeVR = 0.05f;

        public int FragmentsCount;
        public bool FragmentsChanged;
        public float FragmentsSpeed;

        public int FragmentsCount_save;
        public float FragmentsSpeed_save;

        public bool IgnorePrevTick;
        public int tickPrev;
        public float deltaTime;
        public float workDeltaTime;
        public bool checkCameraEnable;

        public float Combined;
        public int FargmentsRendered;
        public int PointCloudCount;

        /// <summary>
        /// Caps the requested count n. A positive targetFrameRate sets the smoothing weight and
        /// frame time to 1/fps and raises the budget to at least that. A slow step updates the
        /// smoothed speed; outside the budget band, n moves toward budget*speed by the weight;
        /// inside it, n is capped at FragmentsCount. A fast step resets the speed and lets n grow
        /// toward the request.
        /// </summary>
        public int FragmentsCompute(int n)
        {
            float FrameTimeApp = 0f;
            float FrameTimeChose = FrameTime;
            if (VRManager.VRForced) FrameTimeChose = FrameTimeVR;
            float FragmentsComptePeriod = 0.03f;

            if (UnityEngine.Application.targetFrameRate > 0)
            {
                FragmentsComptePeriod = 1f / UnityEngine.Application.targetFrameRate;
                FrameTimeApp = 1f / UnityEngine.Application.targetFrameRate;
                if (FrameTimeChose < FrameTimeApp) FrameTimeChose = FrameTimeApp;
            }

            // Time actually spent on work this step: the frame delta minus the time recorded as
            // spent elsewhere.
            float workTime = DeltaTime() - workDeltaTime;
            if (workTime > FrameTimeApp * 1.01f)
            {
                if (FragmentsSpeed == 0)
                    FragmentsSpeed = FragmentsCount / workTime;
                else
                    FragmentsSpeed = FragmentsSpeed * (1 - FragmentsComptePeriod) + (FragmentsCount / workTime) * FragmentsComptePeriod;
                // Band is budget ±10%. With no target frame rate the budget is 0.1 s, so work
                // between 0.09 and 0.11 s counts as on target.
                if (workTime < FrameTimeChose - FrameTime * FrameTimeChose || FrameTimeChose + FrameTime * FrameTimeChose < workTime)
                {
                    if (n >= FragmentsCount)
                    {
                        // Example, no target frame rate: workTime 0.2, FragmentsCount 100, prior
                        // speed 0 gives speed 500 and target 50. With n 1000, the blend is
                        // (int)(97 + 1.5 + 0.5) = 99, so n becomes 99.
                        int FragmentsTarget = (int)(FrameTimeChose * FragmentsSpeed);
                        if (FragmentsTarget == 0) FragmentsTarget = 1;

                        if (n > FragmentsTarget)
                        {
                            FragmentsTarget = (int)(FragmentsCount * (1 - FragmentsComptePeriod) + FragmentsTarget * FragmentsComptePeriod + 0.5f);
                            // When rounding leaves the target equal to the current count, it steps
                            // by one so the count can still move.
                            if (FragmentsTarget == FragmentsCount) FragmentsTarget = FragmentsCount + 1;
                            if (n > FragmentsTarget) n = FragmentsTarget;
                        }
                    }
                }
                else
                {
                    if (n > FragmentsCount) n = FragmentsCount;
                }
            }
            else
            {
                FragmentsSpeed = 0;
                if (n > FragmentsCount)
                {
                    // Fast step: grows toward the request by the weight. With FragmentsCount 100,
                    // n 1000 and weight 0.03: (int)(97 + 30 + 0.5) = 127, so n becomes 127.
                    int FragmentsTarget = (int)(FragmentsCount * (1 - FragmentsComptePeriod) + n * FragmentsComptePeriod + 0.5f);
                    if (FragmentsTarget == FragmentsCount) FragmentsTarget = FragmentsCount + 1;
                    if (n > FragmentsTarget) n = FragmentsTarget;
                }
            }
            return n;
        }

        /// <summary>
        /// Pairs with FragmentsRestore to roll count and speed back to the saved point.
        /// </summary>
        public void FragmentsSave()
        {
            FragmentsCount_save = FragmentsCount;
            FragmentsSpeed_save = FragmentsSpeed;
        }
        public void FragmentsRestore()
        {
            FragmentsCount = FragmentsCount_save;
            FragmentsSpeed = FragmentsSpeed_save;
        }


        public void DoTimerTick()
        {
            // Masking to 31 bits keeps the tick non-negative, so a negative tickPrev can mark the
            // first call.
            int tick = Environment.TickCount & Int32.MaxValue;
            if (tickPrev < 0)
            {
                tickPrev = tick;
                deltaTime = Time.deltaTime;
            }
            else
            {
                int prev = tickPrev;
                int delta = tick - prev;
                tickPrev = tick;
                float deltaT = Time.deltaTime;
                // Above 0.3 s the engine delta is replaced by wall-clock milliseconds since the
                // last tick. After the masked counter wraps, the difference goes negative and is
                // rebuilt from the distance to int.MaxValue. Zero becomes 1 ms, so deltaTime is
                // never zero on this path.
                if (deltaT > 0.3f)
                {
                    if (delta < 0) delta = tick + (int.MaxValue - prev); // Ticks overflow
                    if (delta == 0) delta = 1;
                    deltaTime = delta * 0.001f;
                }
                else
                    deltaTime = deltaT;
            }
        }
        public float DeltaTime()
        {
            return deltaTime;
        }
    }

    /// <summary>
    /// Returns early with progress_cancel when cancelled, and with project_too_big plus the
    /// estimate when resources are not Ok. Download fills the first half of the bar only for a
    /// non-local project with heaps to load.
    /// </summary>
    public async Task<(ResultInfo Result, AproximateUseResources proUseData)> LoadAsync(bool saveHeadsLoadStateForProject, ProgressAsyncInterface progress)
    {
        const float downloadFraction = 0.5f;
        // A non-null Instance selects the path that keeps the current scene and reapplies visual
        // operations; otherwise this object becomes Instance and builds the scene root.
        var isServer = Instance != null;
        var result = ResultInfo.Ok;

        if (progress.isCancelRequest())
            return (new ResultInfo(Result.progress_cancel), default);

        // Waits for pending tree work before saving head state and splitting heaps into unload,
        // load and download sets.
        treeModelSceneImpl.Wait();
        treeModelSceneImpl.Saved_UpdateHeadsLoadedFromHeadsIsSelected(saveHeadsLoadStateForProject);

        treeModelSceneImpl.GetUnloadLoadHeads(out var heapsUnloaded, out var heapsToLoad, out var contentToDownload);

        // check heaps memory limits
        var proUseData = GetAproximateUseResources(contentToDownload);
        if (proUseData.State != AproximateUseResources.StateEnum.Ok)
            return (new ResultInfo(Result.project_too_big, null, null), proUseData);

        float loadBarPosition = 0;

        if (heapsToLoad.Count > 0 && !project.IsLocal)
        {
            // The stopwatch is a using declaration, so it times the whole download branch,
            // including early returns.
            using var writeDownloadTime = new LogStopwatch("SceneBuilder.Download ");
            {
                var progressChild = new ProgressAsyncChildSet();
                loadBarPosition = downloadFraction;
                progressChild.SetParent(progress, 0, loadBarPosition);
                var cadParts = CadParts(heapsToLoad);

                // Polls Done once per frame via Task.Yield, passing download progress to the score
                // and progress UI. The waiter is disposed on every exit, including a cancel
                // return.
                using (var waiter = RevisionControl.Instance.RequestSceneContent(LoadedProject.Instance, cadParts, progressChild))
                {
                    while (!RevisionControl.Instance.Done)
                    {
                        if (progressChild.isCancelRequest())
                            return (new ResultInfo(Result.progress_cancel), proUseData);

                        ProgressAsync progressAsync = RevisionControl.Instance.ProgressAsyncImpl;
                        if (progressAsync != null)
                        {
                            long first = 0, second = 0;
                            progressAsync.GetOperation(out first, out second);
                            ScoreCounter.SetScoreInfo(SyncOperation.cont_download, first, second);
                            ProjectOpener.Instance.UpdateProgress();
                        }
                        progressChild.set(RevisionControl.Instance.Progress);
                        await Task.Yield();
                    }
                    result = RevisionControl.Instance.Result;
                }
                progressChild.SetParent(null);
                if (!result.IsOk)
                    return (result, proUseData);
            }
        }

        // Configured only after any download has finished and the resource estimate passed.
        fileMapManager.Configure(proUseData);

        CollectChangedVisualState collectVisualState = new CollectChangedVisualState(false);

        // The finally block disposes collectVisualState on every path, including failures inside
        // the link reload.
        try
        {
            List<VisualOperation> visualOp = null;
            if (isServer)
                visualOp = treeModelSceneImpl.GetVisualOperations();
            else
            {
                initCycleBufMem();
                // Subscribes before the first RefreshCulling call, so later option changes trigger
                // the same refresh.
                SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += RefreshCulling;
                RefreshCulling();

                await Task.Yield();

                Instance = this;
                Scene.vimRoot = new GameObject(vimRootName, typeof(Scene)).GetComponent<Scene>();
                Shader.SetGlobalFloat("_alphaBlendGlobal", 0.1f);

                applyEnvironment(project);

                await Task.Yield();
            }

            Debug.Log("Try to load scene fmt5");
            ui.screens.ProgressScreen.Information = aux.UserText.GetLocalizedString("Loading...");

            //
            // scene struct load
            //
            {
                var progressChild = new ProgressAsyncChildSet();
                {
                    var fraction = 1.0f;
                    if (isServer) fraction = 0.9f;
                    progressChild.SetParent(progress, loadBarPosition, fraction);
                    using (var _w = new LogStopwatch("SceneBuilder.ReLoad "))
                        result = await linksReload(firstLoad: !isServer, heapsUnloaded, heapsToLoad, progressChild); // load heaps here
                    progressChild.SetParent(null);

                    if (result.IsOk)
                    {
                        var client = NetworkControl.Instance.Client;
                        if (client != null)
                            client.TryMasterPostHeadsLoaded();
                    }

                    progress.set(fraction);
                    if (isServer)
                    {
                        if (result.IsOk)
                        {
                            // Cancelling progress from here on is forwarded to the tree model so
                            // the pending visual operations can stop.
                            progress.AddCancelRequestListener(delegate { ((ISceneProps)TreeModel).RequestCancel(); });
                            _ = await TreeModel.SetVisualOperationsAsync(visualOp, null, 0.0);
                        }
                        else
                        {
                            // On failure an empty operation list is still applied, so the tree
                            // model is not left with the operations captured before the reload.
                            await TreeModel.SetVisualOperationsAsync(new List<VisualOperation>(), null, 0.0);
                        }
                        renderDisableScreenshotRequest();
                    }
                    else
                    {
                        if (!result.IsOk)
                            ProjectOpener.Instance.openScene(LoadedProject.Instance);
                    }
                }
                visualOp = null;
                progressChild = null;
            }
        }
        finally
        {
            collectVisualState.Dispose();
        }

        return (result, proUseData);
    }

}
