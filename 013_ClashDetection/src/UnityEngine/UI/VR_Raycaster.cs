/*
 * Lets a VR pointer hit UI graphics by casting a 3D ray from the main camera toward the 3D mouse
 * position, instead of using the pointer's screen position. The ray can be cut short by the
 * nearest 3D or 2D physics hit. It is then intersected with the rectangle of each graphic that is
 * a raycast target, and each hit is turned into a screen point for the graphic's own test. The
 * hits are sorted by depth and filtered by facing and distance before being appended as
 * RaycastResults. Sort and render priorities follow the usual canvas rules, with overlay canvases
 * raised by 100 in sort order.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using System.Collections.Generic;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace UnityEngine.UI
{
    /// <summary>
    /// This is a base Ray-casting component that can be used to raycast against the scene.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class VR_Raycaster : BaseRaycaster
    {
        /// <summary>
        /// Const to use for clarity when no event mask is set
        /// </summary>
        protected const int kNoEventMaskSet = -1;

        /// <summary>
        /// All is compared by equality alongside TwoD and ThreeD, so it runs both blocking casts.
        /// </summary>
        public enum BlockingObjects
        {
            None   = 0,
            TwoD   = 1,
            ThreeD = 2,
            All    = 3,
        }

        [FormerlySerializedAs("ignoreReversedGraphics")]
        [SerializeField]
        private bool m_IgnoreReversedGraphics = true;

        /// <summary>
        /// 3D blocking objects to raycast against when searching for things to collide against.
        /// </summary>
        [FormerlySerializedAs("blockingObjects")]
        [SerializeField]
        private BlockingObjects m_BlockingObjects;

        /// <summary>
        /// LayerMask to be used as a parameter for Physics.Raycast.
        /// </summary>
        [SerializeField]
        protected LayerMask m_BlockingMask = kNoEventMaskSet;

        /// <summary>
        /// Cached on first use of the canvas property; RequireComponent guarantees a Canvas on the
        /// same GameObject.
        /// </summary>
        private Canvas m_Canvas;

        /// <summary>
        /// Per-instance buffer reused by each raycast, cleared before GraphicRaycast fills it.
        /// </summary>
        [NonSerialized]
        private List<RaycastHit> m_RaycastResults = new List<RaycastHit>();
        
        private Canvas canvas
        {
            get
            {
                if (m_Canvas != null)
                    return m_Canvas;

                m_Canvas = GetComponent<Canvas>();
                return m_Canvas;
            }
        }

        /// <summary>
        /// Static buffer shared by all instances; GraphicRaycast clears it on each call and copies
        /// it out before returning.
        /// </summary>
        [NonSerialized]
        private static readonly List<RaycastHit> s_SortedGraphics = new List<RaycastHit>();
        
        /// <summary>
        /// Perform a raycast using the worldSpacePosition and screenPosition defined in the given eventData and send the results to the provided list.
        /// </summary>
        /// <param name="eventData">Data containing current pointer information.</param>
        /// <param name="resultAppendList">List used to return raycast results.</param>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (!canvas.enabled)
                return;

            // The ray starts at the main camera and points at the 3D mouse position, not at the
            // pointer's screen position.
            var endPos      = Singleton<VR_UI5Transform>.Instance.GetMouse3dPos();
            var startPos    = Camera.main.transform.position;

            var ray         = new Ray(startPos, (endPos - startPos).normalized);
            Debug.DrawLine(ray.origin, endPos );
            
            Raycast(eventData, resultAppendList, ray, true);
        }

        /// <summary>
        /// A graphic hit together with the world point where the ray met its rectangle; fromMouse
        /// is set to false where hits are created.
        /// </summary>
        private struct RaycastHit
        {
            public Graphic graphic;
            public Vector3 worldPos;
            public bool    fromMouse;
        }
                    
        private void GraphicRaycast(Canvas canvas, Ray ray, List<RaycastHit> results)
        {
            var foundGraphics = GraphicRegistry.GetGraphicsForCanvas(canvas);
            s_SortedGraphics.Clear();
            for (var i = 0; i < foundGraphics.Count; ++i)
            {
                Graphic graphic = foundGraphics[i];

                // -1 means it hasn't been processed by the canvas, which means it isn't actually drawn
                if (graphic.depth == -1 || !graphic.raycastTarget )
                    continue;

                Vector3 worldPos;
                if( !RayIntersectsRectTransform(graphic.rectTransform, ray, out worldPos) )
                    continue;
                
                // The world hit point becomes a screen point so that the graphic's own Raycast can
                // apply its screen-space checks, such as raycast filters on its components.
                var pos = eventCamera.WorldToScreenPoint(worldPos);
                if (graphic.Raycast(pos, eventCamera))
                {
                    s_SortedGraphics.Add(new RaycastHit()
                    {
                        graphic  = graphic, 
                        worldPos = worldPos,
                        fromMouse = false
                    });
                }
            }
            
            // Deepest graphic first, since a higher depth is drawn on top.
            s_SortedGraphics.Sort((g1, g2) => g2.graphic.depth.CompareTo(g1.graphic.depth));
            for (var i = 0; i < s_SortedGraphics.Count; ++i)
            {
                results.Add(s_SortedGraphics[i]);
            }
        }
        
        /// <summary>
        /// Intersects the ray with the rectangle's plane and tests the hit by projecting it onto
        /// the bottom and left edges from corner 0; GetWorldCorners gives bottom-left, top-left,
        /// top-right, bottom-right. Example: a 100 by 50 rect at the origin hit at (25, 10, 0)
        /// gives dotBottom 2500 &lt; 10000 and dotLeft 500 &lt; 2500, so it is inside and worldPos
        /// is rebuilt as (25, 10, 0). Points on the top or right edge count as outside.
        /// </summary>
        static bool RayIntersectsRectTransform(RectTransform rectTransform, Ray ray, out Vector3 worldPos)
        {
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            Plane plane = new Plane(corners[0], corners[1], corners[2]);

            float enter;
            // Fails when the ray is parallel to the plane or meets it behind its origin.
            if (!plane.Raycast(ray, out enter))
            {
                worldPos = Vector3.zero;
                return false;
            }
            
            Vector3 intersection = ray.GetPoint(enter);
            
            Vector3 BottomEdge = corners[3] - corners[0];
            Vector3 LeftEdge = corners[1] - corners[0];
            
            float dotBottom = Vector3.Dot(intersection - corners[0], BottomEdge);
            float dotLeft = Vector3.Dot(intersection - corners[0], LeftEdge);
            
            if( dotBottom < BottomEdge.sqrMagnitude &&
                dotLeft < LeftEdge.sqrMagnitude &&
            dotBottom >= 0 && dotLeft >= 0)
            {
                worldPos = corners[0]
                           + LeftEdge * dotLeft / LeftEdge.sqrMagnitude
                           + BottomEdge * dotBottom / BottomEdge.sqrMagnitude;
                           
                return true;
            }
            else
            {
                worldPos = Vector3.zero;
                return false;
            }
        }
        
        private void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList, Ray ray, bool checkForBlocking)
        {
            if (canvas == null || eventCamera == null)
                return;
            
            float hitDistance = float.MaxValue;
            // hitDistance stays at float.MaxValue unless blocking is enabled and a physics hit is
            // found, so graphics are not blocked otherwise.
            if( checkForBlocking && blockingObjects != BlockingObjects.None )
            {
                // Blocking casts reach only as far as the camera's far clip plane.
                float dist = eventCamera.farClipPlane;
                if (blockingObjects == BlockingObjects.ThreeD || blockingObjects == BlockingObjects.All)
                {
                    var hits = Physics.RaycastAll(ray, dist, m_BlockingMask);

                    // RaycastAll does not promise any order, so the nearest hit is searched for.
                    for (var h = 0; h < hits.Length; h++)
                        if (hits[h].distance < hitDistance)
                            hitDistance = hits[h].distance;
                }

                if (blockingObjects == BlockingObjects.TwoD || blockingObjects == BlockingObjects.All)
                {
                    var hits = Physics2D.GetRayIntersectionAll(ray, dist, m_BlockingMask);

                    // Only the first 2D hit is used, its fraction of the cast length giving the
                    // distance.
                    if (hits.Length > 0 && hits[0].fraction * dist < hitDistance)
                       hitDistance = hits[0].fraction * dist;
                }
            }
            
            m_RaycastResults.Clear();

            GraphicRaycast(canvas, ray, m_RaycastResults);
            for (var index = 0; index < m_RaycastResults.Count; index++)
            {
                var go = m_RaycastResults[index].graphic.gameObject;
                bool appendGraphic = true;

                if (ignoreReversedGraphics)
                {
                    // Compare the graphic's direction against the ray direction.
                    var cameraForward = ray.direction;
                    var dir           = go.transform.rotation * Vector3.forward;
                    // Only a strictly positive dot product keeps the graphic, so one lying edge-on
                    // to the ray is dropped too.
                    appendGraphic = Vector3.Dot(cameraForward, dir) > 0;
                }

                // Hits on or behind the event camera's plane are dropped, even if they passed the
                // facing test.
                if (eventCamera.transform.InverseTransformPoint(m_RaycastResults[index].worldPos).z <= 0)
                    appendGraphic = false;
                
                if ( appendGraphic )
                {
                    var distance = Vector3.Distance(ray.origin,m_RaycastResults[index].worldPos);
                    // A graphic at or beyond the nearest blocking physics hit is skipped.
                    if (distance >= hitDistance)
                        continue;
                    
                    // index records the result's position in the shared list, after any results
                    // other raycasters already added; distance is measured from the ray origin at
                    // the main camera.
                    var castResult = new RaycastResult
                    {
                        gameObject = go,
                        module = this,
                        distance = distance,
                        index = resultAppendList.Count,
                        depth = m_RaycastResults[index].graphic.depth,
                        worldPosition     = m_RaycastResults[index].worldPos,
                    };
                    resultAppendList.Add(castResult);
                }
            }
        }

        public override int sortOrderPriority    
        {
            get {
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return canvas.sortingOrder + 100;  // !!!! Дополнительные 100
                
                return canvas.sortingOrder;
            }
        }

        public override int renderOrderPriority 
        {
            get {
                // We need to return the renderOrder sub-priority as Screen Space Overlay canvases are sorted separately.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return canvas.renderOrder; 

                return base.renderOrderPriority;
            } 
        }

        /// <summary>
        /// Whether to ignore Graphics that are facing away from the raycaster.
        /// </summary>
        public bool ignoreReversedGraphics { get { return m_IgnoreReversedGraphics; } set { m_IgnoreReversedGraphics = value; } }

        /// <summary>
        /// 3D blocking objects to raycast against when searching for things to collide against.
        /// </summary>
        public BlockingObjects blockingObjects { get { return m_BlockingObjects; } set { m_BlockingObjects = value; } }

        /// <summary>
        /// The camera to use for the raycasts.
        /// </summary>
        public override Camera eventCamera
        {
            get
            {
                // Overlay canvases, and screen-space camera canvases without a camera, have no
                // event camera, so the private Raycast returns no hits for them.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay || (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == null))
                    return null;

                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }
    }
}
