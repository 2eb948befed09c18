/*
 * Chooses a camera position and look direction that shows one clash or a group of clashes inside a
 * section box. The public entry points find a center point and decide whether raycast scoring fits
 * a budget, then GetBestCameraPosition sorts the box by shape and hands it to a shape-specific
 * calculator. Each calculator fills a views object whose EnumerateViews lazily yields candidate
 * (lookAt, lookVector) pairs. GetCamera takes the first candidate, or raycasts from each candidate
 * position and keeps the best-scoring one. The result becomes an API camera using the live 3D
 * camera's field of view, and debug traces accumulate in ClashHelper.DebugString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using ClashDetection.ResultsPanel;
using static Evvirel.Clashes.ClashesAPI;
using static SelectionResolver;
using UnityEngine;
using static ralveto.Project.Props5;
using API = Evvirel.Clashes.ClashesAPI;
using Camera = UnityEngine.Camera;
using static ClashHelper;

/// <summary>
/// Helps to figure out best camera position to show a clash.
/// </summary>
public static class ClashCameraHelper
{
  /// <summary>
  /// Mirrors ClashHelper.debug. When true, the methods append trace text to ClashHelper.DebugString
  /// and draw cubes and lines at raycast hits and look points.
  /// </summary>
  static bool debug => ClashHelper.debug;

  /// <summary>
  /// Aims at ClashData.Center and ignores any other contact points. The clash always goes through
  /// raycast scoring, because no raycast budget check is made here.
  /// </summary>
  public static API.Camera GetBestCameraPositionForSingleSubclash(
    ClashBase clash, Box sectionBox, float zoomFactor01)
  {
    if (clash.ClashData != null)
    {
      // A one-element list is enough for GetCamera to take the raycast-scoring path, since that
      // path only needs a non-empty list.
      var list = new List<ClashBase>() { clash };

      if (debug)
        ClashHelper.DebugString += "\nraycasting single clash";

      var best = GetBestCameraPosition<ClashBase>(clash.ClashData.Center, sectionBox, zoomFactor01, list);
      return GetClashCamera(best.pos, best.forward);
    }
    else
    {
      // Without clash data there is nothing to aim at, so this returns a camera at the origin
      // looking along +Z after logging.
      Debug.LogError("error uxp687625");
      return GetClashCamera(Vector3.zero, Vector3.forward);
    }
  }

  /// <summary>
  /// The forward passed in already points from the camera toward the scene, because GetCamera
  /// negates the look vector. Up is derived from forward, and the field of view is read from
  /// UnityHelpers.Camera3d at call time.
  /// </summary>
  public static API.Camera GetClashCamera(Vector3 cameraPos, Vector3 forward)
   => new API.Camera()
   {
     Forward = forward,
     Fov = UnityHelpers.Camera3d.fieldOfView,
     Position = cameraPos,
     Up = AdvancedCamera.CalculateUp(forward),
   };

  /// <summary>
  /// Raycasts only when the estimated cost per candidate view stays within 25. Each clash costs 1
  /// for its center ray, and each entity not seen before costs 3 more for the up to three rays
  /// RaycastObjectMidAndCloserToClashPos casts. Example: four clashes with two new entities each
  /// cost 7 apiece, leaving 18, 11, 4, then -3. The loop breaks, and the first candidate view is
  /// used unscored.
  /// </summary>
  public static API.Camera GetBestCameraPositionForGroup
    <HC, LC>(HC highClash, Box sectionBox, float zoomFactor01)
    where HC : IHighClash<LC>
    where LC : ILowClash
  {
    var clashesCenter = GetCenterOfMass<HC, LC>(highClash);

    // Entities are deduplicated by EntityID, so an entity shared by several clashes is charged
    // only once. This matches ScoreEntity caching its score per camera position.
    var differentEntities = new HashSet<EntityID>();
    // A scratch list reused by GetFirstEnities on every call.
    var auxList = new List<SceneBuilder.ClashV70Item>();
    var maximumRaycasts = 25;
    var raycastCountLeft = maximumRaycasts;
    foreach (var clash in highClash.GetEnumerationOfClashes())
    {
      raycastCountLeft--;

      ClashHelper.GetFirstEnities(auxList, clash,
        out var ent0, out var ent1);

      if (ent0.HasValue)
        if (differentEntities.Add(ent0.Value.Entity))
          raycastCountLeft -= 3;

      if (ent1.HasValue)
        if (differentEntities.Add(ent1.Value.Entity))
          raycastCountLeft -= 3;

      // Once the budget is overdrawn the remaining clashes are not counted, and the group is
      // treated as too expensive to score.
      if (raycastCountLeft < 0)
      {
        if (debug)
          ClashHelper.DebugString += "\nwill need too many raycasts, break";
        break;
      }
    }

    List<LC> raycastClashes;
    if (raycastCountLeft >= 0)
    {
      // The group is enumerated a second time to collect every clash for scoring.
      raycastClashes = new List<LC>(highClash.GetEnumerationOfClashes());

      if (debug)
        ClashHelper.DebugString += "\n" + $"will need {maximumRaycasts - raycastCountLeft} raycasts" +
          $" for {differentEntities.Count} differentEntities across {raycastClashes.Count} clashes";
    }
    else
    {
      // A null list makes GetCamera skip raycasting and use the first candidate view.
      raycastClashes = null;
    }

    var best = GetBestCameraPosition(clashesCenter,
     sectionBox, zoomFactor01, raycastClashes);

    return GetClashCamera(best.pos, best.forward);
  }

  /// <summary>
  /// Gives every point equal weight: each clash's Center plus every point in its OtherContacts.
  /// Example: a center (0,0,0) with contacts (2,0,0) and (4,0,0) sums to (6,0,0), divided by 3
  /// gives (2,0,0).
  /// </summary>
  static Vector3 GetCenterOfMass<HC, LC>(HC highClash)
    where HC : IHighClash<LC>
    where LC : ILowClash
  {
    var clashesCenter = Vector3.zero;
    var count = 0;

    foreach (var clash in highClash.GetEnumerationOfClashes())
    {
      count++;
      clashesCenter += clash.Center;

      if (clash.OtherContacts != null)
        foreach (var c in clash.OtherContacts)
        {
          count++;
          clashesCenter += c;
        }
    }

    clashesCenter /= count;
    return clashesCenter;
  }

  /// <summary>
  /// the core logic for the camera
  /// </summary>
  static Camera GetBestCameraPosition<LC>(Vector3 clashesCenter,
    Box sectionBox, float zoomFactor01,
    List<LC> raycastClashes = null)
    where LC : ILowClash
  {
    var scene = SceneBuilder.Instance;

    var auxList = new List<SceneBuilder.ClashV70Item>();
    var treeM = scene?.TreeModel;
    // This fallback is a camera at the origin facing +X. It is returned before any shape test or
    // raycast.
    if (scene == null || treeM == null || sectionBox == null)
    {
      Debug.LogError($"Error: can't create clash camera, sb: {sectionBox != null}");
      return new Camera()
      {
        pos = Vector3.zero,
        forward = new Vector3(1, 0, 0),
      };
    }

    var ext = sectionBox.Ext;
    // Ext holds half sizes, since the views place points at Center ± Ext, so doubling gives the
    // full box widths.
    var xWidth = 2 * sectionBox.Ext.x;
    var yHeight = 2 * sectionBox.Ext.y;
    var zDepth = 2 * sectionBox.Ext.z;

    if (debug)
      ClashHelper.DebugString += "\n" +
        $"xyx: {xWidth}, {yHeight}, {zDepth}";

    var sbcenter = sectionBox.Center;
    if (debug)
      SceneHelper.DrawCube(clashesCenter, Color.magenta,
        0.3f, 0f);

    // A dimension counts as dominant when it is more than three times another, and the first
    // matching test wins. Examples as (x,y,z): 1×10×1 is a vertical column; 1×10×10 is a y-z
    // plane; 10×1×10 is a horizontal plane; 2×2×2 falls through to cube-like.
    float thr = 3f;

    if (yHeight > thr * xWidth && yHeight > thr * zDepth)
    {
      if (debug)
        ClashHelper.DebugString += "\nvertical y column";

      return CalculateBestViewForVerticalColumnClash(clashesCenter,
        sectionBox, raycastClashes, auxList, yHeight, zoomFactor01);
    }

    if (zDepth > thr * xWidth && zDepth > thr * yHeight)
    {
      if (debug)
        ClashHelper.DebugString += "\nhorisontal z block";

      // For a z-long box the selectors read z as the primary axis and x as the side axis.
      // GetVectorZXY turns (primary, side, y) back into world (x, y, z).
      return ClaculateBestViewForHorisontalColumnClash(clashesCenter,
        sectionBox, (arg) => arg.z, GetVectorZXY,
        (arg) => arg.x, raycastClashes, auxList, zoomFactor01);
    }

    if (xWidth > thr * yHeight && xWidth > thr * zDepth)
    {
      if (debug)
        ClashHelper.DebugString += "\nhorisontal x block";

      // For an x-long box, x is primary and z is the side axis. GetVectorXZY maps (primary, side,
      // y) back into world (x, y, z).
      return ClaculateBestViewForHorisontalColumnClash(clashesCenter,
        sectionBox, (arg) => arg.x, GetVectorXZY,
        (arg) => arg.z, raycastClashes, auxList, zoomFactor01);
    }

    if (yHeight > thr * xWidth && zDepth > thr * xWidth)
    {
      if (debug)
        ClashHelper.DebugString += "\nvertical plane y-z";

      return ClaculateBestViewForVerticalPlaneZY(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }

    if (yHeight > thr * zDepth && xWidth > thr * zDepth)
    {
      if (debug)
        ClashHelper.DebugString += "\nvertical plane y-x";

      return ClaculateBestViewForVerticalPlaneXY(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }

    if (xWidth > thr * yHeight && zDepth > thr * yHeight)
    {
      if (debug)
        ClashHelper.DebugString += "\nhorisontal plane";

      return ClaculateBestViewForHorisontalPlaneClash(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }
    else
    {
      if (debug)
        ClashHelper.DebugString += "\ncube-like shape";

      // No dimension dominates, so the view is delegated to one of the vertical-plane calculators.
      return ClaculateBestViewForCubeClash(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }
  }

  /// <summary>
  /// The camera looks at a point on the column's vertical axis, shifted toward the clash's height.
  /// It is tilted up or down by the angle from GetAngleAndDistaceToSeePointOnAStick and turned
  /// horizontally toward the clash's offset from the axis. Three candidates follow, spaced 120°
  /// around world up.
  /// </summary>
  static Camera CalculateBestViewForVerticalColumnClash<LC>(Vector3 clashesCenter,
    Box sectionBox,
    List<LC> raycastClashes,
    List<SceneBuilder.ClashV70Item> auxList,
    float ySide,
    float zoomFactor01)
    where LC : ILowClash
  {
    var sbcenter = sectionBox.Center;

    // Unity's Mathf.Sign returns 1 for zero, so a clash exactly at mid-height counts as above.
    var sign = Mathf.Sign(clashesCenter.y - sbcenter.y);
    var distAbove = Mathf.Abs(clashesCenter.y - sbcenter.y);

    var ext = sectionBox.Ext;

    var angleMin = 10f;
    var angleMax = 30f;
    var fov = 60f;

    // Caps the shift of the look point at 0.6 of the full height. Example: with ySide 10 and the
    // clash 8 above center, the look point sits 6 above center.
    var lookCenterDist = Mathf.Min(distAbove, ySide * 0.6f);

    // Returns an elevation angle in radians and a viewing distance. The distance is large enough
    // to keep both column ends within a 60° field of view.
    var (primlookCoord, lookdist) =
      GetAngleAndDistaceToSeePointOnAStick
      (ySide, distAbove, angleMin, angleMax, fov);

    lookdist = AdvancedCamera.GetDistanceByZoomFator(lookdist, zoomFactor01);

    var result = new VerticalColumnViews<LC>();

    result.lookAtPoint = sbcenter
        + (sign * lookCenterDist) * Vector3.up;

    // The horizontal offset from the box center to the clash in the XZ plane. A clash exactly on
    // the axis falls back to +X, so normalizing never sees a zero vector.
    var lookVectorScY = new Vector2(clashesCenter.x, clashesCenter.z)
      - new Vector2(sbcenter.x, sbcenter.z);
    if (lookVectorScY == Vector2.zero)
      lookVectorScY = new Vector2(1, 0);

    // Cosine goes to the horizontal part and sine to the vertical, so the combined vector has unit
    // length. The debug check below verifies this.
    var lookVectorSc = Mathf.Cos(primlookCoord) * lookVectorScY.normalized;
    var lookVectorY = Mathf.Sin(primlookCoord);

    result.lookVector = new Vector3(lookVectorSc.x, lookVectorY, lookVectorSc.y);

    if (debug)
    {
      if (Mathf.Abs(result.lookVector.magnitude - 1f) > 0.0001f)
        Debug.LogError("err x5647839");
    }

    // Flipping y by sign puts the camera below the look point when the clash is below center. The
    // vector points from the look point out to the camera, and GetCamera adds it to lookAt.
    result.lookVector = lookdist * new Vector3(result.lookVector.x,
      result.lookVector.y * sign, result.lookVector.z);

    return GetCamera(result.EnumerateViews(), raycastClashes, auxList);
  }

  /// <summary>
  /// Handles both x-long and z-long boxes through selectors. GetPr reads the long axis, GetSc reads
  /// the horizontal side axis, and GetVector builds a world vector from (primary, side, y)
  /// components.
  /// </summary>
  static Camera ClaculateBestViewForHorisontalColumnClash<LC>(
    Vector3 clashesCenter, Box sectionBox,
    Func<Vector3, float> GetPr,
    Func<float, float, float, Vector3> GetVector,
    Func<Vector3, float> GetSc,
    List<LC> raycastClashes,
    List<SceneBuilder.ClashV70Item> auxList,
    float zoomFactor01)
    where LC : ILowClash
  {
    var ext = sectionBox.Ext;
    var sbcenter = sectionBox.Center;

    var secondWidth = 2 * GetSc(ext);

    var y = 2 * sectionBox.Ext.y;

    var result = new HorisontalColumnViews<LC>();

    result.GetVector = GetVector;

    float pr = GetPr(ext);
    // Half the box length along the primary axis, whichever axis that is.
    var halfXWidth = pr;

    // The clash's signed offset along the primary axis.
    float distLeft = GetPr(clashesCenter) - GetPr(sectionBox.Center);
    var sign = Mathf.Sign(distLeft);
    if (sign == 0)
      sign = 1;

    var angleMin = 10f;
    var angleMax = 45f;
    var fov = 90f;

    // The look point moves toward the clash end by at most 0.6 of the half length. Example: with
    // half length 10 and offset -8, it moves min(8, 6) = 6 units toward the negative end.
    var lookXxDist = Mathf.Min(Mathf.Abs(distLeft), halfXWidth * 0.6f);

    float primlookCoord;
    (primlookCoord, result.lookDistance) =
      GetAngleAndDistaceToSeePointOnAStick(
      pr * 2, lookXxDist, angleMin, angleMax, fov);

    result.lookDistance = AdvancedCamera.GetDistanceByZoomFator(
      result.lookDistance, zoomFactor01);

    result.lookAtPoint = sbcenter
        + (sign * lookXxDist) * result.GetVector(1, 0, 0);

    // The clash's direction from the box center across the column, in the (side, y) plane. Zero
    // falls back to the side axis.
    var lookVectorScY = new Vector2
      (GetSc(clashesCenter), clashesCenter.y)
      - new Vector2(GetSc(sbcenter), sbcenter.y);
    if (lookVectorScY == Vector2.zero)
      lookVectorScY = new Vector2(1, 0);

    // The cosine between that direction and the side axis, ignoring sign.
    var cosSideComponent = Mathf.Abs(lookVectorScY.x / lookVectorScY.magnitude);

    // Smaller cross-sections, where the side width plus height is under 10, allow only 20° of tilt
    // away from the side axis, while larger ones allow 45°.
    var clipAngle = secondWidth + y < 10 ? 20 : 45;

    float min = Mathf.Cos(clipAngle*Mathf.Deg2Rad);

    //keep the side component within clipAngle
    if (cosSideComponent < min)
    {
      // The direction is replaced by one exactly at clipAngle that keeps the original quadrant.
      // Example: a clash straight above center gives (0, h). Its cosine 0 is below cos 45°, and
      // Mathf.Sign(0) is 1, so the direction becomes (0.707, 0.707).
      var sinSideComp = Mathf.Sin(clipAngle * Mathf.Deg2Rad);
      lookVectorScY = new Vector2(Mathf.Sign(lookVectorScY.x) * min,
        Mathf.Sign(lookVectorScY.y) * sinSideComp);
    }

    // The cross-section direction gets cos of the angle and the primary axis gets sin, signed
    // toward the clash end. The resulting view vector is unit length before lookDistance scales
    // it.
    result.lookVectorScY = Mathf.Cos(primlookCoord) * lookVectorScY.normalized;

    var otherLookcoord = Mathf.Sin(primlookCoord);
    result.primarylookCoord = otherLookcoord * sign;

    return GetCamera(result.EnumerateViews(),
      raycastClashes, auxList);
  }

  /// <summary>
  /// Only fills the views object. The plane maths runs lazily when GetCamera enumerates the
  /// candidates.
  /// </summary>
  private static Camera ClaculateBestViewForVerticalPlaneXY
    <LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList, float zoomFactor01) where LC : ILowClash
  {
    var result = new VerticalPlaneXYViews<LC>();

    result.sectionBox = sectionBox;
    result.zoomFactor01 = zoomFactor01;

    result.clashRelativeToBoxCenter = clashesCenter - result.sectionBox.Center;
    // The signs choose which z face the first candidate looks from: the one on the clash's side of
    // the center.
    result.signs = SignOne(result.clashRelativeToBoxCenter);

    if (debug)
      ClashHelper.DebugString += "\n" + $"VerticalPlaneXY";

    return GetCamera(result.EnumerateViews(), raycastClashes, auxList);
  }

  private static Camera ClaculateBestViewForVerticalPlaneZY
    <LC>(Vector3 clashesCenter, Box sectionBox,
    List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList,
    float zoomFactor01)
    where LC : ILowClash
  {
    var result = new VerticalPlaneZYViews<LC>();

    result.sectionBox = sectionBox;
    result.zoomFactor01 = zoomFactor01;

    result.clashRelativeToBoxCenter = clashesCenter - result.sectionBox.Center;
    result.signs = SignOne(result.clashRelativeToBoxCenter);

    if (debug)
      ClashHelper.DebugString += "\n" + $"VerticalPlaneZY";

    return GetCamera(result.EnumerateViews(), raycastClashes, auxList);
  }

  private static Camera ClaculateBestViewForCubeClash
    <LC>(Vector3 clashesCenter, Box sectionBox,
    List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList,
    float zoomFactor01)
    where LC : ILowClash
  {
    // Looks across the larger horizontal extent. When x exceeds z the XY-plane views put the
    // camera off a z face, otherwise the ZY views put it off an x face. Equal extents go to ZY.
    if (sectionBox.Ext.x > sectionBox.Ext.z)
    {
      return ClaculateBestViewForVerticalPlaneXY(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }
    else
    {
      return ClaculateBestViewForVerticalPlaneZY(clashesCenter,
        sectionBox, raycastClashes, auxList, zoomFactor01);
    }
  }

  /// <summary>
  /// The distance comes from the two largest half-extents. Example: halves (10,1,6) drop the
  /// minimum 1, giving sqrt(100+36) ≈ 11.66, then × 0.8 ≈ 9.33.
  /// </summary>
  private static Camera ClaculateBestViewForHorisontalPlaneClash
    <LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes,
    List<SceneBuilder.ClashV70Item> auxList, float zoomFactor01) where LC : ILowClash
  {
    var result = new HorisontalPlaneViews<LC>();

    result.sectionBox = sectionBox;
    result.zoomFactor01 = zoomFactor01;

    // These variables hold half-extents, not full widths.
    var xWidth = result.sectionBox.Ext.x;
    var yHeight = result.sectionBox.Ext.y;
    var zDepth = result.sectionBox.Ext.z;

    var min = Mathf.Min(xWidth, yHeight, zDepth);

    float coord = Mathf.Sqrt(xWidth * xWidth + yHeight * yHeight + zDepth * zDepth - min * min);

    result.dist = coord * 0.8f;

    var toClashVector = clashesCenter - result.sectionBox.Center;

    result.signs = SignOne(toClashVector);

    var lookVectorSc = AbsVector(toClashVector);

    return GetCamera(result.EnumerateViews(), raycastClashes, auxList);
  }

  /// <summary>
  /// The look point lies on the box face in the signed y direction, 0.7 of the way from center
  /// toward the clash's x and z quadrant corner. The view direction follows (x half, larger of x
  /// and y halves, z half) with the clash's signs. Example: halves (10,1,6) and signs (1,1,-1) give
  /// lookAt = center + (7,1,-4.2) and direction (10,10,-6) normalized.
  /// </summary>
  private static (Vector3 lookAt, Vector3 lookVector)
    GetLookVectorForHorisontalPlane(
    Vector3 sbcenter, Vector3 halfs, Vector3 signs,
    float distance,
    Func<float, float, float, Vector3> GetVector,
    float zoomFactor01)
  {
    float dotFwd = 0.7f;
    float dotClashPoint = 1f;

    // Remaps the half sizes and signs through GetVector; the shown callers pass GetVectorXYZ,
    // which leaves them unchanged.
    halfs = GetVector(halfs.x, halfs.y, halfs.z);
    signs = GetVector(signs.x, signs.y, signs.z);

    float halfYMax = Mathf.Max(halfs.x, halfs.y);
    var lookAt = sbcenter + GetVector(
      signs.x * dotFwd * halfs.x,
      signs.y * halfs.y,
      signs.z * dotFwd * halfs.z);

    distance = AdvancedCamera.GetDistanceByZoomFator(distance, zoomFactor01);

    var lookVector = distance * GetVector(
       signs.x * dotClashPoint * halfs.x,
       signs.y * halfYMax,
       dotClashPoint * signs.z * halfs.z
       ).normalized;

    return (lookAt, lookVector);
  }

  /// <summary>
  /// Each candidate's look vector points from its look point out to the camera. Position is
  /// therefore lookAt + lookVector, and forward is its negated direction. When the list is null or
  /// empty, only the first candidate is enumerated, so later views are never computed.
  /// </summary>
  static Camera GetCamera<LC>(IEnumerable<(Vector3 lookAt, Vector3 lookVector)> LookPointAndVectors,
    List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList) where LC : ILowClash
  {
    Vector3 pos;
    Vector3 fwd;

    if (raycastClashes?.Count > 0)
    {
      (pos, fwd) = RaycastClashesAndPickBestPos
        (LookPointAndVectors, raycastClashes, auxList);
    }
    else
    {
      var (lookPoint, lookVector) = LookPointAndVectors.First();
      fwd = lookVector;
      pos = lookPoint + lookVector;
    }
    return new Camera()
    {
      pos = pos,
      forward = -fwd.normalized,
    };
  }

  static (Vector3 lookAt, Vector3 lookVector)
    GetLookVectorForVerticalPlane(
    Vector3 sbcenter, Vector3 halfs, Vector3 signs,
    float dist,
    Func<float, float, float, Vector3> GetVector)
  {
    float dotFwdPr = 0.5f;
    float dotFwdSc = 0.5f;
    float dotClashPoints = 2f;

    halfs = GetVector(halfs.x, halfs.y, halfs.z);
    signs = GetVector(signs.x, signs.y, signs.z);

    float halfYMax = Mathf.Max(halfs.x, halfs.y);
    var lookAt = sbcenter + GetVector(
      signs.x * dotFwdPr * halfs.x,
      signs.y * dotFwdSc * halfs.y,
      signs.z * halfs.z);
    var lookVector = dist * GetVector(
       signs.x * halfs.x,
       signs.y * halfs.y,
       dotClashPoints * signs.z * halfYMax
       ).normalized;

    return (lookAt, lookVector);
  }

  static Vector3 AbsVector(Vector3 vector)
  {
    return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
  }

  /// <summary>
  /// Makes every component ±1, with zero counted as positive, so sign-based face choices stay
  /// defined when the clash sits on a box mid-plane.
  /// </summary>
  static Vector3 SignOne(Vector3 vector)
  {
    var x = Mathf.Sign(vector.x) >= 0 ? 1 : -1;
    var y = Mathf.Sign(vector.y) >= 0 ? 1 : -1;
    var z = Mathf.Sign(vector.z) >= 0 ? 1 : -1;

    return new Vector3(x, y, z);
  }

  #region Raycating

  /// <summary>
  /// Scores candidates in enumeration order and stops at the first perfect one. Otherwise it keeps
  /// the highest score, and ties keep the earlier candidate. Starting at -1 lets a zero-score first
  /// candidate win. If no candidate is yielded, the result is the origin with a +Z look vector.
  /// </summary>
  private static (Vector3 lookAt, Vector3 lookVector) RaycastClashesAndPickBestPos
    <LC>(IEnumerable<(Vector3 lookAt, Vector3 lookVector)> LookPointAndVectors,
      List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList)
    where LC : ILowClash
  {
    var best = Vector3.zero;
    var bestScore = -1f;

    var lookDist = Vector3.forward;
    foreach (var (lookPoint, lookVector) in LookPointAndVectors)
    {
      var pos = lookPoint + lookVector;

      var (cameraScore, isBest) = ScoreRaycastClashes(pos, raycastClashes, auxList);

      if (isBest)
      {
        best = pos;
        lookDist = lookVector;
        break;
      }

      if (cameraScore > bestScore)
      {
        bestScore = cameraScore;
        best = pos;
        lookDist = lookVector;
      }
    }
    return (best, lookDist);
  }

  /// <summary>
  /// Uses a fresh entity cache per camera position, so an entity's rays are reused across clashes
  /// only from the same viewpoint. The position is perfect only if every clash scores perfect.
  /// </summary>
  static (float centersDotScore, bool isPerfect) ScoreRaycastClashes
    <LC>(Vector3 cameraPos,
      List<LC> raycastClashes, List<SceneBuilder.ClashV70Item> auxList)
    where LC : ILowClash
  {
    var centersDotScore = 0f;
    var ShouldBeTurite = true;

    var id2Score = new Dictionary<EntityID, (float score, bool isBest)>();

    foreach (var clash in raycastClashes)
    {
      (float score, bool isBest) = ScoreRaycastClash(id2Score, cameraPos, clash, auxList);

      centersDotScore += score;
      ShouldBeTurite &= isBest;
    }

    return (centersDotScore, ShouldBeTurite);
  }

  /// <summary>
  /// Adds the scores of the clash's two entities and 0.5 if the ray to the clash center first hits
  /// one of them. The clash is perfect only when both entities are perfect and the center is hit,
  /// so a clash with one entity never is. The maximum is 2 + 2 + 0.5 = 4.5.
  /// </summary>
  static (float centersDotScore, bool isPerfect) ScoreRaycastClash
    <LC>(Dictionary<EntityID,
        (float score, bool isBest)> id2Score,
      Vector3 cameraPos, LC clash,
      List<SceneBuilder.ClashV70Item> auxList)
    where LC : ILowClash
  {
    if (ClashHelper.debug)
      ClashHelper.DebugString += $"\nscore clash";

    float score = 0;

    bool isAmlpitude = false;
    bool isBmlpitude = false;

    bool clashCenterIsBestClash = false;

    // The clash's IsCollideAsFirstObject flag decides how a hit object resolves to an entity,
    // which changes what counts as a hit on A or B.
    var resolutionType =
      clash.IsCollideAsFirstObject ? SelectionResolutionType.FirstObject
      : SelectionResolutionType.Geometry;

    ClashHelper.GetFirstEnities(auxList, clash, out var entA, out var entB);

    if (entA != null)
    {
      if (debug)
        ClashHelper.DebugString += $"\nscore A";

      (float strengthA, bool isBestA) = ScoreEntity(id2Score, cameraPos, clash, entA.Value, resolutionType);
      isAmlpitude = isBestA;

      score += strengthA;
    }

    if (entB != null)
    {
      if (debug)
        ClashHelper.DebugString += $"\nscore B";

      (float strengthB, bool isBestB) = ScoreEntity(id2Score, cameraPos, clash, entB.Value, resolutionType);
      isBmlpitude = isBestB;
      score += strengthB;
    }

    if (debug)
      ClashHelper.DebugString += $"\nscore center";

    bool isCenterHit = false;
    EntityID? entHit;
    Vector3 point;
    (entHit, point) = GetRaycastedId(cameraPos, clash.Center, resolutionType);
    if (entHit != null)
    {
      if (entA != null && entHit.Value.Equals(entA.Value))
      {
        isCenterHit = true;
        clashCenterIsBestClash = true;

        if (debug)
          ClashHelper.DebugString += $"\n+1, clash center = A";
      }
      else if (entB != null && entHit.Value.Equals(entB.Value))
      {
        isCenterHit = true;
        clashCenterIsBestClash = true;

        if (debug)
          ClashHelper.DebugString += $"\n+1, clash center = B";
      }
    }

    if (isCenterHit)
      score += 0.5f;

    if (debug)
      SceneHelper.DrawCube(point,
        isCenterHit ? Color.green : Color.yellow,
        debugRaycastCubeSize);

    var clashIsBestClash = isAmlpitude && isBmlpitude && clashCenterIsBestClash;

    if (debug)
      ClashHelper.DebugString += "\n" +
        $"total clash score: {score}, is best: {clashIsBestClash}";

    return (score, clashIsBestClash);

    (float score, bool isBest)
      ScoreEntity(Dictionary<EntityID,
        (float score, bool isBest)> id2Score,
        Vector3 cameraPos, LC clash,
        SceneBuilder.ClashV70Item entity,
        SelectionResolutionType resolutionType)
    {
      // A cache hit skips all raycasts for the entity. This matches the budget estimate, which
      // charges three rays per distinct entity.
      if (!id2Score.TryGetValue(entity.Entity, out var score))
      {
        score = RaycastObjectMidAndCloserToClashPos(cameraPos, clash, resolutionType,
          entity);

        id2Score[entity.Entity] = score;
      }
      else
      {
        if (debug)
          ClashHelper.DebugString += "\nalready calculated score";
      }

      if (debug)
        ClashHelper.DebugString += "\n" + $"+{score.score}";

      return score;
    }
  }

  /// <summary>
  /// Casts up to three rays at one entity: its bounding-box middle, the point halfway to the clash
  /// center, and that point mirrored through the middle. Scoring: middle 1.5; halfway 0.5 after a
  /// middle hit, else 1.5; mirrored 0.5 after any hit, else 1.0. Example: middle and mirrored give
  /// 2.0 but not perfect, while only mirrored gives 1.0.
  /// </summary>
  private static (float score, bool isBest) RaycastObjectMidAndCloserToClashPos
    <LC>(Vector3 cameraPos, LC clash,
    SelectionResolutionType resolutionType,
    SceneBuilder.ClashV70Item entity)
    where LC : ILowClash
  {
    // Without a bounding box the entity scores zero and no ray is cast.
    if (SceneBuilder.Instance.TreeModel.GetAABB(entity,
      out var min, out var max))
    {
      float score = 0f;

      float extraPoints = 1.5f;
      float prevPointsScale = 1f;
      float prevPointsScaleSecond = 0.5f;

      bool isMidHit = false;
      bool isSecondHit = false;

      var objMid = 0.5f * (max + min);
      var raycastPos = objMid;

      bool firstHit = false;
      var (ent, hitpoint) = GetRaycastedId(cameraPos, raycastPos, resolutionType);

      // Counts only when the first object the ray meets resolves to this entity, meaning that part
      // is visible from the camera.
      if (ent != null && entity.Equals(ent.Value))
      {
        firstHit = true;
        isMidHit = true;
      }

      if (firstHit)
        score += extraPoints;

      if (debug)
      {
        SceneHelper.DrawCube(hitpoint,
          firstHit ? Color.green : Color.yellow,
          debugRaycastCubeSize);
        ClashHelper.DebugString += "\n" +
          $"got obj mid: {firstHit}";
      }

      bool secondHit = false;
      raycastPos = 0.5f * (objMid + clash.Center);

      (ent, hitpoint) = GetRaycastedId(cameraPos, raycastPos, resolutionType);
      if (ent != null && entity.Equals(ent.Value))
      {
        secondHit = true;
        isSecondHit = true;
      }

      if (secondHit)
        score += isMidHit ? prevPointsScaleSecond : extraPoints;

      if (debug)
      {
        SceneHelper.DrawCube(hitpoint,
          secondHit ? Color.green : Color.yellow,
          debugRaycastCubeSize);
        ClashHelper.DebugString += "\n" +
          $"got obj second: {secondHit}";
      }

      // Middle and halfway both visible is perfect at 2.0, so the third ray is skipped.
      if (isMidHit && isSecondHit)
        return (score, true);

      bool thirdHit = false;
      var secondPoint = 0.5f * (objMid + clash.Center);
      var vector = secondPoint - objMid;
      // Mirrors the halfway point through the middle. Example: middle (0,0,0) and clash center
      // (4,0,0) give halfway (2,0,0) and mirrored (-2,0,0).
      raycastPos = objMid - vector;

      (ent, hitpoint) = GetRaycastedId(cameraPos, raycastPos, resolutionType);

      if (ent != null && entity.Equals(ent.Value))
      {
        thirdHit = true;
      }

      if (thirdHit)
        score += (isMidHit || isSecondHit) ? prevPointsScaleSecond : prevPointsScale;

      if (debug)
      {
        SceneHelper.DrawCube(hitpoint,
          thirdHit ? Color.green : Color.yellow,
          debugRaycastCubeSize);
        ClashHelper.DebugString += "\n" +
          $"got obj third: {thirdHit}";
      }

      return (score, false);
    }
    return (0, false);
  }

  /// <summary>
  /// The ray only sets a direction, so the reported hit can lie beyond raycastPos. A miss, or a hit
  /// on something other than a SceneBuilder.Obj, returns a null entity and a zero point.
  /// </summary>
  static (EntityID? ent, Vector3 hit) GetRaycastedId(Vector3 cameraPos, Vector3 raycastPos, SelectionResolutionType resolutionType)
  {
    var scene = SceneBuilder.Instance;

    var treeM = scene.TreeModel;

    SceneBuilder.RaycastHitObj hinfo;
    var ray = new Ray(cameraPos, raycastPos - cameraPos);
    if (scene.Raycast(ray, out hinfo,
      1000_000, -5, false, true))
    {
      var obj = hinfo.obj as SceneBuilder.Obj;
      if (obj != null)
      {
        var ent = treeM.EntityIDbyObj(obj, resolutionType);

        if (debug)
          Debug.DrawLine(ray.origin, hinfo.point, Color.green, 10f);

        return (ent, hinfo.point);
      };
    }
    else
    {
      if (debug)
        Debug.DrawLine(ray.origin, ray.origin + ray.direction * 10f,
          Color.red, 10f);
    }

    return (null, Vector3.zero);
  }

  #endregion

  #region The angle and point maths

  /// <summary>
  /// Edge length of the debug cubes drawn at ray hit points.
  /// </summary>
  static float debugRaycastCubeSize = 0.15f;

  /// <summary>
  /// Shared by both vertical-plane view sets. H values set the angle across the plane and V values
  /// the tilt up the plane. A threshold of 0.5 keeps the aim point within half of each half-size.
  /// </summary>
  static Configuration HorisontalPlaneConfiguration = new Configuration()
  {
    thresholdPointInPlane = 0.5f,
    angleHMin = 10f,
    angleHMax = 50f,
    fovH = 85f,
    angleVMin = 10f,
    angleVMax = 60f,
    fovV = 60f,
  };

  /// <summary>
  /// Within this class, Camera names this struct rather than the aliased UnityEngine.Camera.
  /// Forward points from pos toward the scene.
  /// </summary>
  struct Camera
  {
    public Vector3 pos;
    public Vector3 forward;
  }

        struct Configuration
  {
    public float thresholdPointInPlane;

    public float angleHMin;
    public float angleHMax;

    public float fovH;

    public float angleVMin;
    public float angleVMax;

    public float fovV;
  }

  /// <summary>
  /// Clamps the clash point into the inner part of the plane. Negative heights become 0, so the aim
  /// never drops below the plane center. Example: size (20,10) and point (8,-3) clamp to (5,0). The
  /// distance is the larger of the two stick distances. The plane normal Cross(planeUp, planeRight)
  /// is turned away from the point's side around planeUp, then tilted around planeRight.
  /// </summary>
  private static (Vector2 UP, Vector3 lookPos) GetUPPosAndLookForPointInPlane(
    Vector2 point,
    Vector2 planeSize,
    Vector3 planeRight, Vector3 planeUp,
    Configuration config,
    float zoomFactor01)
  {
    var thrsHalie = config.thresholdPointInPlane;

    var clampPlanePoint =
      new Vector2(Mathf.Clamp(point.x, -(planeSize.x / 2f) * thrsHalie,
      (planeSize.x / 2f) * thrsHalie),
      Mathf.Clamp(point.y, 0,
      (planeSize.y / 2f) * thrsHalie));

    (float xAngle, float distC) = GetAngleAndDistaceToSeePointOnAStick(planeSize.x,
      Mathf.Abs(clampPlanePoint.x), config.angleHMin,
      config.angleHMax, config.fovH);
    (float yAngle, float distU) = GetAngleAndDistaceToSeePointOnAStick(planeSize.y,
      Mathf.Abs(clampPlanePoint.y), config.angleVMin,
      config.angleVMax, config.fovV);

    var visableWidth = Mathf.Max(distC, distU);
    var lookDistance = AdvancedCamera.GetDistanceByZoomFator
      (visableWidth, zoomFactor01);

    var x = Quaternion.AngleAxis(xAngle * Mathf.Rad2Deg,
      -Mathf.Sign(clampPlanePoint.x) * planeUp);
    var u = Quaternion.AngleAxis(yAngle * Mathf.Rad2Deg, planeRight);

    var verticalDir = Vector3.Cross(planeUp, planeRight);

    var lookVector = lookDistance * ((u * x) * verticalDir);

    return (clampPlanePoint, lookVector);
  }

  /// <summary>
  /// Uses a half-length plus 0.5 margin and picks an angle linearly between min and max by the
  /// point's fraction of that length. The law of sines then finds the distance that keeps both ends
  /// inside the field of view. Example: stick 10, offset 0, angles 10–30, fov 60: radius 5.5, angle
  /// 10°, distances 5.5·sin70°/0.5 ≈ 10.34 and 5.5·sin50°/0.5 ≈ 8.43, so 10.34.
  /// </summary>
  private static (float angleRad, float maxDist)
    GetAngleAndDistaceToSeePointOnAStick(float stickSize, float distanceFromCenter,
    float minAngle, float maxAngle, float fov)
  {
    if (debug)
    {
      if (stickSize < 0)
        Debug.LogError(" stickSize < 0");
      if (distanceFromCenter < 0)
        Debug.LogError(" distanceFromCenter < 0");
    }

    var stickRad = stickSize / 2f + 0.5f;

    float x = distanceFromCenter / stickRad;
    var ax = minAngle + x * (maxAngle - minAngle);
    ax *= Mathf.Deg2Rad;

    var otherAngle = 90f * Mathf.Deg2Rad;
    var halfFov = fov * Mathf.Deg2Rad / 2f;

    var halfFovSin = Mathf.Sin(halfFov);

    var visLocal = (stickRad - distanceFromCenter)
      * Mathf.Sin(otherAngle - halfFov + ax) / halfFovSin;
    var visRemote = (stickRad + distanceFromCenter)
      * Mathf.Sin(otherAngle - halfFov - ax) / halfFovSin;
    var dist = Mathf.Max(visLocal, visRemote);

    return (ax, dist);
  }

  private static Vector3 GetVectorXYZ(float x, float y, float z)
    => new Vector3(x, y, z);

  private static Vector3 GetVectorZYX(float z, float y, float x)
    => new Vector3(x, y, z);
  private static Vector3 GetVectorZYX(Vector3 vec)
    => new Vector3(vec.z, vec.y, vec.x);

  /// <summary>
  /// Takes (primary x, side z, y) and returns world (x, y, z).
  /// </summary>
  private static Vector3 GetVectorXZY(float x, float z, float y)
    => new Vector3(x, y, z);

  private static float GetX(Vector3 arg) => arg.x;

  /// <summary>
  /// Takes (primary z, side x, y) and returns world (x, y, z).
  /// </summary>
  private static Vector3 GetVectorZXY(float z, float x, float y)
    => new Vector3(x, y, z);

  private static float GetZ(Vector3 arg) => arg.z;

  #endregion

  #region Candidate views

  /// <summary>
  /// Yields the view three times, 120° apart around world up. Each rotation is written back into
  /// lookVector, so later enumerations continue from the last rotated vector.
  /// </summary>
  sealed class VerticalColumnViews<LC> where LC : ILowClash
  {
    public Vector3 lookVector;
    public Vector3 lookAtPoint;

    internal IEnumerable<(Vector3 lookAt, Vector3 lookVector)> EnumerateViews()
    {
      int sidesToTry = 3;
      var stepRotation = Quaternion.AngleAxis(360f / sidesToTry, Vector3.up);

      for (int i = 0; i < sidesToTry; i++)
      {
        if (i != 0)
          lookVector = stepRotation * lookVector;

        yield return (lookAtPoint, lookVector);
      }
    }
  }

  /// <summary>
  /// Yields four mirror images that flip the side and vertical components. The first two are above
  /// the look point and the last two below, while the primary component stays fixed.
  /// </summary>
  sealed class HorisontalColumnViews<LC> where LC : ILowClash
  {
    public Vector2 lookVectorScY;
    public Vector3 lookAtPoint;
    public float lookDistance;
    public Func<float, float, float, Vector3> GetVector;
    public float primarylookCoord;

    internal IEnumerable<(Vector3 lookAt, Vector3 lookVector)> EnumerateViews()
    {
      var coordY = Mathf.Abs(lookVectorScY.y);

      yield return (lookAtPoint,
        lookDistance * GetVector(primarylookCoord, lookVectorScY.x, coordY));
      yield return (lookAtPoint,
        lookDistance * GetVector(primarylookCoord, -lookVectorScY.x, coordY));
      yield return (lookAtPoint,
        lookDistance * GetVector(primarylookCoord, lookVectorScY.x, -coordY));
      yield return (lookAtPoint,
        lookDistance * GetVector(primarylookCoord, -lookVectorScY.x, -coordY));
    }
  }

  /// <summary>
  /// The plane spans x and y. The first candidate looks from the z face on the clash's side, with
  /// look z forced to that sign. The second looks from the opposite face.
  /// </summary>
  sealed class VerticalPlaneXYViews<LC> where LC : ILowClash
  {
    public Box sectionBox;
    public Vector3 clashRelativeToBoxCenter;
    public float zoomFactor01;
    public Vector3 signs;

    internal IEnumerable<(Vector3 lookAt, Vector3 lookVector)> EnumerateViews()
    {
      var planeSize = 2f * new Vector2(sectionBox.Ext.x, sectionBox.Ext.y);

      var (lookAt2D, lookVector) = GetUPPosAndLookForPointInPlane(
        new Vector2(clashRelativeToBoxCenter.x, clashRelativeToBoxCenter.y),
        planeSize, Vector3.right, Vector3.up,
        HorisontalPlaneConfiguration, zoomFactor01);

      var lookAt = sectionBox.Center + new Vector3(lookAt2D.x, lookAt2D.y,
        signs.z * sectionBox.Ext.z);
      var look = new Vector3(lookVector.x, lookVector.y,
        signs.z * Mathf.Abs(lookVector.z));

      if (debug)
        SceneHelper.DrawCube(lookAt, Color.black, 0.3f, 0f);

      yield return (lookAt, look);

      var oppositeLookAt = sectionBox.Center + new Vector3(lookAt2D.x, lookAt2D.y,
        -signs.z * sectionBox.Ext.z);
      var oppositeLook = new Vector3(lookVector.x, lookVector.y,
        -signs.z * Mathf.Abs(lookVector.z));

      if (debug)
        SceneHelper.DrawCube(oppositeLookAt, Color.black, 0.3f, 0f);

      yield return (oppositeLookAt, oppositeLook);
    }
  }

  /// <summary>
  /// The plane spans z and y, so lookAt2D.x holds a z coordinate. Cameras sit off the x face on the
  /// clash's side first, then off the opposite one.
  /// </summary>
  sealed class VerticalPlaneZYViews<LC> where LC : ILowClash
  {
    public Box sectionBox;
    public Vector3 clashRelativeToBoxCenter;
    public float zoomFactor01;
    public Vector3 signs;

    internal IEnumerable<(Vector3 lookAt, Vector3 lookVector)> EnumerateViews()
    {
      var planeSize = 2f * new Vector2(sectionBox.Ext.z, sectionBox.Ext.y);

      var (lookAt2D, lookVector) = GetUPPosAndLookForPointInPlane(
        new Vector2(clashRelativeToBoxCenter.z, clashRelativeToBoxCenter.y),
        planeSize, Vector3.forward, Vector3.up,
        HorisontalPlaneConfiguration, zoomFactor01);

      var lookAt = sectionBox.Center + new Vector3(signs.x * sectionBox.Ext.x,
        lookAt2D.y, lookAt2D.x);
      var look = new Vector3(signs.x * Mathf.Abs(lookVector.x),
        lookVector.y, lookVector.z);

      if (debug)
        SceneHelper.DrawCube(lookAt, Color.black, 0.3f, 0f);

      yield return (lookAt, look);

      var oppositeLookAt = sectionBox.Center + new Vector3(-signs.x * sectionBox.Ext.x,
        lookAt2D.y, lookAt2D.x);
      var oppositeLook = new Vector3(-signs.x * Mathf.Abs(lookVector.x),
        lookVector.y, lookVector.z);

      if (debug)
        SceneHelper.DrawCube(oppositeLookAt, Color.black, 0.3f, 0f);

      yield return (oppositeLookAt, oppositeLook);
    }
  }

  /// <summary>
  /// The first candidate views from the clash's side of the box vertically. The second flips only
  /// the y sign to view from the other side.
  /// </summary>
  sealed class HorisontalPlaneViews<LC> where LC : ILowClash
  {
    public Box sectionBox;
    public Vector3 signs;
    public float dist;
    public float zoomFactor01;

    internal IEnumerable<(Vector3 lookAt, Vector3 lookVector)> EnumerateViews()
    {
      var (lookAt, lookVector) = GetLookVectorForHorisontalPlane(
        sectionBox.Center, sectionBox.Ext, signs, dist,
        GetVectorXYZ, zoomFactor01);

      if (debug)
        SceneHelper.DrawCube(lookAt, Color.black, 0.3f, 0f);

      yield return (lookAt, lookVector);

      (lookAt, lookVector) = GetLookVectorForHorisontalPlane(
        sectionBox.Center, sectionBox.Ext,
        new Vector3(signs.x, -signs.y, signs.z), dist,
        GetVectorXYZ, zoomFactor01);

      if (debug)
        SceneHelper.DrawCube(lookAt, Color.black, 0.3f, 0f);

      yield return (lookAt, lookVector);
    }
  }

  #endregion
}
