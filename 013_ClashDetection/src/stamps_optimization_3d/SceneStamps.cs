/*
 * Moves the nearest tracked scene stamps onto their own canvases each frame. SceneStamps creates
 * stamps under a shared canvas, records each in a list of StampCanvasData, and in Awake builds a
 * fixed pool of disabled personal canvases. On each frame Update picks the distance-only strategy
 * when igloo mode or SublimeViewerBridge is active, and the frustum strategy otherwise, and passes
 * it the shared lists. The strategy scores each live stamp by squared camera distance, gives
 * canvases to at most pool-size stamps in the tracking area, returns the rest to the shared
 * canvas, and from time to time drops destroyed stamps.
 */
using System;
using System.Collections.Generic;
using QuickSelect;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace stamps_optimization_3d
{
    /// <summary>
    /// Owns the stamp list, the tracking-area list and the canvas pool; both strategies work on
    /// these same lists, so switching strategy between frames keeps existing canvas links.
    /// </summary>
    public class SceneStamps : MonoBehaviour
    {
        [SerializeField] private Transform unsortedCanvasTransform;
        [SerializeField] private Transform presonalCanvasesTrasform;
        [SerializeField] private Canvas canvasPrefab;
        [SerializeField] private SceneStampGO stampPrefab;
        [SerializeField] private SceneStampGO clashStampPrefab;
        
        /// <summary>
        /// Awake sizes the pool from the standalone count: 40 personal canvases, so at most 40
        /// stamps hold one at a time.
        /// </summary>
        private const int PRESONAL_CANVASES_STANDALONE = 40;
        private const int PRESONAL_CANVASES_TABLET = 20;
        public const float VIEW_DIST_NORMAL = 164.04199f; //50
        private const float VIEW_DIST_360 = 98.4252f;//30 meters;
        /// <summary>
        /// Squared so it can be compared with sqrMagnitude without a square root; 98.4252 squared
        /// is about 9687.5.
        /// </summary>
        public const float VIEW_DIST_360_SQR = VIEW_DIST_360 * VIEW_DIST_360; //30 meters;
        
        private List<PersonalCanvasData> personalCanvases = new List<PersonalCanvasData>();
        private List<StampCanvasData> stamps = new List<StampCanvasData>();
        /// <summary>
        /// Cleared and refilled on every strategy Update, so its contents are valid only within
        /// that call.
        /// </summary>
        private List<StampCanvasData> trackingAreaStamps = new List<StampCanvasData>();

        private Camera mainCamera;
        private int personalCanvasesCount;

        private RegularStampProccesStrategy regularStrategy;
        private View360StampProccesStrategy view360Strategy;
        
        /// <summary>
        /// Registers the new stamp before returning it, so the next Update scores it; it starts
        /// with no personal canvas, and Markers2.CreateIssue receives unsortedCanvasTransform, the
        /// transform that stamps return to when they lose a canvas.
        /// </summary>
        public SceneStampGO CreateClashStamp()
        {
            var stamp = Markers2.CreateIssue(clashStampPrefab, unsortedCanvasTransform);
            stamps.Add(new StampCanvasData(){stamp = stamp});
            return stamp;
        }

        public SceneStampGO CreateStamp()
        {
            var stamp = Markers2.CreateIssue(stampPrefab, unsortedCanvasTransform);
            stamps.Add(new StampCanvasData(){stamp = stamp});
            return stamp;
        }

        /// <summary>
        /// Every pooled canvas uses the 3D camera and starts disabled; Link enables one only while
        /// a stamp is attached to it.
        /// </summary>
        void Awake()
        {
            mainCamera = aux.UnityHelpers.Camera3d;
            var camTansform = aux.UnityHelpers.CameraTransform;

            personalCanvasesCount = PRESONAL_CANVASES_STANDALONE;
            
            for (int i = 0; i < personalCanvasesCount; i++)
            {
                var canvas = Instantiate(canvasPrefab, presonalCanvasesTrasform);
                canvas.worldCamera = mainCamera;
                canvas.enabled = false;
                var canvasData = new PersonalCanvasData(){canvas = canvas, canvasTransform = canvas.transform};
                personalCanvases.Add(canvasData);
            }

            // The frustum strategy needs the Camera itself and uses its transform for distances;
            // the 360 strategy needs only the camera transform because its test is distance alone.
            regularStrategy = new RegularStampProccesStrategy(mainCamera, personalCanvasesCount,
                unsortedCanvasTransform);
            view360Strategy = new View360StampProccesStrategy(camTansform, personalCanvasesCount,
                unsortedCanvasTransform);
        }
        
        void Update()
        {
            StampProccesStrategy strategy;
            // Igloo mode or an active SublimeViewerBridge switches to the distance-only test; the
            // chosen strategy can change from one frame to the next.
            if (aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive ||
                aux.Singleton<SublimeViewerBridge>.Instance.IsActive)
            {
                strategy = view360Strategy;
            }
            else
            {
                strategy = regularStrategy;
            }

            strategy.Update(stamps, trackingAreaStamps, personalCanvases);
        }
    }

    /// <summary>
    /// Comparison uses sortValue only, which holds the squared camera distance for stamps in the
    /// tracking area and 0 otherwise, so a smaller value means closer.
    /// </summary>
    internal class StampCanvasData : IComparable<StampCanvasData>
    {
        public SceneStampGO stamp;
        public PersonalCanvasData personalCanvasData;
        
        public bool shouldHavePersonalCanvas;
        public bool isintrackingArea;
        public float sortValue;
        
        public int CompareTo(StampCanvasData other)
        {
            return sortValue.CompareTo(other.sortValue);
        }

        /// <summary>
        /// Relies on the bool conversion of UnityEngine.Object, which is false both for null and
        /// for a destroyed stamp object.
        /// </summary>
        public bool IsAlive()
        {
            return stamp;
        }
    }

    internal class PersonalCanvasData
    {
        public Canvas canvas;
        public Transform canvasTransform;
        public StampCanvasData stampCanvasData;
    }

    /// <summary>
    /// Holds the per-frame algorithm; subclasses only define PrepareUpdateData, run once before
    /// scoring, and InTheTrackingArea, which decides membership and outputs the sort value.
    /// </summary>
    internal abstract class StampProccesStrategy
    {
        /// <summary>
        /// A dead entry stays in the list until at least 50 are dead or every entry is dead; e.g.
        /// 10 dead out of 200 stay and are skipped on each frame.
        /// </summary>
        private const int removeNullsThreshold = 50;
        /// <summary>
        /// These counters copy the numbers from the last Update for inspection; the algorithm does
        /// not read them.
        /// </summary>
        public int  totalStampsView;
        public int nullsCountView;
        public int inTrackingAreaView;
        public int hasPersonalCanvasesView;
        
        protected abstract void PrepareUpdateData();

        protected abstract bool InTheTrackingArea(StampCanvasData stampData, out float dist);

        protected Transform camTansform;
        private int personalCanvasesCount;
        private Transform unsortedCanvasTransform;

        protected StampProccesStrategy(Transform camTansform, int personalCanvasesCount, Transform unsortedCanvasTransform)
        {
            this.personalCanvasesCount = personalCanvasesCount;
            this.unsortedCanvasTransform = unsortedCanvasTransform;
            this.camTansform = camTansform;
        }

        public void Update(List<StampCanvasData> stamps, List<StampCanvasData> trackingAreaStamps,
            List<PersonalCanvasData> personalCanvases)
        {
            // With no stamps nothing runs, so the View counters keep their previous values.
            if(stamps.Count == 0) return;

            PrepareUpdateData();
            
            trackingAreaStamps.Clear();
            int nulls = 0;

            #region AssignIsInTrackingZone
            for (int i = 0; i < stamps.Count; i++)
            {
                var stamp = stamps[i];
                bool alive = stamp.IsAlive();
                // All flags are reset first, so a dead stamp ends with shouldHavePersonalCanvas
                // false and loses any canvas in the removal pass below.
                stamp.shouldHavePersonalCanvas = false;
                stamp.isintrackingArea = false;
                stamp.sortValue = 0 ;

                if (alive)
                {
                    float dist;
                    stamp.isintrackingArea = InTheTrackingArea(stamp, out dist);
                    stamp.sortValue = dist;
                }

                if (stamp.isintrackingArea) trackingAreaStamps.Add(stamp);
                if (!alive) nulls++;
            }
            #endregion

            nullsCountView = nulls;
            inTrackingAreaView = trackingAreaStamps.Count;
            totalStampsView = stamps.Count;

            #region sorting
            // Whatever order TakeSmallest leaves, the loop below treats the first smallCount
            // entries as the stamps that get canvases; smallCount is capped at the pool size, e.g.
            // 55 stamps in the area and 40 canvases give 40.
            trackingAreaStamps.TakeSmallest(personalCanvasesCount);
            var smallCount = Mathf.Min(trackingAreaStamps.Count, personalCanvasesCount);
            hasPersonalCanvasesView = smallCount;
            for (int i = 0; i < smallCount; i++)
            {
                trackingAreaStamps[i].shouldHavePersonalCanvas = true;
            }
            #endregion


            #region removePersonalCanvas
            // Removal runs before assignment so canvases freed this frame are free when assignment
            // scans the pool; since no more than pool-size stamps are flagged, each flagged stamp
            // then finds a free canvas.
            for (int i = 0; i < stamps.Count; i++)
            {
                var stamp = stamps[i];
            
                //remove personal canvases whoose stamps didnt need them this frame
                if (!stamp.shouldHavePersonalCanvas)
                {
                    RemovePersonalCanvas(stamp);
                }
            }
            #endregion


            #region assignPersonalCanvas
            for (int i = 0; i < stamps.Count; i++)
            {
                var stamp = stamps[i];
            
                //put personal canvases on stamps that hadnt got personal canvas this frame
                if (stamp.shouldHavePersonalCanvas)
                {
                    AssignPersonalCanvas(personalCanvases, stamp);
                }
            }
            #endregion

            #region RemoveNulls

            // The removal pass above has already unlinked every dead stamp, so dropping the
            // entries here leaves no canvas pointing at a removed entry.
            if (nulls >= removeNullsThreshold || nulls == stamps.Count)
            {
                stamps.RemoveAll(st => !st.IsAlive());
            }

            #endregion
        }


        #region operations
        private void AssignPersonalCanvas(List<PersonalCanvasData> personalCanvases, StampCanvasData stampData)
        {
            // A stamp that already holds a canvas keeps it, so a stamp that stays among the
            // nearest does not move between canvases.
            if(stampData.personalCanvasData != null) return;
            
            //find free canvas
            for (int i = 0; i < personalCanvases.Count; i++)
            {
                var canvasData = personalCanvases[i];
                if (canvasData.stampCanvasData == null)
                {
                    Link(stampData, canvasData);
                    
                    //put to a stamp location
                    canvasData.canvasTransform.position = stampData.stamp.cachedTransform.position;
                    // The canvas was moved to the stamp position first; worldPositionStays true
                    // keeps the stamp's world pose, so it ends up at the canvas origin.
                    stampData.stamp.cachedTransform.SetParent(canvasData.canvasTransform, true);
                    break;
                }
            }

            if (stampData.personalCanvasData == null)
            {
                // Reached only when every pooled canvas is linked; the stamp then stays under its
                // current parent without a canvas.
                Debug.LogError("could not find personal canvas");
            }
        }

        private void RemovePersonalCanvas(StampCanvasData stampData)
        {
            if (stampData.personalCanvasData != null)
            {
                // A destroyed stamp is not reparented; its canvas is still unlinked and disabled
                // so it returns to the pool.
                if (stampData.IsAlive())
                {
                    stampData.stamp.cachedTransform.SetParent(unsortedCanvasTransform, true);
                }
        
                UnLink(stampData, stampData.personalCanvasData);
            }
        }
        #endregion
        
        #region linkUtils
        /// <summary>
        /// Link and UnLink set both sides and the canvas enabled flag together, so each pairing
        /// stays two-way and the enabled canvases are exactly the linked ones.
        /// </summary>
        private void Link(StampCanvasData stampData, PersonalCanvasData canvasData)
        {
            stampData.personalCanvasData = canvasData;
            canvasData.stampCanvasData = stampData;
            canvasData.canvas.enabled = true;
        }

        private void UnLink(StampCanvasData stampData, PersonalCanvasData canvasData)
        {
            stampData.personalCanvasData = null;
            canvasData.stampCanvasData = null;
            canvasData.canvas.enabled = false;
        }
        #endregion
    }

    internal class View360StampProccesStrategy : StampProccesStrategy
    {
        public View360StampProccesStrategy(Transform camTansform, int personalCanvasesCount, Transform unsortedCanvasTransform) : base(camTansform, personalCanvasesCount, unsortedCanvasTransform)
        {
        }

        /// <summary>
        /// Nothing to precompute: the 360 test depends only on the current camera position.
        /// </summary>
        protected override void PrepareUpdateData()
        {
            
        }

        /// <summary>
        /// Uses distance alone and ignores view direction; e.g. a stamp 10 units behind the camera
        /// gives 100, below the limit of about 9687.5, so it is tracked.
        /// </summary>
        protected override bool InTheTrackingArea(StampCanvasData stampData, out float sortValue)
        {
            Vector3 vectorBetween = stampData.stamp.transform.position - camTansform.position;
            sortValue = vectorBetween.sqrMagnitude;
            return sortValue< SceneStamps.VIEW_DIST_360_SQR;
        }
    }

    internal class RegularStampProccesStrategy : StampProccesStrategy
    {
        private Camera mainCamera;
        private Plane[] frustrumPlanes;

        public RegularStampProccesStrategy(Camera mainCamera, int personalCanvasesCount,
            Transform unsortedCanvasTransform) : base(mainCamera.transform, personalCanvasesCount,
            unsortedCanvasTransform)
        {
            this.mainCamera = mainCamera;
        }

        protected override void PrepareUpdateData()
        {
            // Recomputed on every frame from the live camera, so later InTheTrackingArea calls in
            // the same Update use this frame's view.
            frustrumPlanes = GeometryUtility.CalculateFrustumPlanes(mainCamera);
            
            const float scaledistCoef = 500f/152.4f;
            
            for (int i = 0; i < frustrumPlanes.Length; i++)
            {
                // Each plane is moved by scaledistCoef along its own normal, so the membership
                // test below uses offset planes rather than the exact frustum.
                frustrumPlanes[i] = Plane.Translate(frustrumPlanes[i], frustrumPlanes[i].normal*scaledistCoef);
            }
        
            if (frustrumPlanes.Length == 6)//mobile ar camrea have infinite far plane
            {
                // Replaces the far plane, index 5 in Unity's left, right, bottom, top, near, far
                // order, with one through a point VIEW_DIST_NORMAL ahead of the camera while
                // keeping the far plane's normal; the offset applied to it above is discarded.
                frustrumPlanes[5] = new Plane(frustrumPlanes[5].normal,  camTansform.position + camTansform.forward * SceneStamps.VIEW_DIST_NORMAL );
            }
        }

        protected override bool InTheTrackingArea(StampCanvasData stampData, out float sortValue)
        {
            sortValue = 0;
            // Guard for a call made before any PrepareUpdateData; the stamp then counts as
            // outside.
            if (frustrumPlanes == null)
            {
                return false;
            }
            
            for (int i = 0; i < frustrumPlanes.Length; i++)
            {
                // GetSide is true on the side the normal points to; a stamp on the other side of
                // any single plane is outside.
                if (!frustrumPlanes[i].GetSide(stampData.stamp.transform.position))
                {
                    return false;
                }
            }

            // Only stamps inside every plane get a real sort value: the squared distance, which
            // orders them the same way as the true distance would.
            var vectorBetween = stampData.stamp.transform.position -  camTansform.position;
            sortValue = vectorBetween.sqrMagnitude;
            return  true;
        }
    }
}
