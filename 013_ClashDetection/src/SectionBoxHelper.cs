/*
 * Computes axis-aligned section boxes around clash results and converts boxes to and from clipping
 * planes. Bounds start as an inverted box and grow point by point through componentwise min/max
 * helpers. A box is returned only when every extent is strictly positive; otherwise the result is
 * null. The detailed path bounds the clashing elements' geometry, clips a region around the
 * contact points to those bounds, and can stretch the region vertically to levels. The current
 * clipping state is read back from the scene builder.
 */
using System.Collections.Generic;
using UnityEngine;
using fts;
using System.Linq;
using System.Diagnostics;
using ClashDetection.ResultsPanel;
using static Evvirel.Clashes.ClashesAPI;

public static class SectionBoxHelper
{
    private const float SB_OFFSET = 0.164042f; // ~ 50 mm in metric ( 1 ft = 0.305 m)
    private static Vector3 SB_OFFSETV = Vector3.one * SB_OFFSET;

    /// <summary>
    /// Total milliseconds spent in CombineClashBoxes, summed across calls and never reset here.
    /// </summary>
    public static long getAABB_Elapsed = 0;

    /// <summary>
    /// Uses only clash centres, not element geometry. The box is the bounds of the centres grown by
    /// boxHalfSize on each side. For example, one centre at (10,2,5) with half size 3 gives Center
    /// (10,2,5) and Ext (3,3,3). With no clash data the bounds stay inverted and the result is
    /// null.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateQuickSectionBox(List<ClashBase> clashPresenters, float boxHalfSize,
        ralveto.Project.Props5.EntityID? useLevels,
        bool forFilteredAndSelected = true)
    {
        var halfBoxSizeVector = Vector3.one * boxHalfSize;
        Vector3 aabbMin, aabbMax;
        CreateMaxMinBox(out aabbMin, out aabbMax);
        foreach (var input in forFilteredAndSelected
	        ? ClashHelper.GetEnumerationOfClashesToHightlightIn3D(clashPresenters)
	        : ClashHelper.GetEnumerationOfAllClashes(clashPresenters))
        {
            ExpandAABB(ref aabbMin, ref aabbMax, input);
        }

        // These calls take the componentwise min and max, so a negative boxHalfSize leaves the
        // bounds unshrunk rather than shrinking them.
        var outerMinimum = Decrease(aabbMin, aabbMin - halfBoxSizeVector);
        var outerMaximum = Increase(aabbMax, aabbMax + halfBoxSizeVector);
        InnerCreateClashBox(outerMinimum, outerMaximum, aabbMin, aabbMax, halfBoxSizeVector, useLevels);

        return TryCreateClashBox(outerMinimum, outerMaximum);
    }

    private static void ExpandAABB(ref Vector3 aabbMin, ref Vector3 aabbMax, ClashBase child)
    {
        var value = child.ClashData;
        if (value == null) return;
        var center = value.Center;
        Decrease(ref aabbMin, center);
        Increase(ref aabbMax, center);
    }

    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBox(ClashBase highClash, float boxHalfSize, ralveto.Project.Props5.EntityID? useLevels)
    {
        if (highClash == null) return null;
        return CalculateSectionBoxE(ClashHelper.GetEnumerationOfClashesToHightlightIn3D(highClash), boxHalfSize, useLevels);
    }
    
    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBoxForLowClash(ClashBase lowClash, float boxHalfSize, ralveto.Project.Props5.EntityID? useLevels)
    {
	    if (lowClash == null) return null;
	    return CalculateSectionBoxE(lowClash.Yield(), boxHalfSize, useLevels);
    }
    
    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBox(ClashHelper.RClashWrapper highClash, float boxHalfSize, ralveto.Project.Props5.EntityID? useLevels)
    {
	    return CalculateSectionBoxE(highClash.GetEnumerationOfClashes(), boxHalfSize, useLevels);
    }
    
    /// <summary>
    /// Bounds the clashing elements' geometry and, separately, the contact points (each centre plus
    /// any OtherContacts). InnerCreateClashBox grows the contact bounds by boxHalfSize and clips
    /// them to the element bounds. The sequence is enumerated twice, so it must be re-iterable.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBoxE<LC>(IEnumerable<LC> clashes, float boxHalfSize, ralveto.Project.Props5.EntityID? useLevels) where LC : ClashHelper.ILowClash
    {
        CombineClashBoxes(clashes, out var aabbMin, out var aabbMax);
        var halfBoxSizeVector = Vector3.one * boxHalfSize;
        Vector3 intersectionsMin, intersectionsMax;
        CreateMaxMinBox(out intersectionsMin, out intersectionsMax);
        foreach (var child in clashes)
        {
            var center = child.Center;
            Decrease(ref intersectionsMin, center);
            Increase(ref intersectionsMax, center);
            if (child.OtherContacts != null)
	            foreach (var contact in child.OtherContacts)
	            {
		            Decrease(ref intersectionsMin, contact);
		            Increase(ref intersectionsMax, contact);
	            }
        }

        return InnerCreateClashBox(aabbMin, aabbMax, intersectionsMin, intersectionsMax, halfBoxSizeVector, useLevels);
    }

    /// <summary>
    /// Collects the items on both sides of every clash (the false and true flags) into one list and
    /// asks the tree model for their joint bounds. If GetAABB reports failure, the bounds stay
    /// inverted.
    /// </summary>
    private static void CombineClashBoxes<LC>(IEnumerable<LC> clashes, out Vector3 aabbMin, out Vector3 aabbMax) where LC : ClashHelper.ILowClash
    {
        var listOfClashingItems = new List<SceneBuilder.ClashV70Item>();
        foreach (var child in clashes)
        {
            child.GetClashingItem(false, listOfClashingItems);
            child.GetClashingItem(true, listOfClashingItems);
        }

        var sw = Stopwatch.StartNew();

        var model = SceneBuilder.Instance.TreeModel;
                CreateMaxMinBox(out aabbMin, out aabbMax);
                if (model.GetAABB(listOfClashingItems, out var aabbMin2, out var aabbMax2))
                {
                    Decrease(ref aabbMin, aabbMin2);
                    Increase(ref aabbMax, aabbMax2);
                }

        sw.Stop();
	    getAABB_Elapsed += sw.ElapsedMilliseconds;
    }

    /// <summary>
    /// Children are cast with as, so a child that is not a ClashDetectionDataWrapper is yielded as
    /// null. A childless clash yields itself only when it is a wrapper.
    /// </summary>
    private static IEnumerable<ClashDetectionDataWrapper> GetClashesDataEnumeration(ClashBase highClash)
    {
        if (highClash.Children?.Count > 0)
        {
            foreach (var child in highClash.Children)
            {
                yield return child as ClashDetectionDataWrapper;
            }
        }
        else
        {
            if (highClash is ClashDetectionDataWrapper)
                yield return highClash as ClashDetectionDataWrapper;
        }
    }

    /// <summary>
    /// Needs element bounds with strictly positive size on every axis. Example on x: element bounds
    /// [0,10] are padded to [-0.164,10.164]; contacts at [4,5] with half size 2 give [2,7], while
    /// half size 20 is clipped to [-0.164,10.164].
    /// </summary>
    private static Evvirel.Clashes.ClashesAPI.Box InnerCreateClashBox(Vector3 aabbMin, Vector3 aabbMax, Vector3 intersectionsMin, Vector3 intersectionsMax,
        Vector3 halfBoxSizeVector, ralveto.Project.Props5.EntityID? linkIdLevels)
    {
        if (aabbMin.x < aabbMax.x && aabbMin.y < aabbMax.y && aabbMin.z < aabbMax.z)
        {
            aabbMax += SB_OFFSETV;
            aabbMin -= SB_OFFSETV;
            var outerMax     = Decrease(aabbMax, intersectionsMax + halfBoxSizeVector);
            var outerMin = Increase(aabbMin, intersectionsMin - halfBoxSizeVector);
            if (linkIdLevels != null && SceneBuilder.Instance != null)
            {
                SceneBuilder.LevelMem lowerLevelMem, upperLevelMem;
				// With a level link, the top becomes the elevation of the upper level GetLevels
				// gives for the highest contact's height, but never below that contact. The bottom
				// is set the same way from the lower level at the lowest contact's height. Either
				// can reach past the element bounds.
				if (SceneBuilder.Instance.GetLevels(linkIdLevels.Value, intersectionsMax.y, out lowerLevelMem, out upperLevelMem) && upperLevelMem != null)
					outerMax.y = Mathf.Max(intersectionsMax.y, upperLevelMem.elevation);
				if (SceneBuilder.Instance.GetLevels(linkIdLevels.Value, intersectionsMin.y, out lowerLevelMem, out upperLevelMem) && lowerLevelMem != null)
					outerMin.y = Mathf.Min(intersectionsMin.y, lowerLevelMem.elevation);
            }
            return TryCreateClashBox(outerMin, outerMax);
        }

        return null;
    }

    /// <summary>
    /// Builds six outward-facing planes along Right, Up and their cross product. The positive
    /// planes pass through Center+Ext and the negative ones through Center-Ext, and each is then
    /// converted with MarkersHelper.toMinusMarkerPlane.
    /// </summary>
    public static List<vim.Marker.Plane> GetPlanesFromBox(Evvirel.Clashes.ClashesAPI.Box sectionBox)
    {
        if (sectionBox == null) return null;
        var c = sectionBox.Center;
        var ext = sectionBox.Ext;
        var right = sectionBox.Right;
        var up = sectionBox.Up;
        var max = c + ext;
        var min = c - ext;
        var forward = Vector3.Cross(sectionBox.Right, sectionBox.Up).normalized;
        var planes = new List<UnityEngine.Plane> {
            new UnityEngine.Plane(right, max),
            new UnityEngine.Plane(-right, min),
            new UnityEngine.Plane(up, max),
            new UnityEngine.Plane(-up, min),
            new UnityEngine.Plane(forward, max),
            new UnityEngine.Plane(-forward, min),
        };
        return planes.Select(p => MarkersHelper.toMinusMarkerPlane(p)).ToList();
    }

    /// <summary>
    /// Always axis-aligned. Bounds (0,0,0) to (4,2,6) give Center (2,1,3) and Ext (2,1,3). Zero or
    /// negative size on any axis, including an untouched inverted box, gives null.
    /// </summary>
    private static Evvirel.Clashes.ClashesAPI.Box TryCreateClashBox(Vector3 aabbMin, Vector3 aabbMax)
    {
        if (aabbMin.x < aabbMax.x && aabbMin.y < aabbMax.y && aabbMin.z < aabbMax.z)
            return new Evvirel.Clashes.ClashesAPI.Box {
                Center = 0.5f * (aabbMax + aabbMin),
                Ext = 0.5f * (aabbMax - aabbMin),
                Right = Vector3.right,
                Up = Vector3.up
            };
        return null;
    }

    /// <summary>
    /// Returns null unless a box cut is active and the clipping box exists. Only the first three
    /// planes are read. Each extent is half of |d1+d2|, and the first two normals give the
    /// orientation.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box GetCurrentSectionBox()
    {
    	Evvirel.Clashes.ClashesAPI.Box sectionBox = null;
    	if (SceneBuilder.IsBoxCutPresentProp.Value) {
			if (SceneBuilder.Instance?.clippingBox != null) {
				var planes = SceneBuilder.Instance.clippingBox.planes;
				var t0 = planes[0];
				var t1 = planes[1];
				var t2 = planes[2];
		    	var center = GetBoxCenter(t0.n, t0.d1, t0.d2, t1.n, t1.d1, t1.d2, t2.n, t2.d1, t2.d2);
		    	var extX = 0.5f * Mathf.Abs(t0.d1 + t0.d2);
		    	var extY = 0.5f * Mathf.Abs(t1.d1 + t1.d2);
		    	var extZ = 0.5f * Mathf.Abs(t2.d1 + t2.d2);
		    	sectionBox = new Evvirel.Clashes.ClashesAPI.Box {
		    		Center = center,
		    		Ext = new Vector3(extX, extY, extZ),
		    		Right = t0.n,
		    		Up = t1.n
		    	};
			}
		}
    	return sectionBox;
    }
    
    /// <summary>
    /// Center of the box bounded by three pairs of parallel planes.
    /// </summary>
    public static Vector3 GetBoxCenter( Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5)
    {
	    var h = (d0 - d1) / 2f;
	    var w = (d2 - d3) / 2f;
	    var d = (d4 - d5) / 2f;
	    var top = (h * Vector3.Cross(n2, n4) + w * Vector3.Cross(n4, n0) + d * Vector3.Cross(n0, n2));
	    var bot = Vector3.Dot(n0, Vector3.Cross(n2, n4));
	    return -top / bot;
    }

    /// <summary>
    /// In an inverted box, the first point added replaces both corners, and an untouched box fails
    /// the strict min&lt;max checks.
    /// </summary>
    private static void CreateMaxMinBox (out Vector3 aabbMin, out Vector3 aabbMax)
    {
        aabbMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        aabbMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
    }

    /// <summary>
    /// Componentwise max into max, in place; Decrease is the componentwise min, and the overloads
    /// below return the result instead of writing to a ref.
    /// </summary>
    public static void Increase(ref Vector3 max, Vector3 vector)
    {
        if (vector.x > max.x) max.x = vector.x;
        if (vector.y > max.y) max.y = vector.y;
        if (vector.z > max.z) max.z = vector.z;
    }

    public static void Decrease(ref Vector3 min, Vector3 vector)
    {
        if (vector.x < min.x) min.x = vector.x;
        if (vector.y < min.y) min.y = vector.y;
        if (vector.z < min.z) min.z = vector.z;
    }

    public static Vector3 Increase(Vector3 max, Vector3 vector)
    {
        if (vector.x > max.x) max.x = vector.x;
        if (vector.y > max.y) max.y = vector.y;
        if (vector.z > max.z) max.z = vector.z;
        return max;
    }

    public static Vector3 Decrease(Vector3 min, Vector3 vector)
    {
        if (vector.x < min.x) min.x = vector.x;
        if (vector.y < min.y) min.y = vector.y;
        if (vector.z < min.z) min.z = vector.z;
        return min;
    }
}
