/*
 * Clips segments against planes, finds grid-line crossings and levels by elevation, reloads linked
 * models, and packs or unpacks visual operations for markers and appear sets. Grid crossings are
 * found per link from LinkToGridsMap through intersects, cached against the project's visual-tab
 * grid settings, and then queried by FindGridsByPoint using a clash centre's x and z. linksReload
 * first asks parts to unload and waits for that, then loads heads with stepped progress. After
 * that it refreshes strategy, levels, grids, rooms and zones in a fixed order. Visual operations
 * are serialized, compressed and hashed when saved, and read back by the reverse path after the
 * storage format is checked.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using amazon.lib;
using aux;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using Log = amazon.lib.Log;
using Object = UnityEngine.Object;
using Task = System.Threading.Tasks.Task;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// Keeps the part of segment s0-s1 on the negative side of the plane, judged by the signed
	/// distances d0 and d1 of its ends. The kept part goes into p0 and p1, which start as the
	/// unchanged ends. EMPTY means nothing is kept, NO_CLIP means the whole segment is kept, and
	/// SEGMENT means one end was moved onto the plane.
	/// </summary>
	private ClippingSegmentPlaneType clippingSegmentPlane(Vector3 s0, Vector3 s1, Plane plane, out Vector3 p0, out Vector3 p1)
	{
		p0 = s0;
		p1 = s1;
		float d0 = Vector3.Dot(plane.normal, s0) + plane.distance;
		float d1 = Vector3.Dot(plane.normal, s1) + plane.distance;

		// Distances within ZERO_TOLERANCE snap to exactly zero, so an end lying on the plane takes
		// the touching branch below instead of producing a sign flip from rounding.
		if ( Mathf.Abs(d0) < ZERO_TOLERANCE )
		{
			d0 = 0;
		}

		if ( Mathf.Abs(d1) < ZERO_TOLERANCE )
		{
			d1 = 0;
		}

		float c = d0 * d1;

		if ( c < 0 ) // signs are different
		{
			// The crossing point divides the segment in the ratio of the absolute distances. For
			// example, d0 = -1 and d1 = 3 give t = 1/4, so i lies a quarter of the way from s0,
			// and p1 moves there.
			Vector3 i = Vector3.Lerp(s0, s1, Mathf.Abs(d0) / ( Mathf.Abs(d0) + Mathf.Abs(d1) ));

			if ( d0 < 0 ) // independent of whether d1 < 0 or d1 > 0 (d0 * d1 < 0 => d1 != 0)
			{
				//   o---|---o
				// s0 -  -  -> s1
				//     i
				p1 = i;
			}
			else
			{
				//   o---|---o
				// s1 <  -  - s0
				//     i
				p0 = i;
			}

			return ClippingSegmentPlaneType.SEGMENT;
		}

		if ( c > 0 ) // signs are equals
		{
			if ( d0 > 0 ) // d0 and d1 > 0
			{
				//            o---|---o
				// plane normal     s0    s1
				return ClippingSegmentPlaneType.EMPTY;
			}

			// d0 and d1 < 0
			// o---|---o
			//     s1    s0  plane normal
			return ClippingSegmentPlaneType.NO_CLIP;
		}

		// Reached only when at least one distance is zero. If the other end is positive the result
		// is EMPTY. Otherwise, including when both ends are zero, the whole segment is kept.
		if ( d0 > 0 || d1 > 0 ) // one of d0 or d1 equals 0
		{
			//            o---|---o
			// plane normal     s0    s1
			return ClippingSegmentPlaneType.EMPTY;
		}

		// (d0 and d1) < 0
		// o---|---o
		//     s1    s0  plane normal
		return ClippingSegmentPlaneType.NO_CLIP;
	}

	/// <summary>
	/// Builds one plane for each face of an axis-aligned cube centred at position, with half-size
	/// distance. Each plane is made from three corners of its face, and the order of those corners
	/// sets the direction of the plane's normal.
	/// </summary>
	private Plane[] GenerateBoxPlanesAroundPoint(Vector3 position, float distance)
	{
		Plane[] planes = new Plane[6];

		float size = distance;
		Vector3 bll = new Vector3(position.x - size, position.y - size, position.z + size);
		Vector3 brr = new Vector3(position.x + size, position.y - size, position.z + size);
		Vector3 frr = new Vector3(position.x + size, position.y - size, position.z - size);
		Vector3 fll = new Vector3(position.x - size, position.y - size, position.z - size);
		Vector3 blr = new Vector3(position.x - size, position.y + size, position.z + size);
		Vector3 brl = new Vector3(position.x + size, position.y + size, position.z + size);
		Vector3 frl = new Vector3(position.x + size, position.y + size, position.z - size);
		Vector3 fll2 = new Vector3(position.x - size, position.y + size, position.z - size);

		planes[0] = new Plane(bll, brr, frr);
		planes[1] = new Plane(brr, bll, blr);
		planes[2] = new Plane(frl, frr, brr);
		planes[3] = new Plane(frr, frl, fll2);
		planes[4] = new Plane(bll, fll, fll2);
		planes[5] = new Plane(fll2, brl, blr);

		return planes;
	}

	/// <summary>
	/// Searches the link's levels linearly for a matching id. Returns null when the link is unknown
	/// or no level matches.
	/// </summary>
	private LevelMem levelById(EntityID link, string id)
	{
		if ( linkToLevelsMap.TryGetValue(link, out var levels) )
		{
			return levels.FirstOrDefault(x => x.id == id);
		}

		return null;
	}

	public IReadOnlyList<LevelMem> Levels => levels;

	public IReadOnlyList<GridMem> Grids => grids;

	public IReadOnlyDictionary<EntityID, IReadOnlyList<LevelMem>> LinkToLevelsMap => linkToLevelsMap;

	public IReadOnlyDictionary<EntityID, IReadOnlyList<GridMem>> LinkToGridsMap => linkToGridsMap;

	/// <summary>
	/// Finds the levels just below and just above height y using a binary search, so the link's
	/// levels must be sorted by ascending elevation. Below the first level only above is set; at or
	/// above the last level only below is set. For elevations 0, 3, 6 and y = 4: start 0, end 2,
	/// middle 1, and 4 &gt;= 3 sets start to 1. The loop then ends with below at 3 and above at 6.
	/// Returns false when the link is unknown or has no levels.
	/// </summary>
	public bool GetLevels(EntityID link, float y, out LevelMem below, out LevelMem above)
	{
		below = above = null;

		if ( linkToLevelsMap.TryGetValue(link, out var levels) && levels.Count > 0 )
		{
			int max = levels.Count;

			if ( y < levels[0].elevation )
			{
				above = levels[0];

				return true;
			}

			if ( y >= levels[max - 1].elevation )
			{
				below = levels[max - 1];

				return true;
			}

			int start = 0;
			int end = max - 1;
			//loop invariant: levels[start].elevation <= value < levels[end].elevation
			while ( start + 1 < end )
			{
				int middle = ( start + end ) / 2;
				float televel = levels[middle].elevation;

				if ( y >= televel )
				{
					start = middle;
				}
				else
				{
					end = middle;
				}
			}

			below = levels[start];
			above = levels[start + 1];

			return true;
		}

		return false;
	}

	public bool IsExistGrids
	{
		// The null-conditional comparison gives false when grids is null.
		get { return grids?.Count > 0; }
	}

	/// <summary>
	/// Rebuilds the intersection cache only when the visual-tab grid settings no longer equal the
	/// stored copy. Otherwise it returns the list built last time.
	/// </summary>
	internal List<GridIntersection> getProjectGridsIntersectionCache()
	{
		if ( !projectGridModelsCache.Equals(global::project.settings.VisualTabModelImpl.Instance.Grids) )
		{
			projectGridModelsCache = global::project.settings.VisualTabModelImpl.Instance.Grids;

			ClashesTestGridModels gridModels = new ClashesTestGridModels()
			{
				LinkIdNameds = projectGridModelsCache.LinkIdNameds,
				IsStoreGridIntersectionsInProximity = projectGridModelsCache.IsStoreGridIntersectionsInProximity,
				ProximityOfGridIntersections = projectGridModelsCache.ProximityOfGridIntersections
			};

			projectGridsIntersectionCache = GenerateGridsIntersectionCache(gridModels);
		}

		return projectGridsIntersectionCache;
	}

	/// <summary>
	/// Compares the clash centre with each cached intersection in the XZ plane. It collects every
	/// pair within proximity when storeInProximity is set, and keeps the nearest pair in closest.
	/// Strict less-than means a tie keeps the earlier entry. The returned list is null, not empty,
	/// when nothing falls within range or collecting is off. closest stays null when the cache is
	/// empty. closest is allocated once, and only its GridPair is replaced afterwards.
	/// </summary>
	public List<SGridPair> FindGridsByPoint(Vector3 clashCenter, List<GridIntersection> gridsIntersectionCache,
		bool storeInProximity, float proximity, out SGrid closest)
	{
		closest = null;

		List<SGridPair> inProximity = null;

		float minDist = float.MaxValue;

		Vector2 testPoint = new Vector2(clashCenter.x, clashCenter.z);

		foreach ( GridIntersection gi in gridsIntersectionCache )
		{
			SGridPair xy = gi.GridPair;
			Vector2 intersection = gi.Intersection;

			float dist = (testPoint - intersection).magnitude;
			if ( storeInProximity && dist <= proximity )
			{
				if ( inProximity == null ) inProximity = new List<SGridPair>();
				inProximity.Add(xy);
			}

			if ( dist < minDist )
			{
				if ( closest == null )
				{
					closest = new SGrid { GridPair = new SGridPair { } };
				}

				closest.GridPair = xy;
				minDist = dist;
			}
		}

		return inProximity;
	}

	/// <summary>
	/// Tests two grid segments for a crossing. aabbMin1 and aabbMax1 come by ref, so grid1's XZ
	/// bounding box is computed on the first call and reused for every grid2 in the caller's inner
	/// loop.
	/// </summary>
	private bool intersects(GridMem grid1, GridMem grid2, out Vector3 intersection, ref Vector2? aabbMin1,
		ref Vector2? aabbMax1)
	{
		intersection = Vector3.zero;

		if ( !aabbMin1.HasValue )
		{
			aabbMin1 = new Vector2
			{
				x = Math.Min(grid1.start.x, grid1.end.x),
				y = Math.Min(grid1.start.z, grid1.end.z)
			};
		}

		if ( !aabbMax1.HasValue )
		{
			aabbMax1 = new Vector2
			{
				x = Math.Max(grid1.start.x, grid1.end.x),
				y = Math.Max(grid1.start.z, grid1.end.z)
			};
		}

		Vector2 aabbMin2 = new Vector2
		{
			x = Math.Min(grid2.start.x, grid2.end.x),
			y = Math.Min(grid2.start.z, grid2.end.z)
		};

		Vector2 aabbMax2 = new Vector2
		{
			x = Math.Max(grid2.start.x, grid2.end.x),
			y = Math.Max(grid2.start.z, grid2.end.z)
		};

		// These four checks reject the pair early when the two XZ bounding boxes do not overlap.
		if ( aabbMin1.Value.x > aabbMax2.x )
		{
			return false;
		}

		if ( aabbMax1.Value.x < aabbMin2.x )
		{
			return false;
		}

		if ( aabbMin1.Value.y > aabbMax2.y )
		{
			return false;
		}

		if ( aabbMax1.Value.y < aabbMin2.y )
		{
			return false;
		}

		Vector3 d1 = ( grid1.end - grid1.start ).toUnity2();
		Vector3 d2 = ( grid2.end - grid2.start ).toUnity2();
		Vector3 p = ( grid2.start - grid1.start ).toUnity2();

		Vector3 crossD1D2 = Vector3.Cross(d1, d2);
		Vector3 crossPD2 = Vector3.Cross(p, d2);

		// The lines must be coplanar, meaning p is nearly perpendicular to d1 × d2, and not
		// parallel, meaning the cross product is nonzero. Parallel or overlapping grids therefore
		// never count as crossing.
		if ( Mathf.Abs(Vector3.Dot(p, crossD1D2)) < 0.0001f && crossD1D2.sqrMagnitude > 0.0001f )
		{
			// This is the parameter along d1 where the lines meet. With d1 = (10,0,0), d2 =
			// (0,0,10) and p = (5,0,-5): d1 × d2 = (0,-100,0) and p × d2 = (0,-50,0), so t = 5000
			// / 10000 = 0.5, halfway along grid1.
			float t = Vector3.Dot(crossPD2, crossD1D2) / crossD1D2.sqrMagnitude;

			Vector3 grid1Start = grid1.start.toUnity2();
			intersection = grid1Start + d1 * t;

			float d1SqrMagnitude = d1.sqrMagnitude;
			// A point on a line whose distance from both ends of a segment is at most the
			// segment's length lies between those ends. These nested checks therefore require the
			// point to lie within both grid segments.
			if ( ( intersection - grid1Start ).sqrMagnitude <= d1SqrMagnitude )
			{
				if ( ( intersection - grid1.end.toUnity2() ).sqrMagnitude <= d1SqrMagnitude )
				{
					float d2SqrMagnitude = d2.sqrMagnitude;
					if ( ( intersection - grid2.start.toUnity2() ).sqrMagnitude <= d2SqrMagnitude )
					{
						if ( ( intersection - grid2.end.toUnity2() ).sqrMagnitude <= d2SqrMagnitude )
						{
							return true;
						}
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Collects every crossing between grids of the same link. Links come from the customization's
	/// LinkIdNameds, or from the project settings when that list is null. Each unordered pair is
	/// tested once because j starts after i, and grids sharing a name are skipped. Grids in
	/// different links are never paired.
	/// </summary>
	public List<GridIntersection> GenerateGridsIntersectionCache(ClashesTestGridModels gridModelCustomization)
	{
		List<EntityIdNamed> gridList = gridModelCustomization.LinkIdNameds ??
		                               global::project.settings.VisualTabModelImpl.Instance.Grids.LinkIdNameds;

		List<GridIntersection> intersections = new List<GridIntersection>();

		if ( gridList != null )
		{
			foreach ( EntityIdNamed eis in gridList )
			{
				if ( LinkToGridsMap.TryGetValue(eis.EntityId, out var grids) )
				{
					for ( int i = 0; i < grids.Count - 1; i++ )
					{
						GridMem grid1 = grids[i];
						Vector2? aabbMin1 = null;
						Vector2? aabbMax1 = null;
						for ( int j = i + 1; j < grids.Count; j++ )
						{
							GridMem grid2 = grids[j];

							if ( grid1.name == grid2.name )
							{
								continue;
							}

							Vector3 intersection;
							if ( intersects(grid1, grid2, out intersection, ref aabbMin1, ref aabbMax1) )
							{
								// The pair is stored in NaturalOrderComparer order, so the same two
								// grids always give the same SGridPair whichever one came first in
								// the list.
								var xy =
									NaturalOrderComparer.Instance.Compare(grid1.name, grid2.name) <= 0
									? new SGridPair { ItemA = grid1.name, ItemB = grid2.name }
									: new SGridPair { ItemA = grid2.name, ItemB = grid1.name };

								// Each entry stores the crossing's x and z together with the
								// direction vectors of both grids.
								intersections.Add(new GridIntersection(xy, new Vector2(intersection.x, intersection.z),
									(grid1.end - grid1.start).toUnity2(), (grid2.end - grid2.start).toUnity2()

								));
							}
						}
					}
				}
			}
		}

		return intersections;
	}

	/// <summary>
	/// Unloads and loads link heads, then refreshes dependent scene data. The unload phase must
	/// finish before loading starts, and loading spans progress 0.3 to 0.8. A failed or cancelled
	/// step is returned through resInfo rather than thrown.
	/// </summary>
	private async Task<ResultInfo> linksReload(
		bool firstLoad,
		List<EntityID> unloadHeads,
		List<EntityID> loadHeads,
		ProgressAsyncInterface progress = null
	)
	{
		ResultInfo resInfo = ResultInfo.Ok;

		// The counter is bumped and the clash entity cache is reset before any part changes state.
		loadUnloadCounter++;
		vim.Marker.api.ResetRClashesEntitiesCache();

		if ( unloadHeads.Count > 0 )
		{
			/// it need to unload loading attr_props_sets
			foreach ( EntityID eid in unloadHeads )
			{
				// A loaded part that is idle gets an unload request that is handled elsewhere. A
				// head with no instance part is only marked unloaded in the tree model.
				InstanceCadPart instanceCadPart = treeModelSceneImpl.GetInstanceCadPart(eid);
				if ( instanceCadPart != null )
				{
					if ( instanceCadPart.Loaded )
					{
						if ( instanceCadPart.unloadState == InstanceCadPart.UnloadState.None )
						{
							instanceCadPart.unloadState = InstanceCadPart.UnloadState.Request;
						}
					}
				}
				else
				{
					treeModelSceneImpl.SetHeadLoaded(eid, false);
				}
			}

			/// first step it's waiting sub-loads that need to be unloaded
			renderDisableScreenshotRequest(false);
			bool exit = false;
			// Polls after each yield until no part in any cad is still in the Request or Wait
			// state.
			while ( !exit )
			{
				await Task.Yield();

				exit = true;
				foreach ( Cad cad in cads )
				{
					foreach ( InstanceCadPart icp in cad.instanceCadParts )
					{
						InstanceCadPart.UnloadState unloadState = icp.unloadState;

						switch ( unloadState )
						{
							case InstanceCadPart.UnloadState.Request:
								exit = false;
								break;

							case InstanceCadPart.UnloadState.Wait:
								exit = false;
								break;
						}
					}
				}

				if (worksList != null) execWorks(1000, false);
				// without execWorks we will have yield loop and will never exit
			}

			/// last step, wait onLoadMesh_Work, onUnloadMesh_Work or onUnloadMaterial_Work
			if ( worksList != null )
			{
				// Keeps running queued works until the head item is the final one without a
				// cadPart, or its fragment is no longer unloading a mesh or material. The peek
				// happens under the same lock as the queue.
				while ( true )
				{
					execWorks(1000, true);

					lock ( worksList )
					{
						FragmentLoad item = worksList.Peek();
						if ( item.cadPart == null ) /// именно это нужно выполнится самым последним
						{
							break;
						}
						else
						{
							if ( !item.fragment.IsUnloadingMeshOrMaterial(item.cadPart) )
							{
								break;
							}
						}
					}

					await Task.Yield();
				}
			}

			/// it is where the old cad-part fragments(subs) are freed/unloaded.
			foreach ( Cad cad in cads )
			{
				foreach ( InstanceCadPart icp in cad.instanceCadParts )
				{
					if ( icp.unloadState == InstanceCadPart.UnloadState.Done )
					{
						icp.UnLoad(); /// second step, one of the last steps
					}
				}
			}
		}

		// Loading spans progress 0.3 to 0.8. A true result from progressSetAndCheckCancel ends this step early.
		if ( !progressSetAndCheckCancel(0.3f, progress, ref resInfo) && loadHeads.Count > 0 )
		{
			// Progress advances once every loadStep heads. With 25 heads, loadStep is 2 and
			// progressStep is 0.5 / 12.5 = 0.04. With 5 heads, loadStep is raised from 0 to 1 and
			// progressStep is 0.1.
			int loadStep = loadHeads.Count / 10;
			if ( loadStep == 0 ) loadStep = 1;

			float progressCur = 0.3f;

			float progressStep = ( 0.8f - progressCur ) / (loadHeads.Count * 1.0f / loadStep);

			int processed = 0;
			foreach ( EntityID headLId in loadHeads )
			{
				InstanceCadPart instanceCadPart = treeModelSceneImpl.GetInstanceCadPart(headLId);
				if ( instanceCadPart == null )
				{
					treeModelSceneImpl.SetHeadLoaded(headLId, true);
				}
				else
				{
					if ( !instanceCadPart.Loaded )
					{
						// If Load throws, the error is logged, stored in resInfo, and the loop
						// stops. The finally block still restores the log indent pushed just
						// before.
						try
						{
							Log.Write($"'{instanceCadPart.Name}':");
							Log.PushIndent(2);
							instanceCadPart.Load();
						}
						catch ( Exception ex )
						{
							Log.Write(ex.ToString());
							resInfo = new ResultInfo(Result.ErrorInitializeSceneException, ex.Message, ex);
							break;
						}
						finally
						{
							Log.PopIndent();
						}
					}
				}

				processed++;
				if ( processed == loadStep )
				{
					processed = 0;
					progressCur += progressStep;
					if ( progressSetAndCheckCancel(progressCur, progress, ref resInfo) )
						break;
					await Task.Yield();
				}
			}
		}

		// Runs even after a load error or cancel, so the tree model always reflects what actually
		// changed.
		treeModelSceneImpl.updateAfterLoadUnload();

		// On first load, a failed result returns before the strategy and threads start and before
		// levels and grids update. On a reload, strategyUpdateAfterReload runs whatever resInfo
		// holds.
		if ( firstLoad )
		{
			if ( resInfo.IsOk )
			{
				/// strategy init
				srategyInit();

				threadStart();
			}
			else
			{
				return resInfo;
			}
		}
		else
		{
			strategyUpdateAfterReload();
		}

		if ( progressSetAndCheckCancel(0.8f, progress, ref resInfo) )
			return resInfo;

		// Levels and grids are refreshed only after the strategy step has passed the 0.8 progress
		// check.
		treeModelSceneImpl.UpdateLevelsAndGrids();

		if ( progressSetAndCheckCancel(0.9f, progress, ref resInfo) )
			return resInfo;

		{
			// Room and zone updates that fail are only logged and leave resInfo unchanged.
			ResultInfo res = await treeModelSceneImpl.UpdateRoomsAndAreasAsync();
			if ( !res.IsOk )
			{
				Log.Write("UpdateRooms() result ignored: " + res);
			}
		}

		{
			ResultInfo res = await treeModelSceneImpl.UpdateZonesAsync(CancellationToken.None, false);

			if ( !res.IsOk )
			{
				Log.Write("UpdateZones() result ignored: " + res);
			}
		}

		return resInfo;
	}

	/// <summary>
	/// Maps heads to their project cad parts without duplicates, keeping the order in which each
	/// part is first seen. A head is skipped when any link in the chain from instance part to cad
	/// part is null.
	/// </summary>
	public List<Project.CadPart> CadParts(List<EntityID> heads)
	{
		List<Project.CadPart> cadParts = new List<Project.CadPart>();

		if ( heads.Count > 0 )
		{
			HashSet<Project.CadPart> usedCadParts = new HashSet<Project.CadPart>();

			foreach ( var head in heads )
			{
				Project.CadPart cp = treeModelSceneImpl.GetInstanceCadPart(head)?.CadPartBase?.prj_cad_part;
				if ( cp == null ) continue;

				if ( !usedCadParts.Contains(cp) )
				{
					usedCadParts.Add(cp);
					cadParts.Add(cp);
				}
			}
		}

		return cadParts;
	}

	#region Visual Operations

	/// <summary>
	/// Prepares the operations in the marker form, with asAppearSet set to false.
	/// </summary>
	public async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSaveToMarker(
		List<VisualOperation> visualOperations, CancellationToken cancelToken
	)
	{
		return await VisualOperationsPrepareForSave(visualOperations, false, cancelToken);
	}

	/// <summary>
	/// After a successful preparation, collects the link references of every operation that is not
	/// None and whose selection is a link. Duplicates are removed by GUID. refs is set only when at
	/// least one reference was found.
	/// </summary>
	public async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSaveToAppearSet(
		List<VisualOperation> visualOperations, CancellationToken cancelToken
	)
	{
		VisualOperationsPrepareForSaveResult res = await VisualOperationsPrepareForSave(
			visualOperations, true, cancelToken);

		if ( res.resInfo.IsOk )
		{
			AppearSet.Refs refs = new AppearSet.Refs { items = new List<SearchProto.SetRef>() };

			HashSet<Guid> usedGuids = new HashSet<Guid>();

			foreach ( VisualOperation vo in visualOperations )
			{
				if ( vo.Op != VisualOperationEnum.None )
				{
					SmartSelection ss = vo.Selection;
					if ( ss.IsLink )
					{
						ralveto.Project.Props5.Search.SetRef setRef = ss.LinkRef;

						if ( !usedGuids.Contains(setRef.GUID) )
						{
							usedGuids.Add(setRef.GUID);
							refs.items.Add(setRef.create());
						}
					}
				}
			}

			if ( refs.items.Count > 0 )
			{
				res.refs = refs;
			}
		}

		return res;
	}

	private async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSave(
		List<VisualOperation> visualOperations, bool asAppearSet, CancellationToken cancelToken
	)
	{
		VisualOperationsPrepareForSaveResult result =
			new VisualOperationsPrepareForSaveResult { resInfo = ResultInfo.Ok };

		try
		{
			TreeModelCancelToken prepareCancelToken = new TreeModelCancelToken();
			// Cancelling the caller's token is forwarded to the tree model through its own token.
			// This lets the cancel reach PrepareForSaveAsync while it runs.
			cancelToken.Register(() =>
			{
				if ( TreeModel != null )
				{
					TreeModel.Cancel(prepareCancelToken);
				}
			});

			// Ignored operations are removed first, so only the filtered list is prepared and
			// written into storage.
			visualOperations = TreeModel.RemoveIgnoredVisualOperations(visualOperations, asAppearSet);
			TreeModelResult tmPrepare = await TreeModel.PrepareForSaveAsync(
				visualOperations, asAppearSet, prepareCancelToken);

			if ( tmPrepare != TreeModelResult.OK )
			{
				// A user cancel maps to Result.Cancel. Any other tree-model failure maps to
				// ErrorInitializeSceneException.
				result.resInfo = tmPrepare == TreeModelResult.UserCancel
					? new ResultInfo(Result.Cancel)
					: new ResultInfo(Result.ErrorInitializeSceneException);
				/// Здесь не должна сломаться даже если Task асинхрона.

				return result;
			}

			result.visual_operations = makeVisualOperationsStorage(visualOperations, asAppearSet);
		}
		catch ( Exception ex )
		{
			Log.Write(ex.ToString());
			result.resInfo = new ResultInfo(Result.ErrorInitializeSceneException, ex.Message, ex);
		}

		return result;
	}

	private vim.SMarker.VisualOperations makeVisualOperationsStorage(
		List<VisualOperation> visualOperations, bool asAppearSet
	)
	{
		vim.SMarker.VisualOperationsStorage st =
			new vim.SMarker.VisualOperationsStorage { items = new List<vim.SearchProto.VisualOperation>() };
		foreach ( VisualOperation vo in visualOperations )
		{
			// Each operation is converted with createForAppearSet or create, depending on the
			// target.
			st.items.Add(asAppearSet ? vo.createForAppearSet() : vo.create());
		}

		return makeVisualOperationsStorage(st);
	}

	/// <summary>
	/// Serializes the storage, compresses it, and copies the compressed stream into a byte array.
	/// The stored hash is computed over the compressed bytes, and the format is marked as Current
	/// so readers can reject other formats.
	/// </summary>
	private static vim.SMarker.VisualOperations makeVisualOperationsStorage(
		vim.SMarker.VisualOperationsStorage visual_operations_storage
	)
	{
		MemoryStream ms = ralveto.Utils.Compress(
			vim.SMarker.VisualOperationsStorage.SerializeToBytes(visual_operations_storage));

		byte[] arr = new byte[ms.Length];
		ms.Read(arr, 0, arr.Length);

		vim.SMarker.VisualOperations vo_storage = new vim.SMarker.VisualOperations
		{
			storage_format = vim.SMarker.Const.StorageFormat.Current,
			storage_hash = vim.Hash.Long(arr),
			storage = arr
		};

		return vo_storage;
	}

	/// <summary>
	/// Wraps operations that are already in proto form into storage, through the same serialize,
	/// compress and hash path.
	/// </summary>
	public static vim.SMarker.VisualOperations makeVisualOperationsStorage(List<SearchProto.VisualOperation> visualOperations)
	{
		vim.SMarker.VisualOperationsStorage st = new vim.SMarker.VisualOperationsStorage { items = new List<vim.SearchProto.VisualOperation>() };
		foreach ( vim.SearchProto.VisualOperation vo in visualOperations )
		{
			st.items.Add(vo);
		}

		return makeVisualOperationsStorage(st);
	}

	/// <summary>
	/// Reads visual operations from a marker. A null marker gives ErrorMarkerDownloaded. Stored
	/// operations are used when visual_operations exists with a nonzero storage_hash. Otherwise the
	/// marker's selections are turned into a single operation. Any exception is logged and returned
	/// as ErrorInitializeSceneException.
	/// </summary>
	public async Task<GetVisualOpsResult> GetVisualOpsFromMarker(CancellationToken cancelToken, vim.Marker marker)
	{
		if ( marker == null )
		{
			return new GetVisualOpsResult(new ResultInfo(Result.ErrorMarkerDownloaded), null);
		}

		try
		{
			List<VisualOperation> result = new List<VisualOperation>();

			if ( marker.visual_operations != null && marker.visual_operations.storage_hash != 0 )
			{
				if ( marker.visual_operations.storage_format != vim.SMarker.Const.StorageFormat.Current )
				{
					Log.Write(string.Format(
						"VisualOperationsApplayFromMarker: unsupported storage format: {0}", marker.visual_operations.storage_format));
					/// Унифицированный вариант - когда загрузчик больше новой версии читает старую.
					return new GetVisualOpsResult(new ResultInfo(Result.ErrorInitializeSceneException, "Unsupported visual operations storage format"), null);
				}

				byte[] storageData = null;
				// When a file name is set, the storage is downloaded and read from the returned
				// path. Otherwise the bytes stored inline on the marker are used.
				if ( !string.IsNullOrEmpty(marker.visual_operations.file_name) )
				{
					vim.MarkerAPI.TaskVisualOperationsDowload.Res resVOD =
							await vim.Marker.api.NewTaskVisualOperationsDowload().DoAsync(marker, marker.visual_operations, cancelToken);


					if ( !resVOD.resInfo.IsOk )
					{
						Log.Write("VisualOperationsApplayFromMarker: error: " + resVOD.resInfo);
						return new GetVisualOpsResult(resVOD.resInfo, null);
					}

					try
					{
						storageData = File.ReadAllBytes(resVOD.path);
					}
					catch ( Exception ex )
					{
						Log.Write(ex.ToString());
						return new GetVisualOpsResult(
							new ResultInfo(Result.ErrorIOException, ex.Message, ex), null);
					}
				}
				else
				{
					storageData = marker.visual_operations.storage;
				}

				if ( storageData != null )
				{
					// Reverses makeVisualOperationsStorage: decompress, deserialize, then wrap
					// each proto item.
					vim.SMarker.VisualOperationsStorage r = vim.SMarker.VisualOperationsStorage.Deserialize(
						ralveto.Utils.Decompress(new MemoryStream(storageData),
							null, null)
					);

					foreach ( var o in r.items )
					{
						result.Add(new VisualOperation(o));
					}
				}
			}
			else if ( marker.Selections != null && marker.Selections.Count > 0 )
			{
				vim.SearchProto.SelectionStorageItemsLIILS LIILS_ls =
					new vim.SearchProto.SelectionStorageItemsLIILS { items = new List<vim.SearchProto.SelectionStorageItemLIILS>() };

				// Only selections with an AuthoringToolId are kept. If none have one, the result
				// is an empty list with an Ok status.
				foreach ( vim.Marker.Selection s in marker.Selections )
				{
					if ( !string.IsNullOrEmpty(s.AuthoringToolId) )
					{
						LIILS_ls.items.Add(
							new vim.SearchProto.SelectionStorageItemLIILS { authoring_tool_id = s.AuthoringToolId }
						);
					}
				}

				if ( LIILS_ls.items.Count > 0 )
				{
					byte[] selection_storage = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(LIILS_ls);
					vim.SearchProto.SelectionStorageSlot slot = new vim.SearchProto.SelectionStorageSlot
					{
						count = LIILS_ls.items.Count,
						storage = selection_storage,
						storage_format = (int)vim.SearchProto.SelectionStorageSlot.FormatEnum.LIILS,
						storage_hash = (long)vim.Hash.Long(selection_storage)
					};

					vim.SearchProto.SelectionCondition sc = new vim.SearchProto.SelectionCondition
					{
						operaion = vim.SearchProto.Const.selection_operations.and,
						storage_slot = slot
					};

					// The collected ids form one exclude-mode condition inside a single
					// make_up_support operation.
					vim.SearchProto.SmartSelectionCondition ssc = new vim.SearchProto.SmartSelectionCondition
					{
						mode = vim.SearchProto.Const.selection_modes.exclude,
						items = new List<vim.SearchProto.Condition>
						{
							new vim.SearchProto.Condition { selection_cond = sc }
						}
					};

					vim.SearchProto.VisualOperation vo = new vim.SearchProto.VisualOperation
					{
						op = vim.SearchProto.Const.visual_operations.make_up_support,
						selection = ssc
					};
					result.Add(new VisualOperation(vo));
				}
			}

			return new GetVisualOpsResult(ResultInfo.Ok, result);
		}
		catch ( Exception ex )
		{
			Log.Write(ex.ToString());
			return new GetVisualOpsResult(new ResultInfo(Result.ErrorInitializeSceneException, ex.Message, ex), null);
		}
	}

	/// <summary>
	/// Reads visual operations from an appear set fetched through GetVOAsync. It applies the same
	/// hash and format checks as the marker path but uses only the inline storage bytes. A null
	/// appear set gives ErrorMarkerDownloaded.
	/// </summary>
	public async Task<GetVisualOpsResult> GetVisualOpsFromAppearSet(CancellationToken cancelToken, AppearSet apps)
	{
		if ( apps == null )
		{
			return new GetVisualOpsResult(new ResultInfo(Result.ErrorMarkerDownloaded), null);
		}

		try
		{
			(ResultInfo resInfo, vim.SMarker.VisualOperations vo_storage) =
					await vim.Marker.api.AppearSets.GetVOAsync(apps, cancelToken);

			if ( resInfo.IsOk == false )
			{
				Log.Write("GetVisualOpsFromAppearSet: GetVOAsync error: " + resInfo);
				return new GetVisualOpsResult(resInfo, null);
			}

			List<VisualOperation> result = new List<VisualOperation>();

			if ( vo_storage != null && vo_storage.storage_hash != 0 )
			{
				if ( vo_storage.storage_format != vim.SMarker.Const.StorageFormat.Current )
				{
					Log.Write(string.Format(
						"GetVisualOpsFromAppearSet: unsupported storage format: {0}", vo_storage.storage_format));
					/// Унифицированный вариант - когда загрузчик больше новой версии читает старую.
					return new GetVisualOpsResult(new ResultInfo(Result.ErrorInitializeSceneException, "Unsupported visual operations storage format"), null);
				}

				if ( vo_storage.storage != null )
				{
					vim.SMarker.VisualOperationsStorage r = vim.SMarker.VisualOperationsStorage.Deserialize(
						ralveto.Utils.Decompress(new MemoryStream(vo_storage.storage),
							null, null)
					);

					foreach ( vim.SearchProto.VisualOperation o in r.items )
					{
						result.Add(new VisualOperation(o));
					}
				}
			}

			return new GetVisualOpsResult(ResultInfo.Ok, result);
		}
		catch ( Exception ex )
		{
			Log.Write(ex.ToString());
			return new GetVisualOpsResult(new ResultInfo(Result.ErrorInitializeSceneException, ex.Message, ex), null);
		}
	}

	#endregion
}
