/*
 * Drives per-frame scene display. Update copies camera, clipping and change flags into env under
 * env.Lock, raises env.revision and wakes the streaming thread when something changed, runs queued
 * load and unload works within a time budget, then calls renderUpdate. renderUpdate decides how
 * many loaded render-list entries to draw and advances a screenshot state machine (None, Interval,
 * Request, ExistInterval, Exist). renderMakeScreenshot fills backupTexture while a Request is
 * pending. renderScene then draws that many entries with DrawMesh, choosing materials from
 * visible_color flags, and draws nothing while a screenshot is being shown.
 */
using ralveto;                      // vectors/matrices etc.
using System;
using aux;                      //MonoBehaviourLocalized
using System.Collections.Generic;       //List
using amazon.lib;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// Walks renderList in order. Entries that hit a continue are not counted; every other entry
	/// increments n_obj, and drawing stops once n_obj reaches update.FragmentsCount unless
	/// isRenderAll is nonzero.
	/// </summary>
	public void renderScene( UnityEngine.Camera renderCamera, UnityEngine.Camera depthCamera )
	{
		#region debug_culling
		// RenderImage returns the backup texture in exactly these ExistOrInterval states, so live
		// drawing is skipped then unless VR is forced.
		if( screenShot.ExistOrInterval && ! VRManager.VRForced )
		{
			return;
		}

		bool isCulling = IsCullingOn;
		#endregion


		var update = this.update;

		int _update_FragmentsCount = update.FragmentsCount;

		if( _update_FragmentsCount > 0 )
		{
			float pointSizeMin = renderCamera.orthographic ? SettingsService.Instance.CurrentSettings.CloudPointSiseForOrthographic : SettingsService.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
            // A zero point-size setting is replaced by 0.1 so point clouds stay visible.
            if( pointSizeMin == 0 ) pointSizeMin = 0.1f;

			var renderList = this.renderList;

			int n = renderList.Items.Count;

			int n_obj = 0;
			int combCount = 0;
			int pointCloundCount = 0;

			for( int i = 0; i < n; i++ )
			{
				var pointF = renderList.Items[ i ];

				ObjRegularAccess objAccessRegular;
				ObjPointCloudAccess objAccessPointCloud;
				this.GetObjAccess( pointF.objId, out objAccessRegular, out objAccessPointCloud );

				if( objAccessRegular.IsValid )
				{
                    if( ! objAccessRegular.instanceCadPart.AccessibleDraw )
                    {
                        continue;
                    }

					var objConstant = objAccessRegular.Const;

					var cadPartRegular = objAccessRegular.instanceCadPart.cadPart;
					// The displayed fragment is taken from ofragments at the object's
					// ofragment_index plus the entry's fragment_offset; null slots are skipped.
					var fragment = objAccessRegular.instanceCadPart.ofragments[ objConstant.ofragment_index +  pointF.fragment_offset];
					if(fragment == null) continue;

					int visible_color = pointF.visible_color;
					// object is hidden
					if( VisibleColor.Hide( visible_color ) )
						continue;

					#region initiate material and matrix
					MaterialMem materialMem = null;
					UnityEngine.Matrix4x4 matrix = UnityEngine.Matrix4x4.identity;

					// An unloaded combined fragment falls back to the original FragmentMem at
					// fragment_index plus offset, with its own material and the instance matrix
					// times the object matrix. A loaded combine keeps the identity matrix and adds
					// items minus one to combCount; for example, a combine of 5 items adds 4.
					if( fragment is FragmentCombine )
					{
						if( ! fragment.IsLoaded )	// instead of combined fragment display its original fragment geometry
						{
							var fragmentMem = cadPartRegular.fragments[ objConstant.fragment_index + pointF.fragment_offset] as FragmentMem;

                            if( !fragmentMem.IsLoaded )
                            {
                                continue;
                            }

							materialMem = cadPartRegular.materials[ fragmentMem.MaterialIndex ];

							var objectMem = cadPartRegular.getObject( objAccessRegular.indxObj );
							matrix = objAccessRegular.instanceCadPart.matrix * objectMem.matrix;
							fragment = fragmentMem;
						}
						else
						{
							var fragmentCombine = fragment as FragmentCombine;
							materialMem = fragmentCombine.materialMem;
							combCount = combCount + (fragmentCombine.items.Count - 1);
						}
					}
					else
					{
                        if( ! fragment.IsLoaded )
                        {
                            continue;
                        }

						var fragmentMem = fragment as FragmentMem;
						materialMem = cadPartRegular.materials[ fragmentMem.MaterialIndex ];

						var objectMem = cadPartRegular.getObject( objAccessRegular.indxObj );
						matrix = objAccessRegular.instanceCadPart.matrix * objectMem.matrix;
					}

					#endregion initiate material and matrix
					#region obtain _material from material and visible_color (see VisibleColor of Visualization.cs)


					bool writeDepth = false;
					UnityEngine.Material _material;
					// Clash flags take precedence over selection and transparency. Only a selected
					// opaque clash sets writeDepth.
					if( VisibleColor.Clash( visible_color ) )
					{
						if( VisibleColor.ClashOpaque( visible_color ) )
						{
							if( VisibleColor.Selected( visible_color ) )
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.ClashOpaque_select );
								writeDepth = true;
							}
							else
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.ClashOpaque ); 
							}
						}
						else
						{
							if( VisibleColor.Selected( visible_color ) )
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.ClashTransparent_select );
							}
							else
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.ClashTransparent ); 
							}
						}
					}
					else
					{
						if( VisibleColor.Selected( visible_color ) )
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Selected );
						}
						else if( VisibleColor.Transparent( visible_color ) )
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Alphablend );
						}
						else
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Normal );
						}
					}

					#endregion
					#region initial small detail culling
					UnityEngine.Mesh _mesh = fragment.mesh;
					// Only triangle meshes count as culling candidates; line or point topologies
					// never cast or receive shadows and are never sent to the depth camera.
					bool culling = _mesh.GetTopology(0) == UnityEngine.MeshTopology.Triangles;
					#endregion

					#region small_detail_reverse_culling
					bool small_detail_reverse_culling = false;
					var fog_factor = this.transparencyFactor;
					// Billboard materials turn shadows off and use a fog factor of 1 instead of
					// transparencyFactor.
					if( materialMem.shaderType == ShaderType.Billboard || materialMem.shaderType == ShaderType.Billboard16 )
					{
						small_detail_reverse_culling = true;

						fog_factor = 1;
					}


					var materialPropertyBlock = GetMaterialPropertyBlock( visible_color, fog_factor );
					#endregion

					// The last two arguments are castShadows and receiveShadows. A triangle mesh
					// with a normal shader passes true,true; a billboard or non-triangle mesh
					// passes false,false.
					UnityEngine.Graphics.DrawMesh( _mesh, matrix, _material, 0, renderCamera, 0, materialPropertyBlock, ! small_detail_reverse_culling & culling, ! small_detail_reverse_culling & culling );

					#region write depth attachment for ClashOpaque (in depth shader write value 1.0 into depth buffer)
					// Draws the same mesh a second time with the WriteDepth material, for selected
					// opaque clashes only.
					if( writeDepth )
					{
						UnityEngine.Material _materialWriteDepth = MaterialBuilder.Instance.GetCommon( ShaderType.WriteDepth );
						UnityEngine.Graphics.DrawMesh( _mesh, matrix, _materialWriteDepth, 0, renderCamera );
					}
					#endregion

					#region draw depth for camera with depth rendering of mesh
					// The depth camera receives only triangle meshes, with the same material and
					// property block; here the shadow flags depend only on the billboard test.
					if( depthCamera != null & culling ) // only meshes are for ShadowMap
					{
						UnityEngine.Graphics.DrawMesh( _mesh,
                            matrix,
                            _material,
                            0,
                            depthCamera,
                            0,
                            materialPropertyBlock,
                            !small_detail_reverse_culling,
                            !small_detail_reverse_culling
                        );
					}
					#endregion
				}
				else if( objAccessPointCloud.IsValid )
				{
                    // For point clouds, the fragment comes from indxFragment and only the instance
                    // matrix is applied. The instance's color is used unless the entry's own color
                    // carries a clash flag.
                    if( ! objAccessPointCloud.instanceCadPart.AccessibleDraw )
                    {
                        continue;
                    }

					var cadPart = objAccessPointCloud.instanceCadPart.cadPart;

                    var fragment = cadPart.fragments[objAccessPointCloud.indxFragment];
                    if( ! fragment.IsLoaded )
                    {
                        continue;
                    }

					UnityEngine.Matrix4x4 _matrix = objAccessPointCloud.instanceCadPart.matrix;

					var visible_colorCLoud = objAccessPointCloud.instanceCadPart.visible_color;
					var visible_color = objAccessPointCloud.visible_color;

					

					if( VisibleColor.Clash(visible_color) ) visible_colorCLoud = visible_color;

					var materialPropertyBlockCloud = GetMaterialPropertyBlock( visible_colorCLoud, transpFactor: 1.0f );

                    UnityEngine.Mesh _mesh = fragment.mesh;

					// Non-clash point clouds always take their material from the part's first
					// material slot.
					MaterialMem materialMem = cadPart.materials[0];
					UnityEngine.Material _material;
					if( VisibleColor.Clash( visible_colorCLoud ) )
					{
						if( VisibleColor.ClashOpaque( visible_colorCLoud ) )
						{
							if( VisibleColor.Selected( visible_colorCLoud ) )
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.PointCloudClashOpaque_select );
							}
							else
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.PointCloudClashOpaque ); 
							}
						}
						else
						{
							if( VisibleColor.Selected( visible_colorCLoud ) )
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.PointCloudClashTransparent_select );
							}
							else
							{
								_material = MaterialBuilder.Instance.GetCommon( ShaderType.PointCloudClashTransparent ); 
							}
						}
					}
					else
					{
						if( VisibleColor.Selected( visible_colorCLoud ) )
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Selected );
						}
						else if( VisibleColor.Transparent( visible_colorCLoud ) )
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Alphablend );
						}
						else
						{
							_material = materialMem.Instance( MaterialBuilder.ShaderCategory.Normal );
						}
					}

					// The point size is set on the material itself, not on the per-draw property
					// block, and point clouds never cast or receive shadows.
					_material.SetFloat( "_PointSize", pointSizeMin );

					UnityEngine.Graphics.DrawMesh( _mesh,
                        _matrix,
                        _material,
                        0,
                        renderCamera,
                        0,
                        materialPropertyBlockCloud,
                        false,
                        false
                    );
				}

				n_obj++;

				// With FragmentsCount 100 and 500 list entries, only the first 100 counted entries
				// are drawn.
				if( isRenderAll == 0 )
				{
					if( n_obj >= _update_FragmentsCount ) 
					{
						break;
					}
				}
			}

			if( n_obj > 0 )
			{
				// Statistics count combined items: 80 counted entries with combCount 20 give
				// FargmentsRendered 100 and Combined 1.25. The check on n_obj avoids dividing by
				// zero.
				update.FargmentsRendered = n_obj + combCount;
				update.Combined = ( ( n_obj + combCount ) / (float)n_obj );
				update.PointCloudCount = pointCloundCount;
			}



		}
	}

	/// <summary>
	/// A static entry point that does nothing when no builder instance exists.
	/// </summary>
	public static void RefreshRender(bool force_tree_traverse = false)
	{
		var sb = Instance;
		if(sb != null)
		{
			sb.renderDisableScreenshotRequest(force_tree_traverse);
		}
	}

	public bool IsScreenShotExist()
	{
		return screenShot.state == ScreenShot.State.Exist;
	}

	public bool ScreenShotTop
	{
		get
		{
			return screenShot.Top;
		}
		// Enabling top mode is ignored under forced VR. Disabling it wakes the streaming thread so
		// normal updates resume.
		set
		{
			if(value && VRManager.VRForced)
				return; 

			screenShot.Top = value;
			if( ! screenShot.Top )
			{
				thread.wakeup();
			}
		}
	}

	/// <summary>
	/// Acts only in the Request state. On success it moves to Exist when every requested object was
	/// drawn or top mode is on; otherwise it moves to ExistInterval and starts the timer that
	/// renderUpdate uses for the next step. On failure it moves to None.
	/// </summary>
	public void renderMakeScreenshot()
	{
		if( VRManager.VRForced )
			return;

		if( screenShot.state != ScreenShot.State.Request )
		{
			return;
		}

		#region remove render texture if screen resolution has been changed
		// The cached texture is released whenever its size or anti-aliasing no longer match the
		// current 3D view, then recreated below with a 24-bit depth buffer and at least 1 sample.
		if( screenShot.backupTexture != null
			&& (
				screenShot.backupTexture.width != UnityHelpers.Width3d
				|| screenShot.backupTexture.height != UnityHelpers.Height3d
				|| screenShot.backupTexture.antiAliasing != UnityEngine.QualitySettings.antiAliasing
			)
		)
		{
			TextureHelper.ReleaseRenderTexture( screenShot.backupTexture );
			screenShot.backupTexture = null;
		}
		#endregion
		#region create render texture when necessary
		if( screenShot.backupTexture == null )
			screenShot.backupTexture = TextureHelper.GetRenderTexture(
				"SceneBuilder screenshot backup",
				true,
				UnityHelpers.Width3d,
				UnityHelpers.Height3d,
				24, 
			UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.Default,
			Math.Max( 1, UnityEngine.QualitySettings.antiAliasing )
			);
		#endregion

		if( Singleton<ScreenshotMaker>.Instance.RenderToTarget( screenShot.backupTexture ) )
		{
			if( screenShot.RequestObjectsAll == screenShot.RequestObjects || screenShot.Top)
			{
				screenShot.state = ScreenShot.State.Exist;
			}
			else
			{
				screenShot.IntervalStart = Environment.TickCount;
				screenShot.state = ScreenShot.State.ExistInterval;
			}
		}
		else
		{
			if( screenShot.state != ScreenShot.State.None )
				screenShot.state = ScreenShot.State.None;
		}

		screenShot.UpdatePostEffectsByScreenShotState();
	}

	/// <summary>
	/// Does nothing in top mode. Otherwise it drops any screenshot and wakes the thread;
	/// force_tree_traverse also raises env.revision, the same signal Update gives on any camera or
	/// visibility change.
	/// </summary>
	public void renderDisableScreenshotRequest(bool force_tree_traverse = false)
	{
		if( screenShot.Top ) 
			return;

		if( screenShot.state != ScreenShot.State.None )
		{

			screenShot.state = ScreenShot.State.None;
		}

		if( force_tree_traverse )
		{
			env.revision++;
		}

		thread.wakeup();

		screenShot.UpdatePostEffectsByScreenShotState();
	}

	/// <summary>
	/// Unlike renderDisableScreenshotRequest, this also releases the texture and clears top mode,
	/// so it takes effect even in top mode.
	/// </summary>
	private void renderDeleteScreenshot()
	{
		if( screenShot.backupTexture != null )
		{
			TextureHelper.ReleaseRenderTexture( screenShot.backupTexture );
			screenShot.backupTexture = null;
		}
		screenShot.Top = false;

		if( screenShot.state != ScreenShot.State.None )
		{
			screenShot.state = ScreenShot.State.None;
		}

		screenShot.UpdatePostEffectsByScreenShotState();
	}

	public UnityEngine.RenderTexture RenderImage
	{
		get
		{
			return true == screenShot.ExistOrInterval
					? screenShot.backupTexture
					: null;
		}
	}

	/// <summary>
	/// willBeAvaliable reads the property back, so it is false under forced VR, where the setter
	/// ignores the request.
	/// </summary>
	public void MakeScreenshotTop(out bool willBeAvaliable)
	{
		ScreenShotTop = true;
		willBeAvaliable = ScreenShotTop;
	}
	public void ClearScreenShotTop()
	{
		ScreenShotTop = false;
	}

	/// <summary>
	/// Returns true while the thread is awake, stepping or loading, while any load queue or work is
	/// pending, or while the render list has unloaded entries. Once all of these are idle, it
	/// returns true only while the screenshot state is None.
	/// </summary>
	public bool SceneStreamingInProgress
	{
		get
		{
			if( thread.threadWakeuped || thread.threadStepActive || thread.threadLoadingBusy )
				return true;

			if( thread.LoadingList?.Count > 0 )
				return true;

			if( thread.LoadList?.Count > 0 )
				return true;

			if( worksList.Count > 0 || renderList._NotLoadedCount != 0 )
				return true;

			return screenShot.state == ScreenShot.State.None;
		}
	}

	public void Update()
	{
		UnityEngine.Camera mainCamera = getMainCamera();

		// With the main camera disabled, only unload works run, for up to 10 ticks. IgnorePrevTick
		// then makes the next active frame skip DoTimerTick.
		if( update.checkCameraEnable && ! VRManager.VRForced && ! mainCamera.enabled && ! IsAviMode )
		{
			update.IgnorePrevTick = true;
			if( worksList != null )
			{
				execWorks( 10, true );
			}
			return;
		}

		bool cameraDisabled = ! mainCamera.enabled;

		if( ! update.IgnorePrevTick )
		{
			update.DoTimerTick();
		}
		update.IgnorePrevTick = false;

		int startTick = Environment.TickCount;

		if( worksList == null )
			return;

		if( TreeModel != null )
		{
			( TreeModel as TreeModelScene ).UpdateVisualSelected();
		}

		// All env fields below are written under env.Lock, so code that takes the same lock sees
		// them as one consistent set.
		lock( env.Lock )
		{
			bool changed = false;

			// The camera is enabled only while its properties are read, and is disabled again
			// further down.
			if( cameraDisabled )
				mainCamera.enabled = true;

			#region camera transform
			// Motion is measured against the last recorded pose, not the previous frame. Slow
			// drift therefore builds up until it passes 0.1 units or 0.001 degrees per Euler
			// angle. The first still frame records the tick used later to raise the work budget.
			if( UnityEngine.Vector3.Distance( env.CameraLastPosition, cameraTransform.position ) < 0.1f
				&& UnityEngine.Vector3.Distance( env.CameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles ) < 0.001f )
			{
				if( env.CameraTransformChanged )
				{
					env.CameraTransformNotChangedStartTick = Environment.TickCount;
				}
				env.CameraTransformChanged = false;
			}
			else
			{
				env.CameraTransformChanged = true;
				env.CameraLastPosition = cameraTransform.position;
				env.CameraLastRotation = cameraTransform.rotation;
				changed = true;
			}
			#endregion

			env.CameraPos = cameraTransform.position;
			env.CameraOrtho = getMainCamera().orthographic;
			env.LimitPriority = computeLimitPriority( getMainCamera() );
			env.NearClipPlane = getMainCamera().nearClipPlane;
			env.FarClipPlane = getMainCamera().farClipPlane;

			if( Sun.shadows == UnityEngine.LightShadows.None )
			{
				env.ShadowClipPlane = 0f;
			}
			else
			{
				env.ShadowClipPlane = UnityEngine.QualitySettings.shadowDistance;
			}

			#region frustum planes
			UnityEngine.Plane[] previousPlanes = env.FrustumPlanes;
			env.FrustumPlanes = UnityEngine.GeometryUtility.CalculateFrustumPlanes( getMainCamera() );

			// Frustum planes are compared only when the pose did not change; a missing previous
			// array counts as a change.
			if( ! changed )
			{
				bool planesChanged = previousPlanes == null;
				if( ! planesChanged )
				{
					for( int i = 0; i < env.FrustumPlanes.Length; i++ )
					{
						if( ! previousPlanes[ i ].Equals( env.FrustumPlanes[ i ] ) )
						{
							planesChanged = true;
							break;
						}
					}
				}

				if( planesChanged )
					changed = true;
			}
			#endregion

			#region clipping planes
			// Negating both the normal and the distance describes the same plane facing the other
			// way. FrustumPlanesClip points at the six-plane box array, at the single-plane array,
			// or at null when section clipping is off.
			if( Clipping && IsSectionClipping )
			{
				if( IsClippingCube )
				{
					env.FrustumPlanesClip = env.FrustumPlanesClip6;
					var boxPlanes = clippingBoxPlanes;
					for( int i = 0; i < 6; i++ )
					{
						UnityEngine.Plane plane = boxPlanes[ i ];
						plane.normal.Normalize();
						plane.normal = -plane.normal;
						plane.distance = -plane.distance;
						env.FrustumPlanesClip6[ i ] = plane;
					}
				}
				else
				{
					env.FrustumPlanesClip = env.FrustumPlanesClip1;
					UnityEngine.Plane plane = ClippingPlane;
					plane.normal.Normalize();
					plane.normal = -plane.normal;
					plane.distance = -plane.distance;
					env.FrustumPlanesClip1[ 0 ] = plane;
				}
			}
			else
			{
				env.FrustumPlanesClip = null;
			}
			#endregion

			env.RenderAll = Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive || Singleton<SublimeViewerBridge>.Instance.IsActive;
			env.BoxPlanes = GenerateBoxPlanesAroundPoint( env.CameraPos, env.FarClipPlane );

			if( cameraDisabled )
				mainCamera.enabled = false;

			// Each one-shot flag is cleared as it is consumed, so a change triggers only one
			// revision.
			if( env.ClippingModeChanged )
			{
				env.ClippingModeChanged = false;
				changed = true;
			}

			if( env.visibleChanged )
			{
				env.visibleChanged = false;
				changed = true;
			}

			if( env.loadUnloadCounter != loadUnloadCounter )
			{
				env.loadUnloadCounter = loadUnloadCounter;
				changed = true;
			}

			// However many causes were found, the revision is raised and the thread woken only
			// once per frame.
			if( changed )
			{
				env.revision++;
				thread.wakeup();
			}
		}

		// The budget is 10 ticks normally and 100 once a perspective camera has stayed still for
		// more than 500.
		int maxTicks = 10;
		if( ! env.CameraOrtho && ! env.CameraTransformChanged && DeltaTicks( Environment.TickCount, env.CameraTransformNotChangedStartTick ) > 500 )
		{
			maxTicks = 100;
		}

		execWorks( maxTicks, false );

		strategyCheckAppMem( true );

		// Ticks from Environment.TickCount are milliseconds, so multiplying by 0.001 stores
		// seconds.
		update.workDeltaTime = DeltaTicks( Environment.TickCount, startTick ) * 0.001f;

		if( mainCamera.enabled || VRManager.VRForced || IsAviMode )
		{
			renderUpdate();
		}
	}

	/// <summary>
	/// Works are taken from the head of worksList until the tick budget runs out. A default work
	/// with a null cadPart means the queue is empty. In unload-only or low-memory mode, the loop
	/// stops at the first work that is not unloading and leaves it queued, because First() is
	/// called only after these checks.
	/// </summary>
	private void execWorks( int maxTicks, bool onlyUnload )
	{
		int startTick = Environment.TickCount;

		while( DeltaTicks( Environment.TickCount, startTick ) <= maxTicks )
		{
			FragmentLoad work = default( FragmentLoad );
			CadPart cadPart = null;
			Fragment fragment = null;

			lock( worksList )
			{
				work = worksList.Peek();
				if( work.cadPart == null )
					break;

				cadPart = work.cadPart;
				fragment = work.fragment;

				if( onlyUnload || strategy.LowMemoryWarning_activated || strategy.MemCurGtMax )
				{
					if( ! fragment.IsUnloadingMeshOrMaterial( cadPart ) )
						break;
				}

				worksList.First();
			}

			// A fragment still loading on the thread is appended to LoadingList under that list's
			// lock; otherwise _LoadedCount is set to -1. Either way, LoadListEvent is signalled.
			if( fragment.IsLoadingMain )
			{
				update.FragmentsChanged = true;

				fragment.Update( cadPart );

				if( fragment.IsLoadingThread )
				{
					lock( thread.LoadingList )
					{
						thread.LoadingList.AddLast( work );
					}
				}
				else
				{
					renderList._LoadedCount = -1;
				}

				thread.LoadListEvent.Set();
			}

			if( fragment.IsUnloadingMeshOrMaterial( cadPart ) )
			{
				fragment.Update( cadPart );

				// A combined fragment that ends fully unloaded is freed after its update.
				if( fragment.IsNotLoaded && fragment is FragmentCombine )
				{
					fragmentCombine_Free( fragment as FragmentCombine );
				}

				renderList._LoadedCount = -1;
				thread.LoadListEvent.Set();
			}
		}

		// The counter advances once per call, not once per executed work.
		workExecCounter++;
	}

	/// <summary>
	/// An early return when isRenderAll is nonzero leaves FragmentsCount and FragmentsChanged
	/// untouched.
	/// </summary>
	private void renderUpdate()
	{
		renderList.MainFromBuf();

		if( isRenderAll != 0 )
			return;

		int count = renderList.LoadedCount();

		// In top mode a screenshot is requested at once from None, Interval or ExistInterval, and
		// the current count is kept while a request is pending or a screenshot exists.
		if( screenShot.Top )
		{
			switch( screenShot.state )
			{
				case ScreenShot.State.None:
					count = update.FragmentsCompute( count );
					update.FragmentsSave();
					screenShot.state = ScreenShot.State.Request;
					Scene.vimRoot.renderScreenShotRequest();
					break;

				case ScreenShot.State.Interval:
				case ScreenShot.State.ExistInterval:
					count = update.FragmentsCount;
					screenShot.state = ScreenShot.State.Request;
					Scene.vimRoot.renderScreenShotRequest();
					break;

				case ScreenShot.State.Request:
				case ScreenShot.State.Exist:
					count = update.FragmentsCount;
					break;
			}
		}
		else if( update.FragmentsCount > 0 )
		{
			switch( screenShot.state )
			{
				// Any camera motion, fragment change, memory pressure or pending load keeps the
				// state at None; only a quiet frame saves the counts and starts the interval
				// timer.
				case ScreenShot.State.None:
					if( IsAviMode )
						break;

					count = update.FragmentsCompute( count );

					if( env.CameraTransformChanged || update.FragmentsChanged || strategy.MemCurGtMax || thread.LoadList.Count != 0 )
						break;

					screenShot.Interval = Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval;
					update.FragmentsSave();
					screenShot.IntervalStart = Environment.TickCount;
					screenShot.state = ScreenShot.State.Interval;
					break;

				case ScreenShot.State.Interval:
					if( env.CameraTransformChanged || update.FragmentsChanged || strategy.MemCurGtMax || thread.LoadList.Count > 0 )
					{
						update.FragmentsRestore();
						count = update.FragmentsCompute( count );
						screenShot.state = ScreenShot.State.None;
					}
					else if( DeltaTicks( Environment.TickCount, screenShot.IntervalStart ) > screenShot.Interval )
					{
						// The outer check guarantees FragmentsCount is above 0 here. With count
						// 1000 and FragmentsCount 300, steps is 3 and each step is 333, so
						// requests grow 333, 666, 999, then clamp to 1000.
						int steps = count / update.FragmentsCount;
						if( steps < 1 )
							steps = 1;
						else if( steps > 8 )
							steps = 8;

						screenShot.RequestObjectsStep = count / steps;
						if( screenShot.RequestObjectsStep == 0 )
							screenShot.RequestObjectsStep = 1;

						screenShot.RequestObjects = screenShot.RequestObjectsStep;
						screenShot.RequestObjectsAll = count;
						count = screenShot.RequestObjects;
						screenShot.state = ScreenShot.State.Request;
						Scene.vimRoot.renderScreenShotRequest();
					}
					else
					{
						count = update.FragmentsCompute( count );
						update.FragmentsSave();
					}
					break;

				case ScreenShot.State.Request:
					count = update.FragmentsCount;
					break;

				// A pose change or a different loaded count discards the partial screenshot.
				// Memory pressure freezes it as Exist, and otherwise the next step is requested
				// after 2000 ticks.
				case ScreenShot.State.ExistInterval:
					if( env.CameraTransformChanged || count != screenShot.RequestObjectsAll )
					{
						update.FragmentsRestore();
						count = update.FragmentsCompute( count );
						screenShot.state = ScreenShot.State.None;
						screenShot.UpdatePostEffectsByScreenShotState();
					}
					else if( strategy.MemCurGtRed || strategy.LowMemoryWarning_activated )
					{
						screenShot.state = ScreenShot.State.Exist;
						count = update.FragmentsCount;
					}
					else if( DeltaTicks( Environment.TickCount, screenShot.IntervalStart ) > 2000 )
					{
						screenShot.RequestObjects += screenShot.RequestObjectsStep;
						if( screenShot.RequestObjects > screenShot.RequestObjectsAll )
							screenShot.RequestObjects = screenShot.RequestObjectsAll;

						count = screenShot.RequestObjects;
						screenShot.state = ScreenShot.State.Request;
						Scene.vimRoot.renderScreenShotRequest();
					}
					else
					{
						count = update.FragmentsCount;
					}
					break;

				case ScreenShot.State.Exist:
					if( env.CameraTransformChanged || count != screenShot.RequestObjectsAll )
					{
						update.FragmentsRestore();
						count = update.FragmentsCompute( count );
						screenShot.state = ScreenShot.State.None;
						screenShot.UpdatePostEffectsByScreenShotState();
					}
					else
					{
						count = update.FragmentsCount;
					}
					break;
			}
		}

		// The chosen count becomes next frame's draw limit, and the change flag is cleared every
		// time this point is reached.
		update.FragmentsCount = count;
		update.FragmentsChanged = false;
	}
}
