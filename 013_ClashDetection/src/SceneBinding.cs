/*
 * Picks which scene entity an issue, sheet viewport, saved viewpoint or section box belongs to, by
 * casting bundles of rays into the loaded scene and scoring the entities they hit. Each
 * constructor runs one Bind method. That method builds rays with the cone helpers, passes them to
 * RaycastAndFillScene2WeightDict to get a weight for each entity, and stores the entity with the
 * highest weight in sceneEntityID. Issue binding runs up to three casts in turn, normalising and
 * scaling each result into one running total, and it stops early once one entity clearly leads.
 * GetBind and the static CreateBind then turn that ID into a Bind3d through the scene tree model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using static vim.Marker;
using PropsProjectEntityID = ralveto.Project.Props5.EntityID;
using Plane = vim.Marker.Plane;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Sheet = ralveto.Project.Sheet;

public class SceneBinding
{
    /// <summary>
    /// Multiplies a metre value into the distance units compared here, e.g. 1.5 * 3.28084 ≈ 4.92
    /// for the close-camera test.
    /// </summary>
    private const float CONV_M2FT = 3.28084f;

    private bool logging;
    /// <summary>
    /// Set by RaycastAndFillScene2WeightDict when any ray hits something inside its distance range,
    /// even a collider with no entity; BindIssue reads it to decide whether the screen cone is
    /// still needed.
    /// </summary>
    private bool didHitSomeObjects;
	/// <summary>
	/// Stays Empty when binding fails, for example when no scene is loaded or no ray reaches an
	/// entity.
	/// </summary>
	PropsProjectEntityID sceneEntityID = PropsProjectEntityID.Empty;
	public PropsProjectEntityID SceneEntityID
	{
		get
		{
			return this.sceneEntityID;
		}
	}
    
    /// <summary>
    /// Returns null for an empty or invalid ID, when no SceneBuilder exists, or when the tree model
    /// cannot find the ID; otherwise wraps the found permanent instance in a Bind3d.
    /// </summary>
    public static Bind3d CreateBind(PropsProjectEntityID entityID)
    {
        if (entityID.IsEmpty || !entityID.IsValid)
            return null;
        
        PermanentInstanceCadPartId idPermInst;
        
        if (SceneBuilder.Instance != null && ((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).Find(entityID, out idPermInst))
        {
            return new Bind3d(idPermInst);
        }
        
        return null;
    }
    
    /// <summary>
    /// Builds a bind straight from the IDs stored on the sheet instead of ray casting. Returns null
    /// when hasClash is true, when the sheet or its inner sheet is null, or when the assembled
    /// placement reports IsEmpty.
    /// </summary>
    public static Bind3d GetBindFromSheetNoRaycasts(bool hasClash, Sheet doc)
    {
        
        if (hasClash)
        {
            return null;
        }

        if (doc != null && doc.sheet != null)
        {
            var placement = new PermanentInstanceCadPartId
            {
                sceneBindUniqueId = (long)doc.sheet.sceneBindUniqueId,

                cad_id = doc.sheet.cad_id,
                                   
                instance_cad_part_id = doc.sheet.instance_cad_part_id,
            };

            if (placement.IsEmpty())
            {
                return null;
            }
            return new Bind3d(placement);
        }
        
        return null;
    }

    /// <summary>
    /// Returns null when the constructor bound no entity, because CreateBind rejects an empty ID.
    /// </summary>
    public Bind3d GetBind()
    {
        return CreateBind(sceneEntityID);
    }
    
    public SceneBinding(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
    {
        BindIssue(issuePosition, camPosition, camForward);
    }

    public SceneBinding(Sheet sheetDoc, SViewPort viewport)
    {
        BindSheet(sheetDoc, viewport);
    }

    public SceneBinding(SViewPoint5 viewpoint)
    {
        BindViewpoint(viewpoint);
    }

    public SceneBinding(List<Plane> sectionBoxPlanes)
    {
        BindSectionBox(sectionBoxPlanes);
    }

    /// <summary>
    /// Needs exactly six planes, taken as three pairs: the first plane of each pair supplies a
    /// negated normal, and both planes supply negated distances. Any other count only logs an error
    /// and leaves sceneEntityID Empty.
    /// </summary>
    private void BindSectionBox(List<Plane> sectionPlanes)
    {
        if (!SceneLoader.IsLoaded)
        {
            DebugLog(() => "BindSectionBox cant bind : No Scene Loaded ");
            return;
        }

        if (sectionPlanes != null && sectionPlanes.Count == 6)
        {
            var boxCenter = SectionBoxHelper.GetBoxCenter(-sectionPlanes[0].normal.ToV3(), -sectionPlanes[0].dist, -sectionPlanes[1].dist,
                -sectionPlanes[2].normal.ToV3(), -sectionPlanes[2].dist, -sectionPlanes[3].dist,
                -sectionPlanes[4].normal.ToV3(), -sectionPlanes[4].dist, -sectionPlanes[5].dist);

            // Casts the full ray sphere from the box centre with no distance limit, weighting each
            // hit by 1/sqrt(distance).
            var scene2weight = CastSphere(boxCenter, float.MaxValue);

            PropsProjectEntityID maxScene = GetMax(scene2weight);

            LogWeights(scene2weight);

            DebugLog(() => "BindSectionBox: " + TryGetName(maxScene));
            this.sceneEntityID = maxScene;
        }
        else
        {
            Debug.LogError("Exception: box cut is wrong");
        }
    }

    /// <summary>
    /// Runs up to three casts and adds each into scene2weight: a sphere around the issue (scale 1),
    /// a cone from the camera to the issue (0.7), then a cone along the view (0.4). The first two
    /// are skipped when the camera is within 1.5 * CONV_M2FT of the issue; the third runs in that
    /// case, or when nothing was hit at all. Any stage that yields a clear winner returns at once;
    /// otherwise the highest total is taken.
    /// </summary>
    private void BindIssue(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
    {
        if (!SceneLoader.IsLoaded)
        {
            DebugLog(() => "IssueSceneBinding cant bind from camera : No Scene Loaded ");
            return;
        }

        // E.g. a camera-to-issue distance of 4 is below 4.92, so it counts as close.
        var closeCam = (issuePosition - camPosition).magnitude < 1.5f * CONV_M2FT;

        var scene2weight = new Dictionary<PropsProjectEntityID, double>();

        if (!closeCam)
        {
            DebugLog(() => "1 IssueSceneBinding CastSphere");
            var scene2weight_sphere = CastSphere(issuePosition, 2f * CONV_M2FT);

            this.sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_sphere, 1f);

            if (!this.sceneEntityID.IsEmpty)
                return;
        }

        if (!closeCam)
        {
            DebugLog(() => "2 IssueSceneBinding CastConeToTheIssue");
            var scene2weight_coneToTheIssue = CastConeToTheIssue(issuePosition, camPosition);

            this.sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_coneToTheIssue, 0.7f);

            if (!this.sceneEntityID.IsEmpty)
                return;
        }

        // didHitSomeObjects is an instance field, so any in-range hit from the earlier casts keeps
        // this stage from running when the camera is not close, even a hit on a collider without
        // an entity.
        if (closeCam || (!didHitSomeObjects && scene2weight.Count == 0))
        {
            DebugLog(() => "3 IssueSceneBinding CastConeIntoScreen");
            var scene2weight_coneIntoScreen = CastConeIntoScreen(camPosition, camForward);

            this.sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_coneIntoScreen, 0.4f);

            if (!this.sceneEntityID.IsEmpty)
                return;
        }

        DebugLog(() => "4 IssueSceneBinding pick max");
        
        // Fallback when no stage gave a clear lead; returns Empty if nothing was weighted.
        PropsProjectEntityID maxScene = GetMax(scene2weight);

        LogWeights(scene2weight);

        DebugLog(() => "IssueSceneBinding we have a not sure winner: " + TryGetName(maxScene));

        this.sceneEntityID = maxScene;
    }

    /// <summary>
    /// Takes the top entity from a single sheet cast, with no threshold test; an empty result
    /// leaves sceneEntityID Empty.
    /// </summary>
    private void BindSheet(Sheet sheetDoc, SViewPort viewport)
    {
        DebugLog(() => "Cast Sheet");
        var scene2weight_sphere = CastSheet(sheetDoc, viewport);

        this.sceneEntityID = GetMax(scene2weight_sphere);

        LogWeights(scene2weight_sphere);
    }

    /// <summary>
    /// Converts the viewpoint camera position and forward with toUnity2 and casts one cone along
    /// the view.
    /// </summary>
    private void BindViewpoint(SViewPoint5 viewpoint)
    {
        DebugLog(() => "BindViewpoint CastConeIntoScreen");

        var scene2weight_coneFrom = CastConeIntoScreen(viewpoint.camera.position.toUnity2(), viewpoint.camera.forward.toUnity2());
        this.sceneEntityID = GetMax(scene2weight_coneFrom);

        LogWeights(scene2weight_coneFrom);
    }

    /// <summary>
    /// The comparison is strict and starts from 0. An empty dictionary therefore gives Empty, and a
    /// tie keeps the first key met in enumeration order.
    /// </summary>
    private PropsProjectEntityID GetMax(Dictionary<PropsProjectEntityID, double> scene2weight)
    {
        PropsProjectEntityID maxScene = PropsProjectEntityID.Empty;
        double max = 0;

        foreach (var kvp in scene2weight)
        {
            if (kvp.Value > max)
            {
                max = kvp.Value;
                maxScene = kvp.Key;
            }
        }

        return maxScene;
    }

    /// <summary>
    /// Normalises newWeights in place so its largest value becomes 1, scales it by multiplier and
    /// adds it into current. A winner is declared if current has one key, or if its top total
    /// exceeds the runner-up by more than decideThreshold. E.g. totals {A: 1.0, B: 0.5} give 1.0 /
    /// 0.5 = 2 &gt; 1.65, so A wins; {A: 1.0, B: 0.7} give about 1.43 and return Empty.
    /// </summary>
    private PropsProjectEntityID Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(
        Dictionary<PropsProjectEntityID, double> current, 
        Dictionary<PropsProjectEntityID, double> newWeights, 
        float multiplier = 1f, 
        float decideThreshold = 1.65f)
    {
        Normalizeweights(newWeights);
        DebugLog(() => "normalized new weights:");
        LogWeights(newWeights);

        AddWeights(current, newWeights, multiplier);
        DebugLog(() => "after add:");
        LogWeights(current);

        if (current.Count == 0)
        {
            DebugLog(() => "No ids");
            return PropsProjectEntityID.Empty;
        }

        //если всего 1 сцена - то мы нашли эту сцену и все ок
        if (current.Count == 1)
        {
            DebugLog(() => "we have a single scene: " + current.Keys.First());
            return current.Keys.First();
        }
        if (current.Count > 1)
        {
            // Sorting ascending puts the top two totals at the end; every weight added is
            // positive, so prev is never zero.
            var vals = current.Values.ToList();
            vals.Sort();

            var max = vals[vals.Count - 1];
            var prev = vals[vals.Count - 2];
            if (max / prev > decideThreshold)
            {
                // GetMax finds the key that owns max, because the sorted list holds values only.
                PropsProjectEntityID maxScene = GetMax(current);
                DebugLog(() => "we have a winner: " + TryGetName(maxScene) + " " + max + " vs " + prev);

                return maxScene;
            }
        }

        return PropsProjectEntityID.Empty;
    }

    /// <summary>
    /// Builds 60 rays from the issue. For up and then down, it adds a straight ray plus rings of 3,
    /// 4, 5, 6 and 7 rays at widening cone angles, 26 rays per direction. It then adds a level ring
    /// of 8, because a 180° apex tilts each ray 90° from up. Hits are weighted by 1/sqrt(distance)
    /// and limited to thresholdDist.
    /// </summary>
    private Dictionary<PropsProjectEntityID, double> CastSphere(Vector3 issuePosition, float thresholdDist)
    {
        List<Ray> all_rays = new List<Ray>();

        int raysH = 2;

        var prevdir = Vector3.up;

        for (int i = 0; i < raysH; ++i)
        {
            all_rays.AddRange(

                                RaysInCone(issuePosition, prevdir, 1, 0.0f, 0f)
                                );

            all_rays.AddRange(
                                RaysInCone(issuePosition, prevdir, 3, 30f, 30f)
                            );

            all_rays.AddRange(
                                RaysInCone(issuePosition, prevdir, 4, 60f, 50f)
                            );

            all_rays.AddRange(
                                RaysInCone(issuePosition, prevdir, 5, 90f, 0f)
                            );

            all_rays.AddRange(
                                RaysInCone(issuePosition, prevdir, 6, 120f, 30f)
                            );

            all_rays.AddRange(
                                RaysInCone(issuePosition, prevdir, 7, 150f, 50f)
                            );

            // Flips the axis so the second pass mirrors the first downward.
            prevdir = -prevdir;
        }

        all_rays.AddRange(
                                RaysInCone(issuePosition, Vector3.up, 8, 180f, 0f)
                          );

        return RaycastAndFillScene2WeightDict(all_rays, true, 0f, thresholdDist);
    }

    /// <summary>
    /// Aims rings of 3, 7 and 3 rays plus one centre ray from the camera toward the issue. Each hit
    /// counts as 1 when it lands between 0.5 and 1.5 times the camera-to-issue distance.
    /// </summary>
    private Dictionary<PropsProjectEntityID, double> CastConeToTheIssue(Vector3 issuePosition, Vector3 camPosition)
    {
        // distSqr holds the plain distance here and distRoot its square root. The cone angle
        // atan2(sqrt(d), d) narrows as d grows: d = 4 gives atan2(2, 4) ≈ 26.6°, and d = 100 gives
        // atan2(10, 100) ≈ 5.7°.
        var distSqr = (issuePosition - camPosition).magnitude;
        var distRoot = Mathf.Sqrt(distSqr);

        float angle = Mathf.Atan2(distRoot, distSqr) * Mathf.Rad2Deg;

        DebugLog(() => "angle " + angle);
        List<Ray> all_rays = new List<Ray>();

        var prevdir = issuePosition - camPosition;

        all_rays.AddRange(RaysInCone(camPosition, prevdir, 3, angle, 0f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 7, angle / 2f, 20f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 3, angle / 4f, 0f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 1, 0f, 0f));

        float threshRatio_0_1 = 0.5f;
        // E.g. d = 10 accepts hits between 5 and 15.
        return RaycastAndFillScene2WeightDict(all_rays, false, (1f - threshRatio_0_1) * distSqr, (1 + threshRatio_0_1) * distSqr);
    }

    /// <summary>
    /// Casts 15 rays along the view direction: one centre ray and rings of 4, 4 and 6 at 15°, 30°
    /// and 60° apex. The middle ring is turned 45° so its rays fall between those of the first
    /// ring. Each hit counts 1, up to a distance of 1000000.
    /// </summary>
    private Dictionary<PropsProjectEntityID, double> CastConeIntoScreen(Vector3 camPosition, Vector3 camForward)
    {
        List<Ray> all_rays = new List<Ray>();
        var prevdir = camForward;

        all_rays.AddRange(RaysInCone(camPosition, prevdir, 1, 0.0f, 0f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 4, 15f, 0f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 4, 30f, 45f));
        all_rays.AddRange(RaysInCone(camPosition, prevdir, 6, 60f, 0f));

        return RaycastAndFillScene2WeightDict(all_rays, false, 0f, 1000000f);
    }


    /// <summary>
    /// Projects the viewport corners into the scene, using normalised 0..1 coordinates with (0,0)
    /// as left_up, and backs every start point off against the view direction. It then casts 20
    /// rays along that direction: one from each corner and one from the centre, plus 3-ray cones of
    /// 90° apex at the centre and at points 40% of the way toward each corner. Null input gives an
    /// empty dictionary.
    /// </summary>
    private Dictionary<PropsProjectEntityID, double> CastSheet(Sheet sheetDoc, SViewPort viewport)
    {
        List<Ray> all_rays = new List<Ray>();

        if (sheetDoc == null || sheetDoc.sheet == null || viewport == null)
            return new Dictionary<PropsProjectEntityID, double>();

        Vector3 left_up = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(0, 0));

        Vector3 right_up = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(1, 0));

        Vector3 left_down = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(0, 1));

        Vector3 right_down = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(1, 1));

        // The midpoint of the left_up to right_down diagonal serves as the centre.
        Vector3 avg = (left_up + right_down) / 2f;
        var portViewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewport);
        float offset = 1f * CONV_M2FT; // m

        // Moves each start point back by CONV_M2FT against portViewDir, so the rays begin before
        // the projected viewport plane.
        var offsetforward = offset * -portViewDir;

        left_up += offsetforward;
        right_up += offsetforward;
        left_down += offsetforward;
        right_down += offsetforward;
        avg += offsetforward;

        all_rays.Add(new Ray(left_up, portViewDir));
        all_rays.Add(new Ray(right_up, portViewDir));
        all_rays.Add(new Ray(left_down, portViewDir));
        all_rays.Add(new Ray(right_down, portViewDir));
        all_rays.Add(new Ray(avg, portViewDir));

        all_rays.AddRange(RaysInCone(avg, portViewDir, 3, 90f, 0f));
        all_rays.AddRange(RaysInCone(avg * 0.6f + left_up * 0.4f, portViewDir, 3, 90f, 30f));
        all_rays.AddRange(RaysInCone(avg * 0.6f + left_down * 0.4f, portViewDir, 3, 90f, 30f));

        all_rays.AddRange(RaysInCone(avg * 0.6f + right_up * 0.4f, portViewDir, 3, 90f, 30f));
        all_rays.AddRange(RaysInCone(avg * 0.6f + right_down * 0.4f, portViewDir, 3, 90f, 30f));

        return RaycastAndFillScene2WeightDict(all_rays, false, 0f, 328.08398f);
    }

    /// <summary>
    /// Casts each ray against the scene mask. For a hit strictly between minDist and maxDist that
    /// maps to a non-empty instance entity ID, it adds 1 to that ID's total, or 1/sqrt(distance)
    /// with useDistSqrWeight; e.g. a hit at distance 4 adds 0.5. Misses, out-of-range hits and
    /// non-scene objects only log, and a null SceneBuilder.Instance gives an empty dictionary.
    /// </summary>
    private Dictionary<PropsProjectEntityID, double> RaycastAndFillScene2WeightDict(
        List<Ray> rays,
        bool useDistSqrWeight,
        float minDist = 0f,
        float maxDist = float.MaxValue)
    {
        var scene2weight = new Dictionary<PropsProjectEntityID, double>();

        foreach (var ray in rays)
        {
             SceneBuilder.RaycastHitObj hit;

            var scene = SceneBuilder.Instance;

            if (scene != null)
            {
                int sceneMask = Clicks3DHelper.maskOnlyScene;
                    
                if (scene.Raycast(ray, out hit, maxDist, sceneMask, false, false))
                {
                    var dist = (hit.point - ray.origin).magnitude;
                    if (dist > minDist && dist < maxDist)
                    {
                        // Set before the entity check, so hits on objects without an entity still
                        // count.
                        didHitSomeObjects = true;
                        var obj = hit.obj as SceneBuilder.Obj;

                        if (obj != null)
                        {
                            var entityID = scene.TreeModel.InstanceCadPartEntityIDbyObj(
                                obj);

                            if (!entityID.IsEmpty)
                            {
                                double weig;
                                if(useDistSqrWeight)
                                {
                                    weig = 1 / Mathf.Sqrt(dist);
                                }
                                else
                                {
                                    weig = 1;
                                }


                                if (scene2weight.ContainsKey(entityID))
                                    scene2weight[entityID]+=weig;
                                else
                                    scene2weight[entityID] = weig;
                            }
                            else
                            {
                                DebugLog1(() => "id NOT_VALID_BIND");
                            }
                        }
                        else
                        {
                            if (logging)
                            {
                                if (hit.obj != null)
                                {
                                    if (hit.obj is GameObject)
                                    {
                                        GameObject go = hit.obj as GameObject;
                                        DebugLog1(() => "gameob collider " + go.name);
                                    }
                                    else
                                    {
                                        DebugLog1(() => "not object collider " + hit.obj.GetType());
                                    }
                                }
                                else
                                {
                                    DebugLog1(() => "hit null object");
                                }
                            }
                        }
                    }
                    else
                    {
                        DebugLog1(() => "not in range");
                    }
                }
                else
                {
                    DebugLog1(() => "no hit");
                }
            }
            else
            {
                DebugLog(() => "no scene");
            }
        }

        return scene2weight;
    }

    /// <summary>
    /// Divides every weight by the largest, so {A: 4, B: 2} becomes {A: 1, B: 0.5}. The dictionary
    /// is left unchanged when it is empty or holds no positive weight.
    /// </summary>
    private void Normalizeweights(Dictionary<PropsProjectEntityID, double> scene2weight)
    {
        PropsProjectEntityID maxScene = PropsProjectEntityID.Empty;
        double max = 0;

        foreach (var kvp in scene2weight)
        {
            if (kvp.Value > max)
            {
                max = kvp.Value;
                maxScene = kvp.Key;
            }
        }

        if (!maxScene.IsEmpty)
        {
            // Loops over a copied key list because values are written during the loop.
            foreach (var kvp in scene2weight.Keys.ToList())
            {
                scene2weight[kvp] = scene2weight[kvp] / max;
            }
        }
    }

    /// <summary>
    /// Adds newWeights scaled by multiplier into scene2weight and creates missing keys; e.g. a
    /// weight of 1.0 at multiplier 0.7 adds 0.7.
    /// </summary>
    private void AddWeights(
        Dictionary<PropsProjectEntityID, double> scene2weight,
        Dictionary<PropsProjectEntityID, double> newWeights, float multiplier)
    {
        foreach (var kvp in newWeights)
        {
            var key = kvp.Key;

            if (scene2weight.ContainsKey(key))
                scene2weight[key] += newWeights[key] * multiplier;
            else
                scene2weight[key] = newWeights[key] * multiplier;
        }
    }

    /// <summary>
    /// Formats each total with two decimals, only when logging is on.
    /// </summary>
    private void LogWeights(Dictionary<PropsProjectEntityID, double> scene2weight)
    {
        if (logging)
        {
            foreach (var sceneData in scene2weight)
            {
                string name = TryGetName(sceneData.Key);

                DebugLog(() => String.Format("scene weight {0} is {1:###.00}", name, sceneData.Value));
            }
        }
    }
    /// <summary>
    /// Falls back to the ID's ToString when there is no SceneBuilder or no name comes back.
    /// </summary>
    private string TryGetName(PropsProjectEntityID id)
    {
        return SceneBuilder.Instance?.TreeModel.GetEvvirelName(id) ?? id.ToString();
    }

    /// <summary>
    /// Returns a new list of raysCount rays from position, each tilted half of apexAngle away from
    /// forward.
    /// </summary>
    public static List<Ray> RaysInCone(Vector3 position, Vector3 forward, int raysCount, float apexAngle, float phaseAngle = 0f)
    {
        forward = forward.normalized;

        List<Ray> rays = new List<Ray>();
        AddRaysInCone(rays, position, forward, raysCount, apexAngle, phaseAngle);
        return rays;
    }

    public static void AddRaysInCone(List<Ray> rays, Vector3 position, Vector3 forward, int raysCount, float apexAngle,
        float phaseAngle = 0f)
    {
        foreach (var ray in EnumerateRaysInCone(position, forward, raysCount, apexAngle, phaseAngle))
        {
            rays.Add(ray);
        }
    }

    /// <summary>
    /// Tilts forward by half of apexAngleDeg about a perpendicular axis, then spins that direction
    /// around forward in equal steps starting at phaseAngleDeg; e.g. 4 rays at phase 45 sit at 45°,
    /// 135°, 225° and 315°. An apex of 0 yields raysCount copies of forward, and a raysCount of 0
    /// yields nothing.
    /// </summary>
    public static IEnumerable<Ray> EnumerateRaysInCone(Vector3 position, Vector3 forward, int raysCount, float apexAngleDeg, float phaseAngleDeg = 0f)
    {
        forward = forward.normalized;

        Vector3 right = FindRight(forward);

        var rotToSide = Quaternion.AngleAxis(apexAngleDeg / 2, right);

        Vector3 originalDir = rotToSide * forward;

        for (int i = 0; i < raysCount; ++i)
        {
            var rot = Quaternion.AngleAxis(phaseAngleDeg + ((float)i) * 360f / ((float)raysCount), forward);
            Vector3 endDir = rot * originalDir;

            Ray ray = new Ray(position, endDir);

            yield return ray;
        }
    }

    /// <summary>
    /// Crosses with world up unless forward is within the 0.99 dot-product band of vertical, where
    /// that cross would shrink toward zero; in that case it uses the x axis instead.
    /// </summary>
    public static Vector3 FindRight(Vector3 forwardNormalized)
    {
        Vector3 right;
        if (Mathf.Abs(Vector3.Dot(forwardNormalized, Vector3.up)) < 0.99f)
        {
            right = Vector3.Cross(Vector3.up, forwardNormalized).normalized;
        }
        else
        {
            right = Vector3.Cross(new Vector3(1f, 0f, 0f), forwardNormalized).normalized;
        }

        return right;
    }

    /// <summary>
    /// Both log helpers take a lambda, so the message is built only when logging is on; DebugLog1
    /// writes a plain log and DebugLog writes a warning.
    /// </summary>
    private void DebugLog1(Func<string> getter)
    {
        if (logging)
            Debug.Log(getter());
    }

    private void DebugLog(Func<string> getter)
    {
        if (logging)
            Debug.LogWarning(getter());
    }
}
