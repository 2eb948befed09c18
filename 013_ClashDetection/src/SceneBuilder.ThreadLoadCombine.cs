/*
 * Runs the scene builder's background-thread work: a load loop that takes fragments from the load
 * lists while memory allows, loads them, and hands them on to a texture-wait list or to
 * `worksList`. It also provides traversal callbacks that fill `renderList.ThreadWorkItems` from
 * BVH and point-cloud walks, and a combine pass that checks existing `FragmentCombine` batches,
 * groups small fragments into new ones and queues preloads. State shared across these methods
 * includes `thread` (lists, flags, `combineMap`), `strategy` ticks and memory counters,
 * `renderList`, and `worksList`, which is always accessed under its own lock here. Visual-state
 * change batching, a camera-based priority limit and a plane transform helper sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using amazon.lib;
using UnityEngine;
using ralveto;

public unsafe sealed partial class SceneBuilder
{
	void tryStartSketch(Project project)
	{
	}

	/// <summary>
	/// Turns off the edge-detect normals effect on the main camera's `EffectsService`; it does
	/// nothing if there is no camera, no service or no component.
	/// </summary>
	void stopSketch()
	{
		Camera camera = getMainCamera();
		if (camera != null)
		{
			var effects = camera.GetComponent<EffectsService>();
			if (effects != null && effects.EdgeDetectEffectNormalsComponent != null)
				effects.EdgeDetectEffectNormalsComponent.enabled = false;
		}
	}

	/// <summary>
	/// Receives the merged visual-state changes; while the lock counter is nonzero, changes only
	/// accumulate in the cache.
	/// </summary>
	public static event Action<ChangedVisualState> OnChangedVisualState;
	public int ChangedVisualStateCacheLockCounter => changedVisualStateCacheLockCounter;

	/// <summary>
	/// Merges `state` into the pending cache and flushes it only when the lock counter is zero and
	/// something is pending. Calling with the default argument flushes whatever has accumulated.
	/// </summary>
	void sendChangedVisualState(ChangedVisualState state = default)
	{
		changedVisualStateCache.Merge(state);
		if (changedVisualStateCacheLockCounter == 0 && !changedVisualStateCache.IsEmpty)
		{
			// The cache is reset before handlers run, so a handler that calls back into this
			// method starts from an empty cache and does not resend the same changes.
			ChangedVisualState cache = changedVisualStateCache;
			changedVisualStateCache = default(ChangedVisualState);
			// A local copy of the delegate keeps an unsubscribe between the null check and the
			// invoke from causing a null call.
			var OnChangedVisualState = SceneBuilder.OnChangedVisualState;
			if (OnChangedVisualState != null)
			{
				// A throwing handler is only logged, so the network post below still happens.
				try
				{
					OnChangedVisualState(cache);
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
				}
			}

			// The same merged state is posted to the network client when one exists.
			NetworkControl.Instance.Client?.TryMasterPostVisualState(cache);
		}
   }

	/// <summary>
	/// Registers the texture in `nativeTextures` only once (`nativeIndex` of -1 means
	/// unregistered), using its list position as the id. It then requests native creation under
	/// that id; `threadWaitLoadingNativeTextures` later maps answers back through the same index.
	/// </summary>
	void threadAddForLoadNativeTexture(TextureMem textureMem)
	{
		CreateTextureArgs args = default(CreateTextureArgs);
		args.buf = textureMem.buffer;
		if (textureMem.nativeIndex == -1)
		{
			nativeTextures.Add(textureMem);
			textureMem.nativeIndex = nativeTextures.Count - 1;
		}

		// The handle is freed as soon as the request call returns, so `args` is pinned only for
		// the duration of that call.
		var hargs = GCHandleAlloc(args);
		SceneBuilder_RequestTexture(textureMem.nativeIndex, GCHandleAddr(hargs));
		hargs.Free();
	}

	/// <summary>
	/// Drains answers from the native side: `EMPTY` ends the drain, `WAIT` polls again after 5 ms,
	/// and `OK` marks the matching texture as failed or stores its native pointer. It also returns
	/// if the thread stops or an unknown code arrives.
	/// </summary>
	void threadWaitLoadingNativeTextures()
	{
		int indx = 0;
		IntPtr native = IntPtr.Zero;
		int errorCode = 0;
		for (; ; )
		{
			if (!thread.Run)
				return;
			AnsferNativeTexture res = SceneBuilder_GetAnsferTexture(ref indx, ref native, ref errorCode);
			switch (res)
			{
				case AnsferNativeTexture.EMPTY:
					return;
				case AnsferNativeTexture.WAIT:
					Thread.Sleep(5);
					continue;
				case AnsferNativeTexture.OK:
					{
						// `indx` is the position assigned when the texture was added to
						// `nativeTextures`.
						var textureMem = nativeTextures[indx];
						if (errorCode != 0)
						{
							textureMem.error = true;
							Log.Write("Can't create DXTtexture, err:{0}", errorCode);
						}
						else
							textureMem.native = native;
					}
					break;
				default:
					Log.Write("SceneBuilder_GetAnsferTexture return unsupported code: {0}", (int)res);
					return;
			}
		}
	}

	#region threadLoad

	/// <summary>
	/// Called from the load loop at most about every 100 ms. After draining texture answers, it
	/// moves items from the head of `NativeTexturesWorkList` to `worksList` with state
	/// `LoadingMain`. It stops at the first item whose fragment still has a native texture being
	/// created, so order is preserved.
	/// </summary>
	void threadLoad_WaitLoadingNativeTextures()
	{
		if (thread.NativeTexturesWorkList.Count == 0)
			return;

		threadWaitLoadingNativeTextures();

		lock (worksList)
		{
			for (; ; )
			{
				FragmentLoad item = thread.NativeTexturesWorkList.Peek();
				// A null `cadPart` is treated as "no item", the convention used by every list in
				// this file.
				if (item.cadPart == null)
					break;
				if (item.fragment.ExistTextureNativeCreating(item.cadPart))
					break;
				// Drops the head item that `Peek` just examined.
				thread.NativeTexturesWorkList.First();
				item.fragment.loadState = Fragment.LoadState.LoadingMain;
				worksList.AddLast(item);
			}
		}
	}

	/// <summary>
	/// The body of the loading thread. The inner loop searches for one item: it polls texture
	/// completions, then takes a retry from `LoadingList` or a new item from `LoadList` when memory
	/// allows. Otherwise it wakes the main thread, and it waits up to 10 ms on `LoadListEvent` when
	/// nothing is found. The found fragment is loaded and routed either to `NativeTexturesWorkList`
	/// or to `worksList`.
	/// </summary>
	void threadLoadLoop()
	{
		int tickTest = Environment.TickCount;
		thread.threadLoadingActive = true;
		try
		{
			while (thread.Run)
			{
				FragmentLoad item = default(FragmentLoad);
				while (item.cadPart == null)
				{
					thread.threadLoadingBusy = false;
					if (DeltaTicks(Environment.TickCount, tickTest) > 100)
					{
						tickTest = Environment.TickCount;
						threadLoad_WaitLoadingNativeTextures();
					}
					// New loads start only when all three memory gates are clear: not over the red
					// level, buffer use within `strategy_max_mem_buf`, and no low-memory warning.
					if (!strategy.MemCurGtRed && strategy.cur_mem_buf <= strategy_max_mem_buf && !strategy.LowMemoryWarning_activated)
					{
						lock (thread.LoadingList)
						{
							// `LoadingList` holds items whose load failed (re-added below), so
							// retries are served before new `LoadList` entries.
							item = thread.LoadingList.First();
						}
						if (item.cadPart == null)
						{
							lock (thread.LoadList)
							{
								item = thread.LoadList.First();
								if (item.cadPart != null)
								{
									Fragment fragment = item.fragment;
									// Only a not-loaded fragment with a positive use count is
									// claimed by switching it to `LoadingThread`. An item that is
									// not in `LoadingThread` afterwards ends the search but is
									// skipped by the check at the fragment block.
									if (fragment.IsNotLoaded && fragment.useCounter > 0)
										fragment.loadState = Fragment.LoadState.LoadingThread;
									if (fragment.IsLoadingThread)
										thread.LoadList.Remove(item);
								}
							}
						}
					}
					else
					{
						// если есть проблемы с памятью, будим основной поток
						thread._wakeup();
					}
					if (item.cadPart == null)
						thread.LoadListEvent.WaitOne(10);
					if (!thread.Run)
						return;
				}
				{
					Fragment fragment = item.fragment;
					// Skips items whose fragment was not claimed for this thread.
					if (fragment != null && fragment.IsLoadingThread)
					{
						thread.threadLoadingBusy = true;
						int extWorksListCount = 0;
						lock (worksList)
						{
							// Counts finished work still waiting for the main thread; the count is
							// read under the `worksList` lock.
							extWorksListCount = worksList.Count + thread.NativeTexturesWorkList.Count;
						}
						// On failure the item goes to the head of `LoadingList` and the thread
						// pauses 100 ms, so the same item is retried first on the next pass.
						if (!fragment.Load(item.cadPart, extWorksListCount == 0)) // extWorksListCount == 0 для отображения любой ценой
						{
							if (!thread.Run)
								break;
							lock (thread.LoadingList)
							{
								thread.LoadingList.AddFirst(item);
							}
							Thread.Sleep(100);
						}
						else
						{
							if (!thread.Run)
								break;
							// Fragments still creating native textures wait in
							// `NativeTexturesWorkList` as `LoadingTexture` until
							// `threadLoad_WaitLoadingNativeTextures` promotes them.
							if (fragment.ExistTextureNativeCreating(item.cadPart))
							{
								fragment.loadState = Fragment.LoadState.LoadingTexture;
								thread.NativeTexturesWorkList.AddLast(item);
							}
							else
							{
								fragment.loadState = Fragment.LoadState.LoadingMain;
								lock (worksList)
								{
									worksList.AddLast(item);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception e)
		{
			Log.Write(e.ToString());
		}
		finally
		{
			// Cleared in `finally` so the flag is false after a stop or an exception.
			thread.threadLoadingActive = false;
		}
	}
	#endregion

	#region threadCombine

	/// <summary>
	/// BVH traversal callback for one regular object. It returns false to stop the walk (thread
	/// stopped, walk limit reached, frustum memory budget used) and true to continue or skip.
	/// `objIndx` packs `subPart` into the high 16 bits; for example, `subPart` 2 and
	/// `triangleIndex` 5 give 131077. Out-of-range indices are skipped.
	/// </summary>
	bool threadBvhFuncObject(object context, int subPart, int triangleIndex)
	{
		if (!thread.Run)
			return false;
		InstanceCadPartRegular instanceCadPart = (InstanceCadPartRegular)context;
		int objIndx = (subPart << 16) | triangleIndex;
		if (objIndx < 0 || objIndx >= instanceCadPart.objConsts.Length)
			return true;
		ObjRegularAccess objAccess = new ObjRegularAccess(instanceCadPart, objIndx);
		int current_visible_color = objAccess.visible_color;
		// Only objects whose required flag matches the current pass step are processed.
		if (thread.requeredStep != VisibleColor.Required(current_visible_color))
			return true; // continue
		// `strategy_tick` marks objects already visited in this tick, so each object is emitted at
		// most once per tick.
		if (objAccess.strategy_tick == strategy.cur_tick)
			return true;
		objAccess.strategy_tick = strategy.cur_tick;
		// A hidden object is skipped unless its color changed since the thread last emitted it, so
		// a newly hidden object is still emitted once.
		if (current_visible_color != objAccess.thread_visible_color || !VisibleColor.Hide(current_visible_color))
		{
			var cadPart = instanceCadPart.cadPart;
			var refObj = objAccess.Const;
			int fi = refObj.fragment_index;
			int ofi = refObj.ofragment_index;
			// `fi` walks `cadPart.fragments` and `ofi` walks the instance's `ofragments` in step,
			// one entry per fragment of the object.
			for (int frag_i = 0; frag_i < refObj.fragment_count; frag_i++)
			{
				if (strategy.cur_check_frustum_mem < strategy.max_frustum_mem)
				{
					Fragment fragment = instanceCadPart.ofragments[ofi];
					// An empty `ofragments` slot is lazily filled with the part's shared fragment,
					// and `Use` is called on it.
					if (fragment == null)
					{
						fragment = cadPart.fragments[fi];
						((FragmentMem)fragment).Use(cadPart);
						instanceCadPart.ofragments[ofi] = fragment;
					}
					// Counts loaded fragments, and counts every fragment once `FargmentsRendered`
					// is reached. For example, with 100 rendered, a woken thread breaks the walk
					// once the count passes 200.
					if (fragment.IsLoaded || thread.WalkFragments >= update.FargmentsRendered)
						thread.WalkFragments++;
					if (thread.threadWakeuped && thread.WalkFragments > update.FargmentsRendered * 2)
					{
						thread.breakByWalkCount = true;
						return false;
					}
					RenderList.Item item = new RenderList.Item()
					{
						objId = new ObjID(instanceCadPart.index, objAccess.indxObj),
						fragment_offset = frag_i,
						visible_color = current_visible_color
					};
					// Remembers the emitted color for the change test above.
					objAccess.thread_visible_color = current_visible_color;
					renderList.ThreadWorkItems.Add(item);

					fragment.MemCheckFrustum(cadPart);
				}
				else
					return false;
				ofi++;
				fi++;
			}
		}
		return true;
	}

	/// <summary>
	/// Point-cloud traversal callback covering `fragmentsCount` consecutive fragments from
	/// `fragmentIndex`. A range that does not fit inside `cadPart.fragments` is skipped, but the
	/// walk continues. Each fragment is emitted with the instance's color, offset 0, and the
	/// fragment index as the object id. `Use` is called only when the use count is zero.
	/// </summary>
	bool threadPointCloudTreeFProcessObject(object context, int fragmentIndex, int fragmentsCount)
	{
		if (!thread.Run)
			return false;
		InstanceCadPartPointCloud instanceCadPart = (InstanceCadPartPointCloud)context;
		var cadPart = instanceCadPart.cadPart;
		if (fragmentIndex < 0 || fragmentsCount < 1 || fragmentIndex + fragmentsCount > cadPart.fragments.Length)
			return true;
		for (int i = 0; i < fragmentsCount; i++)
		{
			if (strategy.cur_check_frustum_mem < strategy.max_frustum_mem)
			{
				var fragment = cadPart.fragments[fragmentIndex] as FragmentPointCloud;
				if (fragment.useCounter == 0)
					fragment.Use(cadPart);
				RenderList.Item item = new RenderList.Item()
				{
					objId = new ObjID(instanceCadPart.index, fragmentIndex),
					fragment_offset = 0,
					visible_color = instanceCadPart.visible_color
				};
				renderList.ThreadWorkItems.Add(item);

				fragment.MemCheckFrustum(cadPart);
			}
			else
				return false;
			fragmentIndex++;
		}
		return true;
	}

	/// <summary>
	/// Dissolves every `FragmentCombine` found in the `ofragments` of drawable regular instances
	/// through `threadDestroy`. A combine shared by several slots is therefore passed in once per
	/// slot.
	/// </summary>
	void threadResetCombine()
	{
		foreach (Cad cad in cads)
			foreach (var instanceCadPart in cad.instanceCadParts)
			{
				if (instanceCadPart.AccessibleDraw)
				{
					InstanceCadPartRegular instanceCadPartRegular = instanceCadPart as InstanceCadPartRegular;
					if (instanceCadPartRegular != null)
					{
						var cadPart = instanceCadPartRegular.cadPart;
						foreach (var refObj in instanceCadPartRegular.objConsts)
						{
							int ofi = refObj.ofragment_index;
							for (int fi = 0; fi < refObj.fragment_count; fi++)
							{
								FragmentCombine fragmentCombine = instanceCadPartRegular.ofragments[ofi] as FragmentCombine;
								if (fragmentCombine != null)
									threadDestroy(fragmentCombine);
								ofi++;
							}
						}
					}
				}
			}
	}

	/// <summary>
	/// Detaches a combine from each member slot that still points to it. The slot gets back its own
	/// `FragmentMem` (after `Use` and a tick clear) when `chechVisible` is set and the object is
	/// visible; otherwise it is set to null. `UnUse` is called on the combine for each slot
	/// detached. The last member that resolved supplies the `cadPart` used to decide whether the
	/// combine is queued at the front of `worksList`.
	/// </summary>
	void threadDestroy(FragmentCombine fragmentCombine, bool chechVisible = true)
	{
		FragmentCombine.Item? fi = null;
		foreach (var item in fragmentCombine.items)
		{
			ObjRegularAccess objAccess;
			if (GetObjRegularAccess(item.objId, out objAccess))
			{
				fi = item;
				var refObj = objAccess.Const;
				if (objAccess.instanceCadPart.ofragments[refObj.ofragment_index + item.fragment_offset] == fragmentCombine) // можно перепроверить было изменен ofragments
				{
					var cadPart = objAccess.instanceCadPart.cadPart;
					if (chechVisible && !VisibleColor.Hide(objAccess.thread_visible_color))
					{
						FragmentMem fragmentMem = cadPart.fragments[refObj.fragment_index + item.fragment_offset] as FragmentMem;
						fragmentMem.Use(cadPart);
						objAccess.instanceCadPart.ofragments[refObj.ofragment_index + item.fragment_offset] = fragmentMem;
						fragmentMem.ClearStrategyTick(cadPart);
					}
					else
						objAccess.instanceCadPart.ofragments[refObj.ofragment_index + item.fragment_offset] = null;
					fragmentCombine.UnUse(cadPart);
				}
			}
		}
		if (fi != null)
		{
			ObjRegularAccess objAccess;
			// This id already resolved in the loop, so the result is not checked.
			GetObjRegularAccess(fi.Value.objId, out objAccess);
			var cadPart = objAccess.instanceCadPart.cadPart;
			if (fragmentCombine.IsUnloadingMeshOrMaterial(cadPart))
			{
				lock (worksList)
				{
					worksList.AddFirst(new FragmentLoad() { cadPart = cadPart, fragment = fragmentCombine });
				}
			}
		}
	}

	/// <summary>
	/// Runs three phases. The first clears ticks and destroys combines that no longer match their
	/// members' colors or slots. The second builds `ThreadItems` within the frustum memory budget,
	/// grouping batchable fragments into `combineMap` slots. The third turns `PreLoadingList` into
	/// the load loop, installing multi-member combines into their members' slots. It returns true
	/// when a visible object had no fragment and no screenshot interval exists yet.
	/// </summary>
	bool threadCombine()
	{
		bool hasNotLoaded = false;
		int count = renderList.ThreadWorkItems.Count;
		for (int wi = 0; wi < count; wi++)
		{
			RenderList.Item item = renderList.ThreadWorkItems[wi];
			ObjRegularAccess objAccess;
			ObjPointCloudAccess objAccessPC;
			GetObjAccess(item.objId, out objAccess, out objAccessPC);
			if (objAccess.IsValid)
			{
				Fragment fragment = objAccess.instanceCadPart.ofragments[objAccess.Const.ofragment_index + item.fragment_offset];
				// Only fragments with a nonzero `strategy_tick` are cleared and checked.
				if (fragment != null && fragment.strategy_tick != 0)
				{
					fragment.ClearStrategyTick(objAccess.instanceCadPart.cadPart);
					FragmentCombine fragmentCombine = fragment as FragmentCombine;
					if (fragmentCombine != null)
					{
						// A combine is invalid if its item is hidden, or if any member fails to
						// resolve, has a different color, or has a slot no longer pointing to this
						// combine.
						bool fragmentCombineIsBad = VisibleColor.Hide(item.visible_color);
						if (!fragmentCombineIsBad)
						{
							foreach (var sitem in fragmentCombine.items)
							{
								ObjRegularAccess objAccessCheck;
								if (!GetObjRegularAccess(sitem.objId, out objAccessCheck) || objAccessCheck.visible_color != item.visible_color || objAccessCheck.instanceCadPart.ofragments[objAccessCheck.Const.ofragment_index + sitem.fragment_offset] != fragmentCombine)
								{
									fragmentCombineIsBad = true;
									break;
								}
							}
						}
						if (fragmentCombineIsBad)
							threadDestroy(fragmentCombine);
						else
							fragmentCombine.visible_color = item.visible_color;
					}
				}
			}
			else if (objAccessPC.IsValid)
			{
				var cadPart = objAccessPC.instanceCadPart.cadPart;
				var frag = cadPart.fragments[objAccessPC.indxFragment];
				frag.ClearStrategyTick(cadPart);
			}
		}
		// The budget restarts at `min_frustum_mem`; this phase stops once it passes
		// `max_frustum_mem`.
		strategy.cur_check_frustum_mem = strategy.min_frustum_mem;
		for (int wi = 0; wi < count; wi++)
		{
			if (strategy.cur_check_frustum_mem > strategy.max_frustum_mem)
				break;
			RenderList.Item item = renderList.ThreadWorkItems[wi];
			if (!VisibleColor.Hide(item.visible_color))
			{
				ObjRegularAccess objAccess;
				ObjPointCloudAccess objAccessPC;
				GetObjAccess(item.objId, out objAccess, out objAccessPC);
				if (objAccess.IsValid)
				{
					Fragment fragment = objAccess.instanceCadPart.ofragments[objAccess.Const.ofragment_index + item.fragment_offset];
					if (fragment == null)
					{
						if (screenShot.state < ScreenShot.State.ExistInterval)
							hasNotLoaded = true;
					}
					else
					{
						var cadPart = objAccess.instanceCadPart.cadPart;
						FragmentCombine fragmentCombine = fragment as FragmentCombine;
						if (fragmentCombine != null)
						{
							if (fragmentCombine.IsNotLoaded && fragmentCombine.render_tick != strategy.cur_tick)
								thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fragmentCombine }); // добавляем заранее для минимизации ошибок обратной связи
							fragmentCombine.MemCheckFrustum(cadPart);
							// `render_tick` ensures a combine is emitted once per tick even when
							// it is reached through several members.
							if (fragmentCombine.render_tick != strategy.cur_tick)
							{
								fragmentCombine.render_tick = strategy.cur_tick;
								renderList.ThreadItems.Add(item);
							}
						}
						else
						{
							FragmentMem fragmentMem = fragment as FragmentMem;
							MaterialMem mtl = cadPart.materials[fragmentMem.MaterialIndex];
							var stype = mtl.shaderType;
							// Large meshes (over 10000 vertices or 30000 indices) and billboard
							// shaders are drawn as they are, not batched.
							bool unbatchable = fragmentMem.def.verticesCount > 10000 || fragmentMem.def.indicesCount > 30000 || stype == ShaderType.Billboard || stype == ShaderType.Billboard16;
							if (unbatchable)
							{
								if (fragment.IsNotLoaded)
									thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fragment }); // добавляем заранее для минимизации ошибок обратной связи
								fragment.MemCheckFrustum(cadPart);
								renderList.ThreadItems.Add(item);
							}
							else
							{
								// Key layout: `exist` shifted to bit 57, material `uniqueIndex`
								// shifted to bit 32, and color in the low 32 bits. For example,
								// exist 1, uniqueIndex 3 and color 0x10 give (1<<57)|(3<<32)|0x10.
								// Fragments sharing all three share a slot.
								long ckey = (((long)fragmentMem.def.exist) << 57) | (((long)mtl.uniqueIndex) << 32) | (item.visible_color & 0xFFFFFFFFL);
								ThreadCombineSlot fcs;
								if (!thread.combineMap.TryGetValue(ckey, out fcs))
								{
									fcs = new ThreadCombineSlot() { fragmentCombine = fragmentCombine_New() };
									fcs.fragmentCombine.visible_color = item.visible_color;
									fcs.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
									fcs.fragmentCombine.materialMem.MemCheckFrustum(cadPart);
									thread.combineMap.Add(ckey, fcs);
								}
								// When adding this fragment would exceed the batch limits, the
								// slot starts a fresh combine. The previous combine was already
								// queued and emitted when its first member was added.
								if (fcs.verticesCount + fragmentMem.def.verticesCount > MaxCombineVertixesCount || fcs.indicesCount + fragmentMem.def.indicesCount > MaxCombineIndexesCount)
								{
									fcs.fragmentCombine = fragmentCombine_New();
									fcs.fragmentCombine.visible_color = item.visible_color;
									fcs.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
									fcs.fragmentCombine.materialMem.MemCheckFrustum(cadPart);
									fcs.verticesCount = 0;
									fcs.indicesCount = 0;
								}
								fcs.verticesCount += fragmentMem.def.verticesCount;
								fcs.indicesCount += fragmentMem.def.indicesCount;
								fcs.fragmentCombine.items.Add(new FragmentCombine.Item() { objId = item.objId, fragment_offset = item.fragment_offset });
								fcs.fragmentCombine.memUsage.Inc(fragmentMem.memUsage);
								long fragment_tick = fragmentMem.strategy_tick;
								// Each batched fragment's driver memory counts against the frustum
								// budget.
								strategy.cur_check_frustum_mem += fragmentMem.memUsage.driver;
								// Only the first member added in this tick queues the combine and
								// emits its item as the batch's representative; later members only
								// join `items`.
								if (fcs.fragmentCombine.render_tick != strategy.cur_tick)
								{
									thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fcs.fragmentCombine }); // добавляем заранее для минимизации ошибок обратной связи
									fcs.fragmentCombine.render_tick = strategy.cur_tick;
									renderList.ThreadItems.Add(item);
								}
							}
						}
					}
				}
				else if (objAccessPC.IsValid)
				{
					var cadPart = objAccessPC.instanceCadPart.cadPart;
					Fragment fragment = cadPart.fragments[objAccessPC.indxFragment];
					if (fragment.IsNotLoaded)
						thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fragment }); // добавляем заранее для минимизации ошибок обратной связи
					fragment.MemCheckFrustum(cadPart);
					renderList.ThreadItems.Add(item);
				}
			}
		}
		thread.loadLoopReset();
		for (; ; )
		{
			FragmentLoad item = thread.PreLoadingList.First();
			if (item.cadPart == null)
				break;
			Fragment fragment = item.fragment;
			if (fragment.IsNotLoaded)
			{
				if (fragment is FragmentMem || fragment is FragmentPointCloud)
					thread.loadLoopAdd(item);
				else // FragmentCombine
				{
					FragmentCombine fragmentCombine = fragment as FragmentCombine;
					// A combine already in use is only loaded.
					if (fragmentCombine.useCounter != 0) // фрагмент занят кем-то другим
						thread.loadLoopAdd(item);
					else if (fragmentCombine.items.Count > 1)
					{
						// The use count equals the member count because each member slot now
						// points to the combine. Each previous fragment gets `UnUse`, and if it is
						// left unused but not in the not-loaded state, it is queued at the front
						// of `worksList`.
						fragmentCombine.useCounter = fragmentCombine.items.Count;
						ObjRegularAccess objAccess;
						GetObjRegularAccess(fragmentCombine.items[0].objId, out objAccess);
						var cadPart = objAccess.instanceCadPart.cadPart;
						fragmentCombine.materialMem.Use(objAccess.instanceCadPart.cadPart);
						foreach (var fci in fragmentCombine.items)
						{
							ObjRegularAccess objAccessFci;
							GetObjRegularAccess(fci.objId, out objAccessFci);
							var refObj = objAccessFci.Const;
							Fragment fragmentLast = objAccessFci.instanceCadPart.ofragments[refObj.ofragment_index + fci.fragment_offset];
							objAccessFci.instanceCadPart.ofragments[refObj.ofragment_index + fci.fragment_offset] = fragmentCombine;
							fragmentLast.UnUse(objAccessFci.instanceCadPart.cadPart);
							if (fragmentLast.useCounter == 0 && !fragmentLast.IsNotLoaded)
							{
								lock (worksList)
								{
									worksList.AddFirst(new FragmentLoad() { cadPart = objAccessFci.instanceCadPart.cadPart, fragment = fragmentLast });
								}
							}
						}
						thread.loadLoopAdd(cadPart, fragmentCombine);
					}
					else
					{
						// A single-member combine is not installed; the member's own fragment is
						// loaded instead if needed.
						var cfi = fragmentCombine.items[0];
						ObjRegularAccess objAccess;
						GetObjRegularAccess(cfi.objId, out objAccess);
						fragment = objAccess.instanceCadPart.ofragments[objAccess.Const.ofragment_index + cfi.fragment_offset];
						if (fragment.IsNotLoaded)
							thread.loadLoopAdd(objAccess.instanceCadPart.cadPart, fragment);
					}
				}
			}
		}
		thread.PreLoadingList.Clear();
		renderList.ThreadToBuf();
		// Slots are recycled for the next pass. A combine with one member, or one never installed
		// (use count zero), is emptied and reused. An installed combine is left to its members,
		// and the slot gets a fresh combine with the same color and material. An empty combine is
		// kept, and batch counts are reset for every slot.
		foreach (var kv in thread.combineMap)
		{
			ThreadCombineSlot fcs = kv.Value;
			int cicnt = fcs.fragmentCombine.items.Count;
			if (cicnt > 0)
			{
				if (cicnt == 1 || fcs.fragmentCombine.useCounter == 0)
				{
					fcs.fragmentCombine.items.Clear();
					fcs.fragmentCombine.memUsage.clear();
				}
				else
				{
					FragmentCombine fragmentCombine_Old = fcs.fragmentCombine;
					fcs.fragmentCombine = fragmentCombine_New();
					fcs.fragmentCombine.visible_color = fragmentCombine_Old.visible_color;
					fcs.fragmentCombine.materialMem = fragmentCombine_Old.materialMem;
				}
			}
			fcs.verticesCount = 0;
			fcs.indicesCount = 0;
		}
		return hasNotLoaded;
	}
	#endregion

	#region Compute size for priority
	/// <summary>
	/// Returns the reciprocal of the squared size of a 2-pixel cell. Orthographic example: size 5
	/// and height 1000 give 0.02 units, squared 0.0004, result 2500. Perspective example: fov 60
	/// and height 1000 give 60×2/(180×1000) ≈ 0.000667, squared ≈ 4.44e-7, result 2.25e6.
	/// </summary>
	float computeLimitPriority(Camera cam)
	{
		float granularity = 2f;
		if (cam.orthographic)
		{
			float worldUnitsPerPixel = 2.0f * cam.orthographicSize * granularity / cam.pixelHeight;
			float sizeInPixels = worldUnitsPerPixel * worldUnitsPerPixel;
			return 1f / sizeInPixels;
		}
		float angularSizePerPixel = cam.fieldOfView * granularity / (180f * cam.pixelHeight);
		float angularSizeInPixels = angularSizePerPixel * angularSizePerPixel;
		return 1f / angularSizeInPixels;
	}

	#endregion

	#region Transform Planes
	/// <summary>
	/// Treats each plane as the 4-vector (nx, ny, nz, d) and multiplies it by the transpose of
	/// `itmtx`. The result is rescaled so the normal has unit length, with the distance divided by
	/// the same factor; an identity matrix leaves a normalized plane unchanged. `to` must be at
	/// least as long as `from`.
	/// </summary>
	void transformPlanes(Matrix4x4 itmtx, Plane[] from, Plane[] to)
	{
		for (int i = 0; i < from.Length; i++)
		{
			var p = from[i];

			float p_x = p.normal.x;
			float p_y = p.normal.y;
			float p_z = p.normal.z;
			float p_d = p.distance;

			float x = itmtx.m00 * p_x + itmtx.m10 * p_y + itmtx.m20 * p_z + itmtx.m30 * p_d;
			float y = itmtx.m01 * p_x + itmtx.m11 * p_y + itmtx.m21 * p_z + itmtx.m31 * p_d;
			float z = itmtx.m02 * p_x + itmtx.m12 * p_y + itmtx.m22 * p_z + itmtx.m32 * p_d;
			float d = itmtx.m03 * p_x + itmtx.m13 * p_y + itmtx.m23 * p_z + itmtx.m33 * p_d;
			Vector3 normal = new Vector3(x, y, z);
			float dist = d / normal.magnitude;
			to[i] = new Plane(normal.normalized, dist);
		}
	}
	#endregion

}
