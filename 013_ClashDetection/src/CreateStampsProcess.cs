/*
 * For each entity in a list, this picks a camera viewpoint and pin position, frames the entity
 * with a section box and optional isolation, captures a screenshot, and creates an issue stamp
 * from it. The constructor saves and clears the section cut, holds an undo-ignore disposable,
 * overrides three display settings and sets camera-area margins; Dispose restores the section and
 * settings, releases the disposables and textures, and either opens the issue tracker or cancels
 * pending stamp tasks. ProcessRoutine is an iterator that yields progress while it waits for
 * asynchronous visual-operation changes, scene streaming and stamp creation. GetBestCameraPosition
 * classifies the bounding box shape, builds candidate rays from its center, and
 * RayCastAABBPlanes_3dScene_AndBack tests each ray for clearance and for a line of sight back to
 * the target. The static plane and ray lists are scratch buffers that every instance shares, so
 * the geometry methods must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;
using amazon;
using aux;
using amazon.lib;
using @async;
using static ralveto.Project.Props5;

public class CreateStampsProcess<T> : EnumerableProcess where T : IStampDataForCreation
{
	/// <summary>
	/// Upper bound on the time ProcessRoutine waits for scene streaming before each screenshot;
	/// once it is used up, the wait is logged and the capture goes ahead anyway.
	/// </summary>
	const float WAIT_FOR_SCREENSHOT_IN_SEC = 2f;
	/// <summary>
	/// Gates the logging and most of the debug drawing in the geometry methods below.
	/// </summary>
	static bool debug = false;
	/// <summary>
	/// Target screenshot size; PrepareForScreenshot uses it to work out the camera-area margins.
	/// </summary>
	const int screenshotWidth = 1536;
	const int screenshotHeight = 1152;
	List<EntityID> entities;
	IStampDataForCreation stamp;
	SectionCutSave saveCut = null;
	/// <summary>
	/// Taken from the undo system in the constructor and held for the whole process; it is disposed
	/// in Dispose.
	/// </summary>
	System.IDisposable undoIgnore;
	/// <summary>
	/// Set only when ProcessRoutine runs past its loop; Dispose uses it to choose between opening
	/// the issue tracker and cancelling pending stamp tasks.
	/// </summary>
	bool completed = false;
	/// <summary>
	/// Its token goes to every CreateStamp call; it is cancelled in Dispose when the process did
	/// not complete.
	/// </summary>
	System.Threading.CancellationTokenSource cancelTokenSrc;
	CameraOptimizer.KeepCameraOnProgressScreen keepCamera;
	StoredContext oldSettingsContext;

	// improve: do not allocate these every time
	RenderTexture syncRenderTexture = null;
	/// <summary>
	/// Reused for every entity and recreated only when the camera rect changes size;
	/// DestroyTextures frees it.
	/// </summary>
	Texture2D syncScreenShot = null;

	// visualisation
	struct PinAndCamera
	{
		/// <summary>
		/// Result of the viewpoint search. When isolate is true, no camera position was confirmed
		/// to see the target, so ProcessRoutine isolates the entity before the screenshot.
		/// </summary>
		public Vector3 pinPos;
		public Vector3 cameraPos;
		public Vector3 cameraDir;
		public bool isolate;
	}

	// geometry for claustrafobic test
	const float pinOffsetFromHitObject = 0.3f; // a bit more then length of pin in 3D scene
	/// <summary>
	/// After a scene hit, the camera is pulled back by this much from the hit point.
	/// </summary>
	const float cameraOffsetFromHitObject = 0.2f;

	// geometry for best camera position
	const float percentDistancePermitted = 0.85f; // camera dequeing because of big object 
	/// <summary>
	/// Lower bound on goodViewDistance, so small objects are not viewed from too close.
	/// </summary>
	const float minCameraDistance = 4.265092f;
	/// <summary>
	/// Also used as the extent ratio (distanceRate) that classifies box shapes in
	/// GetBestCameraPosition.
	/// </summary>
	const float claustrafobicThreshold = 3f; // min distance from camera to issue for a good stamp
	/// <summary>
	/// Distance counted for a cone ray that hits nothing when the average clearance is computed.
	/// </summary>
	const float claustrafobicDistanceIfNoHit = 6f;

	// isolation
	const float smallObjectThreshold = 2.4f; // s i would expect to be vising door this size (0.9 m) ... but I need s<3 because of some questionable geometry
	const float smallObjectPinSideOffset = 0.65f;

	/// <summary>
	/// Six outward-facing box planes, rebuilt by GetCubePlanes for each target.
	/// </summary>
	static List<Plane> aabbPlanes = new List<Plane>(6);
	/// <summary>
	/// Candidate view rays, cleared and refilled by the ray-builder methods for each target.
	/// </summary>
	static List<Ray> rays = new List<Ray>();
	static List<Ray> clausrtafobicRays = new List<Ray>();

	/// <summary>
	/// Margins around the camera area, set and connected in PrepareForScreenshot.
	/// </summary>
	static EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>();

	public CreateStampsProcess(NN<T> stamp, List<EntityID> entities)
	{
		// The NN wrapper's value is stored through the interface, so only interface members are
		// used later, such as CreateIssueTemplate.
		this.stamp = stamp.nn;
		this.entities = entities;

		Progress = 0;
		Operation = "";
		IsAbortable = true;

		keepCamera = new CameraOptimizer.KeepCameraOnProgressScreen();


		cancelTokenSrc = new System.Threading.CancellationTokenSource();

		undoIgnore = V50.UndoRedo3D.Instance.GetIgnoreChangesDisposable();

		// The section is saved before the settings change; Dispose undoes these steps in its own
		// order.
		SaveAndClearSection();
		oldSettingsContext = PrepareForScreenshot();

		// The iterator body does not run until Process is enumerated, so the setup above is
		// already in place when the first entity is handled.
		Process = ProcessRoutine();
	}

	void SaveAndClearSection()
	{
		// The saved cut lets RestoreSection put back the user's section after the per-entity
		// section boxes are used.
		saveCut = SectionCutSave.GetCurrent();
		SectionCutSave.ClearSection();
	}

	void RestoreSection()
	{
		SectionCutSave.Restore(saveCut);
	}

	// what happens when Cancel() build-in function is called
	public override void Dispose()
	{
		// Reverses the constructor's changes: the section, the undo ignore, the camera keeper, the
		// display settings and the textures.
		base.Dispose();

		RestoreSection();
		undoIgnore?.Dispose();
		undoIgnore = null;

		if (keepCamera != null)
		{
			keepCamera.Dispose();
			keepCamera = null;
		}
		RestoreFromScreenshots(this.oldSettingsContext);

		DestroyTextures();

		if (completed)
		{
			// problem: needs to be done after ALL stamps ...
			aux.Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
		
			aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenWithIssueTracker();
		}
		else
		{
			// Aborted before completion: this cancels any CreateStamp still awaiting marker
			// creation.
			cancelTokenSrc.Cancel();
		}
	}

	IEnumerable<float> ProcessRoutine()
	{
		// Used when neither camera can be found.
		float fov = 60; // failsafe
		// The 3D camera is preferred; the CameraOptimizer camera is the fallback.
		Camera cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : aux.Singleton<CameraOptimizer>.Instance.GetCamera();
		if (cam != null)
			fov = cam.fieldOfView;

		int count = 0;
		// Created once, before the loop, so every stamp shares one template, and it exists even if
		// the loop breaks on its first pass.
		var template = stamp.CreateIssueTemplate(); // takes priority ... copies just interesting params
		// The visual operations as they were before any isolation; they are put back before the
		// next entity whenever an isolation changed them.
		List<SceneBuilder.VisualOperation> savedVops = SceneBuilder.Instance?.TreeModel?.GetVisualOperations(); // copied
		bool vopsChanged = false;
		foreach (var id in entities)
		{
			count++;
			// Progress is reported for finished entities: with 4 entities, the second pass sets
			// (2-1)/4 = 0.25.
			Progress = (float)(count - 1) / entities.Count;
			var treeModel = SceneBuilder.Instance?.TreeModel;
			if (treeModel == null) // do this here, because I want to have template created even if I switched tree before
				break;

			Operation = string.Format(UserText.CreatingStampsProcess, count);
			aux.Singleton<SectionBoxModel>.Instance.Clear();

			// wait for section 
			bool vopsSetOperationEnded = false;
			// vopsChanged comes from the previous entity's isolation callback; restoring first
			// keeps isolations from piling up across entities.
			if (vopsChanged)
			{
				// restore
				vopsChanged = false;
				SetVisualOperations(savedVops, () => vopsSetOperationEnded = true);
				// SetVisualOperations is fire-and-forget; its callback flips the flag, and this
				// loop yields every step until it does.
				while (!vopsSetOperationEnded)
					yield return Progress;
			}

			// TRAJECTORY CHANGE
			PinAndCamera pinAndCamera;
			// The viewpoint is searched after the section box was cleared above, so its raycasts
			// see the whole scene and not the previous box.
			GetBestCameraPosition(id, out pinAndCamera);
			// The section box surrounds the entity and is at least minBoxSize on each axis.
			SetSectionBox(id, treeModel);
			// The same camera transform is used to fly the camera and is stored on the stamp.
			vim.Marker.CameraTransform cameraTransform = Markers2.RaycastAndGetVimCameraTransform(pinAndCamera.cameraPos, pinAndCamera.cameraDir, AdvancedCamera.CalculateUp(pinAndCamera.cameraDir), fov);
			SetCamera(cameraTransform);
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				treeModel.UnSelectedAll();
				treeModel.SetIsSelected(id, true);

				// Isolation is requested only when the viewpoint search fell back to a view it
				// could not confirm.
				if (pinAndCamera.isolate)
				{
					// wait for isolate
					vopsSetOperationEnded = false;
					vopsChanged = false;
					// The callback reports whether an isolation was really added; true marks the
					// visual operations for restoring on the next pass.
					TryAddIsolateOperation((changed) => { vopsChanged = changed; vopsSetOperationEnded = true; });
					while (!vopsSetOperationEnded)
						yield return Progress;
				}
			}

			// wait for the scene to stream ... just a little, not a big deal, but it slows down the process for sure
			var watchScr = System.Diagnostics.Stopwatch.StartNew();
			SceneBuilder.Instance.renderDisableScreenshotRequest(true);  // notice that the screenshot is disabled till one of the multistep create screenshot is finished
			float timeLeft = WAIT_FOR_SCREENSHOT_IN_SEC;
			// Counts frame time down from 2 s. For example, at 0.5 s per frame streaming is
			// allowed about 5 frames; an early end of streaming leaves timeLeft non-negative.
			while (timeLeft >= 0 && SceneBuilder.Instance.SceneStreamingInProgress)
			{
				timeLeft -= Time.deltaTime;
				yield return Progress;
			}
			if (timeLeft < 0)
			{
				Log.Write($"Skip wait SceneStreamingInProgress for stamp after {WAIT_FOR_SCREENSHOT_IN_SEC} sec");
			}
			watchScr.Stop();
			Log.Write($"screenshot w8 took {watchScr.ElapsedMilliseconds} ms");

			// SCREENSHOT
			Texture2D textureSceen = null;
			// Rendering is switched to RenderAllMode only for the duration of the capture.
			using (var ren = new SceneBuilder.RenderAllMode())
			{
				// TakeScreenShot returns the shared syncScreenShot buffer, which the next entity
				// overwrites.
				textureSceen = TakeScreenShot(aux.UnityHelpers.Camera3d);
			}

			LocalTexture screenShot = null;
			if (textureSceen != null)
				screenShot = new LocalTexture(textureSceen.Scale2FitIfLargerForIssue());

			// The section box is cleared before the stamp is stored.
			aux.Singleton<SectionBoxModel>.Instance.Clear();
			// The task is polled once per yielded step; updated makes sure each entity yields at
			// least once even when the task finished at once.
			var task = CreateStamp(cancelTokenSrc.Token, template, pinAndCamera, cameraTransform, id, screenShot);
			bool updated = false;
			while (!task.IsCompleted)
			{
				updated = true;
				yield return Progress;
			}
			if (!updated)
				yield return Progress;
		}

		// Also reached after the break above when no tree model exists, so that case counts as
		// completed as well.
		Progress = 1;
		completed = true;
		yield return Progress;
	}

	private static void TryAddIsolateOperation(System.Action<bool> callback)
	{
		// Looks for a visual operation whose Op is None and uses its Selection as the isolation
		// target; without one, the callback gets false and nothing changes.
		var visualOperations = SceneBuilder.Instance?.TreeModel?.GetVisualOperations();
		var none = visualOperations.Find(vop => vop.Op == SceneBuilder.VisualOperationEnum.None);
		if (none != null)
		{
			// the selction will be created inside operation creator
			var vopDataIsolate = SceneBuilder.VisualOpData.DefaultIsolateInTransparency();
			var isolateInTranspWithSmallObjsVisible = SceneBuilder.VisualOperation.SafeCreate(none.Selection, vopDataIsolate);

			// The new isolation is placed first in the existing list, which is then applied whole.
			HelperV5.RemoveIsolationAndPlaceAsFirst(isolateInTranspWithSmallObjsVisible, visualOperations); // remove any vops that has no effect after our operation was added to the top

			SetVisualOperations(visualOperations, () => { callback?.Invoke(true); });
		}
		else
		{
			callback?.Invoke(false);
		}
	}

	private static async void SetVisualOperations(List<SceneBuilder.VisualOperation> visualOperations, System.Action callback)
	{
		// The callback runs only after the asynchronous set has finished; ProcessRoutine waits on
		// it through a flag rather than the task.
		await HelperV5.SetVisualOperationsAsync(default, visualOperations, true);
		callback?.Invoke();
	}

	private static void SetSectionBox(EntityID id, SceneBuilder.ITreeModel treeModel)
	{
		const float minBoxSize = 6.56168f;  // should be at least 2 meter long ..centered around bb center 
		Vector3 aabbMin, aabbMax;
		treeModel.GetAABB(id, out aabbMin, out aabbMax);

		// For example, an x range of 0..1 has center 0.5 and becomes -2.78084..3.78084; any axis
		// already at least minBoxSize keeps its range.
		ExtendTheBoxToMinSize(minBoxSize, ref aabbMin, ref aabbMax);
		aux.Singleton<SectionBoxModel>.Instance.CutObjectsByBox(aabbMin, aabbMax, false);
	}

	private static void SetCamera(vim.Marker.CameraTransform cameraTransform)
	{
		Vector3 mirroredForward = cameraTransform.Forward.ToV3();
		Vector3 mirroredUp = cameraTransform.Up.ToV3();

		// Forward and up are adjusted in place by PrepareCameraForViewer before the camera flies
		// there.
		UnityHelpers.PrepareCameraForViewer(ref mirroredForward, ref mirroredUp);
		Vector3 mirroredPosition = cameraTransform.Position.ToV3();

		aux.Singleton<AdvancedCamera>.Instance.FlyCamera(mirroredPosition, mirroredForward, mirroredUp);
	}

	private Texture2D TakeScreenShot(Camera camera)
	{
		// The camera area in screen pixels, with y counted from the top; its size decides the
		// readback texture size.
		RectInt cameraRect = LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_TopY0();

		if (syncRenderTexture == null)
		{
			// Allocated once at native screen size and kept until DestroyTextures.
			syncRenderTexture = TextureHelper.GetRenderTexture("MulltiStamp render texture", true, UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight);
		}

		// Recreated only when there is no texture yet or the camera area changed size, so repeated
		// stamps reuse one texture.
		if ((syncScreenShot == null) || (syncScreenShot.width != cameraRect.width || syncScreenShot.height != cameraRect.height))
		{
			if (syncScreenShot != null)
			{
				syncScreenShot.DestroyTexture();
			}
			syncScreenShot = TextureHelper.CreateEmpty("MulltiStamp texture", cameraRect.width, cameraRect.height);
		}

		ScreenshotMaker.RenderToTarget(camera, syncRenderTexture, () =>
		{
			// Inside the callback the render target is active, so ReadPixels copies just the
			// camera rect into the texture at 0,0.
			syncScreenShot.ReadPixels(new Rect(cameraRect.x, cameraRect.y, cameraRect.width, cameraRect.height), 0, 0);
		});

		// renderTexture (that can be bigger than actual screen) is released in the end of method ScreenshotMaker.RenderToTarget
		return syncScreenShot;
	}


	void DestroyTextures()
	{
		if (syncRenderTexture != null) // improve: release them at applicatoin end
		{
			TextureHelper.ReleaseRenderTexture(syncRenderTexture);
			syncRenderTexture = null;
		}

		if (syncScreenShot != null)
		{
			syncScreenShot.DestroyTexture();
			syncScreenShot = null;
		}
	}

	private static void ExtendTheBoxToMinSize(float minBoxSize, ref Vector3 aabbMin, ref Vector3 aabbMax)
	{
		// Half of the minimum size, applied on both sides of each axis center.
		float minBoxSize2 = minBoxSize / 2;
		// extend out box for x-axe
		if (aabbMax.x - aabbMin.x < minBoxSize)
		{
			var xCenter = (aabbMax.x - aabbMin.x) / 2 + aabbMin.x;
			aabbMax.x = xCenter + minBoxSize2;
			aabbMin.x = xCenter - minBoxSize2;
		}

		// extend out box for y-axe
		if (aabbMax.y - aabbMin.y < minBoxSize)
		{
			var yCenter = (aabbMax.y - aabbMin.y) / 2 + aabbMin.y;
			aabbMax.y = yCenter + minBoxSize2;
			aabbMin.y = yCenter - minBoxSize2;
		}

		// extend out box for z-axe
		if (aabbMax.z - aabbMin.z < minBoxSize)
		{
			var zCenter = (aabbMax.z - aabbMin.z) / 2 + aabbMin.z;
			aabbMax.z = zCenter + minBoxSize2;
			aabbMin.z = zCenter - minBoxSize2;
		}
	}

	private async System.Threading.Tasks.Task CreateStamp(System.Threading.CancellationToken cancelToken, NN<IssueTemplateData> template, PinAndCamera pinAndCamera, vim.Marker.CameraTransform cameraTransform, EntityID id, ITextureObject screenshot)
	{
		// current visual operations only
		var data = await Markers2.GetCurrentVisualOpsAndSelectionData(cancelToken, true, id, pinAndCamera.isolate);
		if (data != null)
		{
			// save visual opereationsData
			var issueCreateData = new Markers2.IssueCreateData
			{
				templateDataNN = template,
				issuePos = pinAndCamera.pinPos,
				sceneCameraTransform = cameraTransform,
				createdByHelper = Markers2.CreatedByHelper.MULTI_STAMP,
				visual_operations = data.Value.Item1,
				selectionNames = data.Value.Item2,
				issueScreenshot = new SnapshotAndPreview(screenshot),
				textureBackground = new issue.TextureInfo(screenshot, issue.BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN),
			};
			// The token lets Dispose cancel this await when the process is aborted.
			await aux.Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, issueCreateData);
		}
	}

	/// <summary>
	/// Holds the three display settings that PrepareForScreenshot overrides, so
	/// RestoreFromScreenshots can put them back.
	/// </summary>
	public struct StoredContext
	{
		public bool ShowIssueBubblesIn3D;
		public bool ShowGridsIn3D;
		public settings.GridsIn3DMode GridsIn3DMode;
	}

	public static StoredContext PrepareForScreenshot()
	{
		List<EntityID> selected = new List<EntityID>();
		SceneBuilder.Instance?.TreeModel?.GetSelected(selected, 0, SceneBuilder.Instance.TreeModel.CountSelected);

		var currerentParams = SettingsService.Instance.CurrentSettings;
		StoredContext storedValues = new StoredContext
		{
			ShowIssueBubblesIn3D = currerentParams.ShowIssueBubblesIn3D.Value,
			ShowGridsIn3D = currerentParams.ShowGridsIn3D.Value,
			GridsIn3DMode = currerentParams.GridsIn3DMode.Value
		};
		// During capture, issue bubbles are hidden and grids are shown in ByCameraAndPoint mode.
		currerentParams.ShowIssueBubblesIn3D.Value = false;
		currerentParams.ShowGridsIn3D.Value = true;
		currerentParams.GridsIn3DMode.Value = settings.GridsIn3DMode.ByCameraAndPoint;

		const int screenShootW = screenshotWidth;
		const int screenShootH = screenshotHeight;
		int w = aux.UnityHelpers.NativeScreenWidth;
		int h = aux.UnityHelpers.NativeScreenHeight;
		var camArea = LSingleton<CameraArea>.Instance;

		int marginsMul = camArea.GetMarginsMultiplier();

		// For example, a 1920 px native width, a 1536 px target and a multiplier of 1 give 192 px
		// per side; a 1080 px height against 1152 px goes negative and is clamped to 0.
		int diffW = Mathf.Max(0, Mathf.RoundToInt((float)(w - screenShootW) / (marginsMul * 2)));
		int diffH = Mathf.Max(0, Mathf.RoundToInt((float)(h - screenShootH) / (marginsMul * 2)));
		cameraConnection.Value = new RectOffsetStruct(diffW, diffW, diffH, diffH);
		CameraArea.ConnectHandlerS(cameraConnection);

		return storedValues;
	}

	public static void RestoreFromScreenshots(StoredContext context)
	{
		// Writes back exactly the three values saved by PrepareForScreenshot.
		var currerentParams = SettingsService.Instance.CurrentSettings;
		currerentParams.ShowIssueBubblesIn3D.Value = context.ShowIssueBubblesIn3D;
		currerentParams.ShowGridsIn3D.Value = context.ShowGridsIn3D;
		currerentParams.GridsIn3DMode.Value = context.GridsIn3DMode;
	}

	private static void GetBestCameraPosition(EntityID targetID, out PinAndCamera pinAndCamera)
	{
		var sceneBb = SceneBuilder.Instance;
		var sceneBbTreeModel = sceneBb?.TreeModel;
		// With no scene, a fixed view at the origin looking along +X is returned, without
		// isolation.
		if (sceneBb == null || sceneBbTreeModel == null)
		{
			pinAndCamera = new PinAndCamera
			{
				cameraPos = Vector3.zero,
				pinPos = Vector3.zero,
				cameraDir = new Vector3(1, 0, 0),
				isolate = false
			};
			return;
		}

		// find the big box
		Vector3 aabbMin, aabbMax;
		sceneBbTreeModel.GetAABB(targetID, out aabbMin, out aabbMax);
		var x = Mathf.Abs(aabbMax.x - aabbMin.x);
		var y = Mathf.Abs(aabbMax.y - aabbMin.y);
		var z = Mathf.Abs(aabbMax.z - aabbMin.z);

		GetCubePlanes(aabbPlanes, aabbMin, aabbMax);
		if (debug)
			Debug.LogWarning($"xyx: {x}, {y}, {z}");
		Vector3 aabbCenter = (aabbMax + aabbMin) / 2;

		float distanceRate = claustrafobicThreshold;
		// For example, extents 1, 2 and 2 have a mean of 1.67, which is below 2.4, so the object
		// is small.
		bool isSmallObject = (x + y + z) / 3 < smallObjectThreshold;
		if (debug)
			Debug.LogWarning($"isSmallObject: {isSmallObject}");

		// A vertical column has a y extent over 3 times both others; for example x=1, z=1, y=4
		// qualifies and gets 360-degree rays around Y.
		if (y > distanceRate * x && y > distanceRate * z)
		{
			// rare - vertical column
			if (debug)
				Debug.LogError("vertical y column");
			float goodViewDistance = y;
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRays360aroundY(rays, aabbCenter);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		// X x Z XZ YZ XY
		else if (z > distanceRate * x && z > distanceRate * y)
		{ // Z - RED
			if (debug)
				Debug.LogError("horisontal z block");
			// A long box along Z gets rays around ±X first (the main view) and then around ±Z.
			Vector3 mainViewVector = new Vector3(1, 0, 0);
			Vector3 secondViewVector = new Vector3(0, 0, 1);
			float goodViewDistance = z;
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRaysFromAllSides(rays, aabbCenter, mainViewVector, secondViewVector);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		else if (x > distanceRate * y && x > distanceRate * z)
		{ // X - BLUE
			if (debug)
				Debug.LogError("horisontal x block");
			Vector3 mainViewVector = new Vector3(0, 0, 1);
			Vector3 secondViewVector = new Vector3(1, 0, 0);
			float goodViewDistance = x;
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRaysFromAllSides(rays, aabbCenter, mainViewVector, secondViewVector);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		else if (y > 0.5f * distanceRate * x && z > 0.5f * distanceRate * x)
		{ // Y-Z YELLOW
			// Reached only after the long-box checks fail. Both y and z must exceed 1.5 times x;
			// for example x=1, y=2, z=2 qualifies.
			if (debug)
				Debug.LogError("vertical plane y-z");
			Vector3 mainViewVector = new Vector3(1, 0, 0);
			Vector3 secondViewVector = new Vector3(0, 0, 1);
			float goodViewDistance = y;
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRaysFromAllSides(rays, aabbCenter, mainViewVector, secondViewVector);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		else if (y > 0.5f * distanceRate * z && x > 0.5f * distanceRate * z)
		{ // Y-X CYAN
			if (debug)
				Debug.LogError("vertical plane y-x");
			Vector3 mainViewVector = new Vector3(0, 0, 1);
			Vector3 secondViewVector = new Vector3(1, 0, 0);
			float goodViewDistance = y;
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRaysFromAllSides(rays, aabbCenter, mainViewVector, secondViewVector);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		else if (x > 0.5f * distanceRate * y && z > 0.5f * distanceRate * y)
		{ // X-Z PINK
			if (debug)
				Debug.LogError("horisontal plane x-z");
			// A flat horizontal box is viewed from above and below, from as far away as its larger
			// horizontal extent.
			float goodViewDistance = Mathf.Max(x, z);
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRaysForHorisontalPlane(rays, aabbCenter);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}
		else
		{ // cube-like shape... or something we do not see often
			if (debug)
				Debug.LogError("cube-like shape");
			// Anything else is viewed from its largest extent, with rays all around Y.
			float goodViewDistance = Mathf.Max(x, z, y);
			goodViewDistance = Mathf.Max(goodViewDistance, minCameraDistance);

			GetRays360aroundY(rays, aabbCenter);

			if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, goodViewDistance, out pinAndCamera))
				return;
		}

		// Reached only when the chosen branch found neither a good view nor a backup: the pin goes
		// at the center, the camera 10 units toward -X, with isolation on.
		Vector3 fallBackPinPosition = (aabbMax + aabbMin) / 2;
		Vector3 fallBackCameraPos = fallBackPinPosition - new Vector3(10, 0, 0);
		// backup completion - should never be reached
		pinAndCamera = new PinAndCamera
		{
			pinPos = fallBackPinPosition,
			cameraPos = fallBackCameraPos,
			cameraDir = (fallBackPinPosition - fallBackCameraPos).normalized,
			isolate = true
		};
	}

	/// <summary>
	/// Tests the rays in order and returns at the first one that passes. Each ray leaves the box at
	/// its nearest face and steps out by the pin offset. A camera is proposed along the ray at
	/// goodViewDistance, or nearer if an obstacle allows. It must then pass the claustrophobia
	/// check and a raycast back that hits the target. The first proposal that passes the distance
	/// test is kept as an isolated backup.
	/// </summary>
	private static bool RayCastAABBPlanes_3dScene_AndBack(List<Ray> rays, EntityID targetID, List<Plane> aabbPlanes, bool isSmallObject, float pinOffsetFromHitObject, float cameraOffsetFromHitObject, float goodViewDistance, out PinAndCamera pinAndCamera)
	{
		// getBackUpPosition
		Vector3? backUpPinPosition = null;
		Vector3? backUpCameraPos = null;
		Ray? backupAABBRay = null;

		// RayCast 3DScene to AABBPlanes
		int rayIndex = 0;
		Vector3 intersectionPointAABBPlanes, intersecationPointWithObstacle;
		Vector3? cameraPlaneProposal3;
		Ray aabbToObstacle;

		foreach (var ray in rays)
		{
			rayIndex++;
			if (debug)
				Debug.LogWarning($"{rayIndex} ray to cube");

			// The rays start at the box center, so the nearest plane hit is the face the ray
			// leaves through.
			var intersecationWithBox = GetIntersection(ray, aabbPlanes);
			if (intersecationWithBox == null)
				continue;
			intersectionPointAABBPlanes = intersecationWithBox.Value;
			if (debug)
				Debug.DrawLine(ray.origin, intersectionPointAABBPlanes, Color.red, 15f);

			// A point just outside that face; the pin and the outward raycast start here.
			intersecationPointWithObstacle = intersectionPointAABBPlanes + ray.direction * pinOffsetFromHitObject;
			// if the cube is .25 of the claustrafobic distance akready... we do not care 
			aabbToObstacle = new Ray(intersecationPointWithObstacle, intersecationPointWithObstacle - ray.origin);
			// even if we hit nothing because of the selective building or small holes ...
			SceneBuilder.RaycastHitObj distToSceneObstacle;
			bool hitIsFound = SceneBuilder.Instance.Raycast(aabbToObstacle, out distToSceneObstacle, distance: 1e6f, -5, false, true);
			cameraPlaneProposal3 = null;
			if (!hitIsFound)
			{ // to far for a scene hit causing claustrafobic feeling...
				Debug.DrawRay(aabbToObstacle.origin, aabbToObstacle.direction, Color.yellow, 10f);

				// No obstacle outward: the camera goes at the full goodViewDistance.
				cameraPlaneProposal3 = aabbToObstacle.origin + goodViewDistance * aabbToObstacle.direction;
			}
			else
			{
				if (debug)
					Debug.DrawLine(aabbToObstacle.origin, distToSceneObstacle.point, Color.yellow, 10f);

				// For example, with goodViewDistance 10 and an obstacle 9 away, distance is 8.8,
				// which is at least 8.5, so the camera goes at 8.8; an obstacle 8 away gives 7.8
				// and the ray is rejected.
				float distance = (distToSceneObstacle.point - aabbToObstacle.origin).magnitude - cameraOffsetFromHitObject;
				var upperLimitFor15Meter = goodViewDistance * percentDistancePermitted;

				if (distance > upperLimitFor15Meter)
				{ // scene obstacle later than 15 meters
					float goodViewDistance2;
					if (distance > goodViewDistance)
						goodViewDistance2 = goodViewDistance;
					else
						goodViewDistance2 = distance;
					cameraPlaneProposal3 = aabbToObstacle.origin + aabbToObstacle.direction * goodViewDistance2;
				}
			}

			// check if we have some scene obstacle too close to the camera plane proposal
			if (cameraPlaneProposal3 != null)
			{
				// Only the first proposal that passes the distance test is kept, before the
				// claustrophobia and back-raycast checks.
				if (backUpPinPosition == null) // storing ensures that there was at least one sucessful 3D scene raycast
				{ // all the conditions are met... store backUp position
					backUpPinPosition = intersecationPointWithObstacle;
					backUpCameraPos = cameraPlaneProposal3;
					backupAABBRay = ray;
				}

				// Looks from the proposed camera back toward the box.
				Ray cameraToObstacle = new Ray(cameraPlaneProposal3.Value, -aabbToObstacle.direction);

				// camera is in the uprising scene geometry... just search other position
				if (!NotClaustrafobicPosition(cameraToObstacle.origin, cameraToObstacle.direction))
				{
					if (debug)
					{
						aux.SceneHelper.DrawCube(cameraPlaneProposal3.Value, Color.magenta, 0.3f, 0f);
						Debug.LogError("claustrafobic");
					}
					continue;
				}

				SceneBuilder.RaycastHitObj hit;
				bool entityIdHit = RaycastTargetEntityID(cameraToObstacle, targetID, out hit);

				if (entityIdHit)
				{
					if (debug)
						Debug.LogError("good position found");

					// The pin sits between camera and hit, pinOffsetFromHitObject short of the
					// surface.
					var pinPosition = hit.point - pinOffsetFromHitObject * cameraToObstacle.direction;

					if (isSmallObject)
					{
						Vector3 pinPositionUpFrontTheBox = DetermineBestPinBosAroundTheBoxForSmallObject(ray.origin, pinPosition, aabbPlanes, cameraToObstacle.origin);

						pinAndCamera = new PinAndCamera
						{
							pinPos = pinPositionUpFrontTheBox,
							cameraPos = cameraToObstacle.origin,
							cameraDir = cameraToObstacle.direction,
							isolate = false
						};
					}
					else
					{
						pinAndCamera = new PinAndCamera
						{
							pinPos = pinPosition,
							cameraPos = cameraToObstacle.origin,
							cameraDir = cameraToObstacle.direction,
							isolate = false
						};
					}
					if (debug)
					{
						aux.SceneHelper.DrawCube(pinAndCamera.cameraPos, Color.green, 0.3f, 0f);
						Debug.DrawLine(pinAndCamera.cameraPos, pinAndCamera.pinPos, Color.green, 10f);
					}
					return true;
				}
				else
				{
					if (debug)
					{
						aux.SceneHelper.DrawCube(cameraPlaneProposal3.Value, Color.white, 0.3f, 0f);
						Debug.LogError("not casted back to entity");
					}
				}
			}
			else
			{
				if (debug)
				{
					aux.SceneHelper.DrawCube(distToSceneObstacle.point, Color.red, 0.3f, 0f);
					Debug.LogError("scene hit to close");
				}
			}
		}

		// No ray saw the target: the view from the first distance-valid proposal is used with
		// isolation, aimed straight at the pin.
		if (backUpPinPosition != null && backUpCameraPos != null && backupAABBRay != null)
		{
			// Despite its name, this holds the backup pin position, which is moved aside for small
			// objects.
			var forceIsolationForThisView = backUpPinPosition.Value;
			if (isSmallObject)
				forceIsolationForThisView = DetermineBestPinBosAroundTheBoxForSmallObject(backupAABBRay.Value.origin, forceIsolationForThisView, aabbPlanes, backUpCameraPos.Value);

			pinAndCamera = new PinAndCamera
			{
				pinPos = forceIsolationForThisView,
				cameraPos = backUpCameraPos.Value,
				cameraDir = (forceIsolationForThisView - backUpCameraPos.Value).normalized,
				isolate = true
			};
			return true;
		}
		else
		{
			pinAndCamera = default;
			return false;
		}
	}

	/// <summary>
	/// Called with the box center as the first argument. It builds the view direction from the
	/// camera to the center, casts from the center to the box faces along that direction's up
	/// vector and the SceneBinding.FindRight vector, then moves the pin past whichever face is
	/// nearer, by that distance plus smallObjectPinSideOffset.
	/// </summary>
	private static Vector3 DetermineBestPinBosAroundTheBoxForSmallObject(Vector3 aabbCenter, Vector3 pinPositionUpFrontTheBox, List<Plane> aabbPlanes, Vector3 cameraPos)
	{
		Vector3 pinPositionUpFrontTheboxSuggestedField = (aabbCenter - cameraPos).normalized;
		Vector3 pinPositionUpFrontTheboxSuggestedField_up = AdvancedCamera.CalculateUp(pinPositionUpFrontTheboxSuggestedField);
		Vector3 pinPositionUpFrontTheboxSuggestedField_right = SceneBinding.FindRight(pinPositionUpFrontTheboxSuggestedField);

		Ray rayUp = new Ray(aabbCenter, pinPositionUpFrontTheboxSuggestedField_up);
		Ray rayRight /*Left!!! */= new Ray(aabbCenter, pinPositionUpFrontTheboxSuggestedField_right);
		Vector3? interesectionTop = GetIntersection(rayUp, aabbPlanes);
		Vector3? interesectionBottom = GetIntersection(rayRight, aabbPlanes);

		Vector3 finalPinPosition;
		if (interesectionTop != null && interesectionBottom != null)
		{
			float distanceAbove = (aabbCenter - interesectionTop.Value).magnitude;
			float distanceRight = (aabbCenter - interesectionBottom.Value).magnitude; //in left raycast
			// The nearer face is chosen so that the pin moves the smaller distance.
			if (distanceAbove < distanceRight)
			{
				if (debug)
					Debug.LogWarning("put pin on top or bottom");

				finalPinPosition = PositionOneSideOrTheOther(pinPositionUpFrontTheBox, cameraPos, rayUp.direction, distanceAbove + smallObjectPinSideOffset);
			}
			else
			{
				if (debug)
					Debug.LogWarning("put pin to the right or left");

				finalPinPosition = PositionOneSideOrTheOther(pinPositionUpFrontTheBox, cameraPos, rayRight.direction, distanceRight + smallObjectPinSideOffset);
			}
		}
		else
		{
			// If either ray misses every box plane, the pin stays where it was.
			finalPinPosition = pinPositionUpFrontTheBox;
		}
		return finalPinPosition;
	}

	private static Vector3 PositionOneSideOrTheOther(Vector3 pinPositionUpFrontTheBox, Vector3 cameraPos, Vector3 direction, float distanceToMove)
	{
		Vector3 pinPositionAfterMoveOnZ;
		// Tries the positive side first. When the camera's sight line to that point is blocked
		// within the hit-to-point distance, the opposite side is used without a further test.
		var proposed = pinPositionUpFrontTheBox + direction * distanceToMove;
		Ray testRay = new Ray(cameraPos, proposed - cameraPos);
		SceneBuilder.RaycastHitObj hit;
		bool test = SceneBuilder.Instance.Raycast(testRay, out hit, distance: 1e6f, -5, false, true);
		if (test && hit.distance <= (hit.point - proposed).magnitude)
		{
			pinPositionAfterMoveOnZ = pinPositionUpFrontTheBox - direction * distanceToMove;
		}
		else
		{
			pinPositionAfterMoveOnZ = proposed;
		}

		return pinPositionAfterMoveOnZ;
	}

	private static bool NotClaustrafobicPosition(Vector3 cameraPoint, Vector3 forward)
	{
		clausrtafobicRays.Clear();
		// Samples clearance around the camera's forward direction with cone rays from
		// SceneBinding.AddRaysInCone.
		SceneBinding.AddRaysInCone(clausrtafobicRays, cameraPoint, forward.normalized, 4, 60f);
		float distance = 0;
		int raysCount = clausrtafobicRays.Count;
		foreach (var ray in clausrtafobicRays)
		{
			SceneBuilder.RaycastHitObj hit;
			bool result = SceneBuilder.Instance.Raycast(ray, out hit, distance: 1e6f, -5, false, true);
			if (result)
			{
				if (debug)
					Debug.DrawLine(ray.origin, hit.point, Color.yellow, 5f);
				distance += hit.distance;
			}
			else
			{
				distance += claustrafobicDistanceIfNoHit;
				if (debug)
					Debug.DrawRay(ray.origin, ray.direction, Color.green, 5f);
			}
		}
		// This gives the mean clearance. For example, hits at 2 and 2 plus two misses give
		// (2+2+6+6)/4 = 4, which is above 3, so the position passes; with no rays, 0/0 is NaN and
		// the check fails.
		distance /= raysCount;
		return distance > claustrafobicThreshold;
	}

	/// <summary>
	/// Returns the nearest point where the ray meets one of the planes, or null when it meets none.
	/// </summary>
	private static Vector3? GetIntersection(Ray ray, List<Plane> aabbPlanes)
	{
		Vector3? intersecctionPoint = null;
		float? minDistance = null;
		foreach (Plane plane in aabbPlanes)
		{
			float distance;
			if (plane.Raycast(ray, out distance))
			{
				// Keeps the smaller distance; on a tie the earlier plane wins.
				if (minDistance != null && minDistance <= distance)
					continue;

				minDistance = distance;
				intersecctionPoint = ray.origin + distance * ray.direction;
			}
		}
		return intersecctionPoint;
	}

	private static void GetCubePlanes(List<Plane> aabbPlanes, Vector3 aabbMin, Vector3 aabbMax)
	{
		// Unity's Plane(normal, point): the min corner carries the three negative-axis faces and
		// the max corner the three positive ones.
		aabbPlanes.Clear();

		// uses center + normal
		aabbPlanes.Add(new Plane(new Vector3(-1, 0, 0), aabbMin));
		aabbPlanes.Add(new Plane(new Vector3(0, -1, 0), aabbMin));
		aabbPlanes.Add(new Plane(new Vector3(0, 0, -1), aabbMin));

		aabbPlanes.Add(new Plane(new Vector3(1, 0, 0), aabbMax));
		aabbPlanes.Add(new Plane(new Vector3(0, 1, 0), aabbMax));
		aabbPlanes.Add(new Plane(new Vector3(0, 0, 1), aabbMax));
	}

	private static bool RaycastTargetEntityID(Ray ray, EntityID targetID, out SceneBuilder.RaycastHitObj hit)
	{
		hit = default;

		SceneBuilder bb = SceneBuilder.Instance;
		SceneBuilder.ITreeModel tm = bb?.TreeModel;

		if (bb == null || tm == null)
			return false;

		// The hit is first mapped to an entity at the user's current selection resolution.
		SelectionResolver.SelectionResolutionType resolutionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;

		bool result = bb.Raycast(ray, out hit, distance: 1e6f, -5, false, true);
		if (result)
		{
			var obj = hit.obj as SceneBuilder.Obj;
			if (obj != null)
			{
				var entId = tm.EntityIDbyObj(obj, resolutionType);

				if (!entId.IsEmpty && entId.Equals(targetID))
				{
					if (debug)
						Debug.DrawLine(ray.origin, hit.point, Color.green, 5f);
					return true;
				}
				else
				{
					// same resolution type in RTL and non RTL
					entId = tm.EntityIDbyObj(obj, SelectionResolver.SelectionResolutionType.Geometry);
					if (!entId.IsEmpty)
					{
						if (entId.Equals(targetID))
						{
							if (debug)
								Debug.DrawLine(ray.origin, hit.point, Color.green, 5f);
							return true;
						}

						// anchester traversal
						var path = tm.GetPath(entId);
						if (path != null && path.Contains(targetID))
						{
							if (debug)
								Debug.DrawLine(ray.origin, hit.point, Color.green, 5f);
							return true;
						}
					}
				}
			}
		}

		if (debug)
			Debug.DrawLine(ray.origin, hit.point, Color.grey, 5f);
		return false;
	}

	private static List<Ray> GetRaysForHorisontalPlane(List<Ray> rays, Vector3 aabbCenter)
	{
		rays.Clear();

		const float yAxeDirection = 1f;
		Vector3 axisVector = new Vector3(0, yAxeDirection, 0);

		// One cone of rays pointing up and one pointing down from the box center.
		SceneBinding.AddRaysInCone(rays, aabbCenter, axisVector, 3, 60f);
		SceneBinding.AddRaysInCone(rays, aabbCenter, -axisVector, 3, 60f);
		return rays;
	}

	private static void GetRaysFromAllSides(List<Ray> rays, Vector3 aabbCenter, Vector3 viewVector, Vector3 viewVector2)
	{
		rays.Clear();

		// The order matters, because the caller takes the first ray that passes: the straight main
		// view is tried first, then its cone, then the opposite side, and then the cones around
		// the second view vector.
		rays.Add(new Ray(aabbCenter, viewVector));
		SceneBinding.AddRaysInCone(rays, aabbCenter, viewVector, 3, 60f, 15f);

		rays.Add(new Ray(aabbCenter, -viewVector));
		SceneBinding.AddRaysInCone(rays, aabbCenter, -viewVector, 3, 60f, 15f);

		SceneBinding.AddRaysInCone(rays, aabbCenter, viewVector2, 4, 60f, 135f);

		SceneBinding.AddRaysInCone(rays, aabbCenter, -viewVector2, 4, 60f, 135f);
	}

	private static void GetRays360aroundY(List<Ray> rays, Vector3 aabbCenter)
	{
		rays.Clear();

		// Three cone calls around the world up axis, all starting at the box center.
		SceneBinding.AddRaysInCone(rays, aabbCenter, Vector3.up, 4, 180f, 15f);
		SceneBinding.AddRaysInCone(rays, aabbCenter, Vector3.up, 3, 120f, 50f);
		SceneBinding.AddRaysInCone(rays, aabbCenter, Vector3.up, 3, 240f, -50f);
	}

}
