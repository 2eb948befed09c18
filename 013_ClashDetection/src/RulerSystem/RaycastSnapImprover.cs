/*
 * Refines the snap for a ray hit on a mesh triangle. The hit triangle is snapped first, and the
 * previous result is reused while the hit point stays almost still. Each call then casts one extra
 * probe ray from one unit back along the original ray, using a cone phase angle that advances
 * every call. If the probe hits a triangle that crosses the current one along a segment, the snap
 * may move onto that intersection edge. The previous hit and snap persist between calls until
 * ResetPreviousSnapData clears them.
 */
using UnityEngine;

namespace RulerSystem {
    public class RaycastSnapImprover {
        private MotionInput.RayCast.PolygonRaycaster _polygonRaycaster;
        private Vector3? previousHitPosition;
        private Clicks3DHelper.SnapData? previousSnapData;
        private float randomRaycastAngleDeg;
        
        /// <summary>
        /// Scratch objects reused by every CollideTriangles call, so each collision test needs no
        /// new allocations.
        /// </summary>
        readonly REV_GIM_TRIANGLE_CONTACT contacts = new REV_GIM_TRIANGLE_CONTACT();
        readonly cdPrimitiveTriangle triangle1 = new cdPrimitiveTriangle();
        readonly cdPrimitiveTriangle triangle2 = new cdPrimitiveTriangle();
        readonly Vector3[] clipped_points = new Vector3[9]; 
        
        /// <summary>
        /// Phase step per call: with a step of 100 the phases run 100, 200, 300, 40, 140 and so on.
        /// </summary>
        private float randomRaycastAngleDeltaDeg = 100f;

        public RaycastSnapImprover(MotionInput.RayCast.PolygonRaycaster polygonRaycaster) {
            _polygonRaycaster = polygonRaycaster;
        }

        /// <summary>
        /// Clears the cache, so the next call recomputes the triangle snap even if the hit point
        /// has not moved.
        /// </summary>
        public void ResetPreviousSnapData() {
            previousSnapData = null;
            previousHitPosition = null;
        }

        struct Triangle {
            public readonly Vector3 v1, v2, v3;

            public Triangle(Vector3 v1, Vector3 v2, Vector3 v3) {
                this.v1 = v1;
                this.v2 = v2;
                this.v3 = v3;
            }
        }
        
        /// <summary>
        /// The cached value is the previous improved result, so while the cursor stays still, each
        /// new probe can improve on the last.
        /// </summary>
        public NearestPointsStrategy.HitData SnapToTriangleOrToTrianglesIntersection(Vector3 rayDirection, RaycastHit hit, Vector3 v1, Vector3 v2, Vector3 v3) {
            
            Clicks3DHelper.SnapData? snapData;
            if (previousHitPosition != null && previousSnapData != null) {
                // A squared distance of 0.000004 means the hit moved less than 0.002 units.
                if ((hit.point - previousHitPosition.Value).sqrMagnitude < 0.000004f) {
                    snapData = previousSnapData;
                }
                else {
                    snapData = Clicks3DHelper.SnapToTriangle(hit.point, hit.distance, v1, v2, v3);
                }
            }
            else {
                snapData = Clicks3DHelper.SnapToTriangle(hit.point, hit.distance, v1, v2, v3);
            }

            // A new phase on every call makes successive probes leave the cone in different
            // directions.
            randomRaycastAngleDeg += randomRaycastAngleDeltaDeg;
            randomRaycastAngleDeg %= 360f;

            snapData = TryImproveSnapWithNearbyRaycast(hit.point, rayDirection, hit.distance, 
                randomRaycastAngleDeg, snapData, new Triangle(v1, v2, v3));
            
            previousSnapData = snapData;
            previousHitPosition = hit.point;
            
            return new NearestPointsStrategy.HitData(hit, snapData);
        }


        private Clicks3DHelper.SnapData? TryImproveSnapWithNearbyRaycast(Vector3 hitPoint, Vector3 rayDirection, float hitDistance, 
            float phaseAngleDeg,
            Clicks3DHelper.SnapData? currentBestSnap, Triangle currentTriangle) {

            // The probe cone starts one unit back from the hit point along the normalized ray
            // direction.
            var raysCone = SceneBinding.EnumerateRaysInCone(hitPoint - rayDirection.normalized, rayDirection, 1, 8f, phaseAngleDeg);

            Ray newRay = new Ray();
            // Only the first ray of the enumeration is used.
            foreach (var ray in raysCone) {
                newRay = ray;
                break;
            }
            
            // Improvement needs both a probe hit and a crossing with exactly two contact points,
            // which are the ends of the intersection segment p1 to p2.
            if (_polygonRaycaster.Raycast(newRay, SettingsService.ignoreTransparentOnClick, out var hit, out var v1, out var v2, out var v3) &&
                CollideTriangles(v1, v2, v3, currentTriangle.v1, currentTriangle.v2, currentTriangle.v3)) {

                var p1 = contacts.m_points[0];
                var p2 = contacts.m_points[1];
                
                // With no triangle snap, the edge snap is returned as it is, which may be null.
                if (!currentBestSnap.HasValue) {
                    return Clicks3DHelper.SnapToEdge(hitPoint, hitDistance, p1, p2, true);
                }
                // From a line snap, an edge snap onto a point wins outright. Otherwise the result
                // closer to hitPoint wins, and a tie keeps the current snap.
                if (currentBestSnap.Value.IsSnappedToLine) {
                    var snapData = Clicks3DHelper.SnapToEdge(hitPoint, hitDistance, p1, p2, true);
                    if (snapData != null) {
                        if (snapData.Value.IsSnappedToPoint) {
                            return snapData.Value;
                        } else {
                            if ((hitPoint - snapData.Value.pos).sqrMagnitude < 
                                (hitPoint - currentBestSnap.Value.pos).sqrMagnitude) {
                                return snapData.Value;
                            } else {
                                return currentBestSnap.Value;    
                            }
                        }
                    } else {
                        return currentBestSnap.Value;
                    }
                } else {
                    // Any other current snap is compared with the edge snap by distance to
                    // hitPoint only.
                    var snapData = Clicks3DHelper.SnapToEdge(hitPoint, hitDistance, p1, p2, false);
                    if (snapData != null) {
                        if ((hitPoint - snapData.Value.pos).sqrMagnitude < 
                            (hitPoint - currentBestSnap.Value.pos).sqrMagnitude) {
                            return snapData.Value;
                        } else {
                            return currentBestSnap.Value;    
                        }
                    } else {
                        return currentBestSnap.Value;
                    }
                }
            }
            else {
                return currentBestSnap;
            }


            // Clears the contacts first so points from an earlier test cannot count. The current
            // triangle goes into triangle1 and the probed triangle into triangle2.
            bool CollideTriangles(Vector3 a1, Vector3 a2, Vector3 a3, Vector3 b1, Vector3 b2, Vector3 b3) {
                contacts.Clear();
                
                triangle1.Refresh(b1, b2, b3);
                triangle2.Refresh(a1, a2, a3);
                
                var result = triangle1.find_triangle_collision_clip_method(clipped_points, triangle2, contacts);
                return result && contacts.m_point_count == 2;
            }
            
        }
    }
}
