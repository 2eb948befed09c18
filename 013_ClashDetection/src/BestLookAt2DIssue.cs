/*
 * Picks a camera position for viewing a point on a sheet by casting a fan of rays out from that
 * point and scoring where each ray ends. The constructor calls GetBestViewPos, which sweeps 9
 * groups around sheetUp. Each group is one RaysInArc call that casts 9 rays tilted about the
 * group's right axis. Every hit or miss becomes a ViewPosData candidate. Its surroudDistanceValue
 * is built up first by RaysInArc from neighbours in the same arc, then by GetBestViewPos from the
 * same ray in the adjacent groups. The candidates are then ranked by ViewValue.
 */
using UnityEngine;
using System.Collections.Generic;
using aux;

public class BestLookAt2DIssue
{
    public class LookTransform
    {
        public Vector3 bestPos;
        public Vector3 forward;
        public Vector3 up;
    }

    public Vector3 pos;

    /// <summary>
    /// All raycasting runs inside the constructor, so pos is final as soon as the object exists.
    /// </summary>
    public BestLookAt2DIssue(Vector3 point, Vector3 sheetNorm, Vector3 sheetUp)
    {
        pos = GetBestViewPos(point, sheetNorm, sheetUp);
    }

    /// <summary>
    /// Candidate camera position: the ray end point and its free distance, up to optimalDist.
    /// </summary>
    class ViewPosData
    {
        public Vector3 pos;
        public float distance;
        /// <summary>
        /// Starts equal to distance and ends as the sum of five distances: itself, its two arc
        /// neighbours and the same ray in the two adjacent groups.
        /// </summary>
        public float surroudDistanceValue;

        public ViewPosData(Vector3 pos, float distance)
        {
            this.pos = pos;
            this.distance = distance;
            this.surroudDistanceValue = distance;
        }
    }

    private Vector3 GetBestViewPos(Vector3 point, Vector3 sheetNorm, Vector3 sheetUp)
    {
        //test the rays
        Vector3 dir = sheetNorm;
        // Used only by ViewValue to reduce the score of positions that sit far off to the side of
        // the sheet.
        Vector3 dirRight = Vector3.Cross(sheetNorm, sheetUp).normalized;

        float optimalDist = 10f;
        int raysGroupsCount = 9;
        var angleDegGroupForRays = 70f;

        var inisq = Quaternion.AngleAxis(angleDegGroupForRays, sheetUp);
        // Each step turns by -140/9 ≈ -15.56°, so the 9 groups run from +70° down to about -54.4°
        // around sheetUp.
        var sq = Quaternion.AngleAxis(-2f * angleDegGroupForRays / raysGroupsCount, sheetUp);

        Vector3 dirInit = inisq * dir;
        Vector3 dirRightInit = Vector3.Cross(sheetUp, dirInit).normalized;
        var paths = new List<ViewPosData>();
        var halfRaysInGroupCount = 4;
        for (int i = 0; i < raysGroupsCount; i++)
        {
            // Every group adds exactly 9 candidates, so paths ends with 81 entries, stored group
            // after group.
            paths.AddRange(RaysInArc(point, dirInit, dirRightInit, halfRaysInGroupCount, 160, optimalDist));
            dirInit = sq * dirInit;
            dirRightInit = sq * dirRightInit;
        }

        // Nine is the size of one group, so index i±9 is the same ray in the previous or next
        // group; at the first or last group the candidate's own distance is added instead.
        var neighboorCount = halfRaysInGroupCount * 2 + 1;
        for (int i = 0; i < paths.Count; i++)
        {
            var neighboorIndexBefore = i - neighboorCount;
            var d = paths[i];
            if (neighboorIndexBefore >= 0)
            {
                d.surroudDistanceValue += paths[neighboorIndexBefore].distance;
            }
            else
            {
                d.surroudDistanceValue += d.distance;
            }

            var neighboorIndexAfter = i + neighboorCount;
            if (neighboorIndexAfter < paths.Count)
            {
                d.surroudDistanceValue += paths[neighboorIndexAfter].distance;
            }
            else
            {
                d.surroudDistanceValue += d.distance;
            }
        }

        // b is compared with a, so the sort is descending and the highest ViewValue comes first.
        paths.Sort((ViewPosData a, ViewPosData b) =>
        {
            return ViewValue(point, optimalDist, sheetNorm, dirRight, b).CompareTo(ViewValue(point, optimalDist, sheetNorm, dirRight, a));
        });

        // paths always holds 81 entries, so index 0 exists.
        return paths[0].pos;
    }

    /// <summary>
    /// Score is the product of five factors: alignment with the normal, sqrt(dist/optimalDist), a
    /// penalty for vertical tilt, sqrt of the neighbourhood sum and a penalty for sideways tilt.
    /// Example: a horizontal normal with all rays missing gives 1·1·1·sqrt(50)·1 ≈ 7.07.
    /// </summary>
    static float ViewValue(Vector3 orig, float optimalDist, Vector3 norm, Vector3 sheetRight, ViewPosData lookFrom)
    {
        float dist = (lookFrom.pos - orig).magnitude;
        Vector3 dir = (lookFrom.pos - orig) / dist;

        return Vector3.Dot(dir, norm) * Mathf.Sqrt(dist / optimalDist) * (1f - 0.6f * Mathf.Abs(dir.y)) * Mathf.Sqrt(lookFrom.surroudDistanceValue) * (1f - 0.2f * Mathf.Abs(Vector3.Dot(dir, sheetRight)));
    }

    List <ViewPosData> RaysInArc(Vector3 origin, Vector3 dir, Vector3 dirRight, int halfRaysCount, float angleDeg, float optimalDist)
    {
        var paths = new List<ViewPosData>();
        System.Action<Vector3> testPath = (direction) =>
        {
            Vector3 o;
            Ray ray = new Ray(origin, direction);
            // On a hit, o is the hit point within optimalDist. On a miss, the candidate sits at
            // the full optimalDist along the ray.
            var res = UnityHelpers.Raycast(ray, out o, optimalDist, Clicks3DHelper.maskOnlyScene, true);
            if (res)
            {
                paths.Add(new ViewPosData(o, (ray.origin - o).magnitude));
            }
            else
            {
                paths.Add(new ViewPosData(ray.origin + optimalDist * ray.direction, optimalDist));
            }
        };

        int raysCount = 1 + halfRaysCount * 2;

        testPath(dir);

        // Step is 160/9 ≈ 17.78°, so the outermost rays tilt about 71.1° to each side.
        Quaternion q = Quaternion.AngleAxis(angleDeg / raysCount, dirRight);
        Vector3 pos = dir;
        int c = 0;
        for (; c < halfRaysCount; c++)
        {
            pos = q * pos;
            testPath(pos);
        }

        Quaternion qi = Quaternion.AngleAxis(angleDeg / raysCount, -dirRight);
        Vector3 posi = dir;
        for (int i = 0; i < halfRaysCount; i++)
        {
            posi = qi * posi;
            testPath(posi);
        }

        // List order is the centre ray, four rays on one side, then four on the other. Each entry
        // adds the distances of its list neighbours, or its own distance at either end.
        for (int i = 0; i < paths.Count; i++)
        {
            var d = paths[i];
            if (i >= 1)
            {
                d.surroudDistanceValue += paths[i - 1].distance;
            }
            else
            {
                d.surroudDistanceValue += d.distance;
            }

            if (i < paths.Count - 1)
            {
                d.surroudDistanceValue += paths[i + 1].distance;
            }
            else
            {
                d.surroudDistanceValue += d.distance;
            }
        }

        return paths;
    }
}
