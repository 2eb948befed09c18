/*
 * Runs a background worker that repeatedly snapshots camera and environment state under a lock,
 * decides which fragments to draw by walking each instance's tree against plane sets, and then
 * combines, unloads and evicts fragments to keep memory within set thresholds. threadLoop drives
 * threadStepN until Run is cleared. threadStart and threadStop create and tear down the worker and
 * the loader thread, and threadStop also releases fragments, combined fragments and materials.
 * threadGC ranks loaded objects that were not used in the current tick by squared AABB size over
 * squared camera distance, then queues unloads until enough memory is counted. The rest holds zone
 * queries, a cached scene bounding box and per-object footprint helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using ralveto;
using vim;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// Performs one pass of the worker loop: wait, snapshot the environment, rebuild or refresh the
	/// work list, then combine, unload and evict. It returns early at several points when Run is
	/// cleared, so threadStop can end a step partway through.
	/// </summary>
	private void threadStepN()
	{
		// The finally block clears threadStepActive on every exit, including early returns.
		// Exceptions are logged and swallowed, so threadLoop keeps stepping after a failure.
		try
		{
			// waiter
			if (strategy.cur_mem < strategy.red_mem)
			{
				// The step blocks on the event only while memory is below red_mem. At or above
				// red_mem it runs without waiting, so memory pressure keeps the thread cycling
				// until eviction brings usage down.
				thread.threadEvent.WaitOne();
			}
			thread.threadStepActive = true;
			thread.threadWakeuped = false;
			// Run is checked after the wait because threadStop clears Run and then signals the
			// event to release this wait.
			if (!thread.Run)
				return;

			// update fromEnv
			bool updateFvAccess = strategyUpdate();
			{
				bool render_all=false;
				bool updateFvAccessCombine = false;
				bool wakeup = false;

				Plane[] frustum_planes;
				Plane[] frustum_shadow_planes=null;
				Plane[] box_planes;
				Vector3 from_sun;
				float near_clip_plane, far_clip_plane, shadow_clip_plane;
				// Every environment field is copied while env.Lock is held, so one step works on a
				// consistent snapshot. The rest of the step uses only locals and thread fields and
				// does not hold the lock.
				lock (env.Lock)
				{
					// update fvAccess for new env event
					if(thread.env_revision != env.revision)
						updateFvAccess = true;
					// A changed environment revision forces a full rebuild of the walk. Storing
					// the revision means only later changes trigger another rebuild.
					thread.env_revision = env.revision;

					// Only the flag is recorded here. threadResetCombine runs later, outside
					// env.Lock.
					updateFvAccessCombine = thread.env_revision_combined != env.revision_combined;
					thread.env_revision_combined = env.revision_combined;

					// A walk that stopped because of its walk count forces a rebuild, and the
					// wakeup makes the next step start without waiting.
					if (thread.breakByWalkCount)
					{
						thread.breakByWalkCount = false;
						updateFvAccess = true;
						wakeup = true;
					}

					thread.CameraOrtho = env.CameraOrtho;
					thread.CameraPos = env.CameraPos;
					thread.LimitPriority = env.LimitPriority;
					thread.NearClipPlane = env.NearClipPlane;
					frustum_planes = env.FrustumPlanes;
					near_clip_plane = env.NearClipPlane;
					far_clip_plane = env.FarClipPlane;
					shadow_clip_plane = env.ShadowClipPlane;
					box_planes = env.BoxPlanes;

					// The clip planes go after the six frustum slots: six clip planes fill slots
					// 6..11 of FrustumPlanesClip6, and one clip plane fills slot 6 of
					// FrustumPlanesClip1. Slots 0..5 are filled after the lock is released.
					if (env.FrustumPlanesClip != null)
					{
						if (env.FrustumPlanesClip.Length == 6)
						{
							thread.FrustumPlanesClip = thread.FrustumPlanesClip6;
							for (int i = 0; i < 6; i++)
								thread.FrustumPlanesClip6[6 + i] = env.FrustumPlanesClip[i];
						}
						else
						{
							thread.FrustumPlanesClip = thread.FrustumPlanesClip1;
							thread.FrustumPlanesClip1[6] = env.FrustumPlanesClip[0];
						}
					}
					else
						thread.FrustumPlanesClip = null;

					from_sun = env.FromSun;
					render_all = env.RenderAll;
				}

				// When there are no frustum planes, the step only processes unload requests.
				// Otherwise, shadow planes are built only when the shadow clip distance is beyond
				// the near clip.
				if (frustum_planes == null)
				{
					threadCheckUnload();
					return;
				}

				// make planes for shadows
				if (shadow_clip_plane > near_clip_plane)
					frustum_shadow_planes = makePlanesForShadows(frustum_planes, near_clip_plane, shadow_clip_plane, thread.CameraPos, from_sun);

				// for clip planes
				if (thread.FrustumPlanesClip != null)
				{
					// Copying the frustum into slots 0..5 completes the combined set: 6 frustum
					// planes plus 1 clip plane give 7 planes, and 6 plus 6 give 12. The switch
					// statements below use these counts to pick plane6, plane7 or plane12.
					for (int i=0; i<6; i++)
						thread.FrustumPlanesClip[i] = frustum_planes[i];
					frustum_planes = thread.FrustumPlanesClip;
				}

				thread.MaxDistance = far_clip_plane;

				if (updateFvAccessCombine)
				{
					threadResetCombine();
				}

				// This is the hard limit. For example, with cur_mem 1100 and max_mem 1000,
				// threadGC is asked to free 100 before any walking starts.
				long remove_mem_by_cur = 0;
				lock (strategy.lock_mem)
				{
					remove_mem_by_cur = strategy.cur_mem - strategy.max_mem;
				}
				if (remove_mem_by_cur > 0)
				{
					threadGC(remove_mem_by_cur);
				}

				var itemsList = renderList.ThreadItems;
				itemsList.Clear();

				// threadGC resets the same counter to 0 and uses it as its stopping measure. It is
				// set back to min_frustum_mem here, after any GC run.
				strategy.cur_check_frustum_mem = strategy.min_frustum_mem;

				thread.WalkFragments = 0;
				// make priorityStack
				if (updateFvAccess)
				{
					// Full rebuild: the previous work items are discarded and the root walker is
					// re-bound to the front-to-back priority stack.
					renderList.ThreadWorkItems.Clear();

					// clear and reinint priority walker
					thread.walkerRoot.Set(thread.priorityStackFB);

					// The walk runs in two passes. Pass 0 (requeredStep true) sets up each
					// instance's walker with planes and camera transformed into local space, and
					// pushes regular walkers only for Required colours. Pass 1 pushes every
					// non-hidden instance's already-configured walkers. Point clouds are
					// configured in pass 0 but pushed only in pass 1.
					for (int pass = 0; pass < 2; pass++)
					{
						// step marker for walker:
						thread.requeredStep = pass == 0;

						thread.walkerRoot.Reset();

						// render_all walks against the six box planes instead of the frustum. If
						// box_planes is missing or does not have six entries, nothing is pushed in
						// either pass.
						if (render_all)
						{
							if (box_planes != null && box_planes.Length == 6)
							{
								foreach (Cad cad in cads)
								{
									foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
									{
										if (instanceCadPart.AccessibleDraw)
										{
											// The colour is snapshotted into thread_visible_color,
											// so the walk and threadGC use one value even if
											// visible_color changes during the step.
											instanceCadPart.thread_visible_color = instanceCadPart.visible_color;
											if (!VisibleColor.Hide(instanceCadPart.thread_visible_color))
											{
												if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
												{
													if (thread.requeredStep)
													{
														// calculate planes
														var planes = instanceCadPart.plane6;
														// The box planes are transformed into the instance's
														// reusable plane6 buffer, which the walker keeps
														// using in pass 1.
														transformPlanes(instanceCadPart.matrix, box_planes, planes);
														// The camera position is mapped into instance space
														// with the inverse matrix. The boolean argument is
														// true for a perspective camera.
														instanceCadPartRegular.walkerFrontToBackPlanes.
															Set(instanceCadPartRegular.cadPart.tree, instanceCadPart,
																thread.BvhFProcessObject,
																instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos),
																planes,
																thread.CameraOrtho == false, thread.LimitPriority);
														if (VisibleColor.Required(instanceCadPart.thread_visible_color))
															thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanes);
													}
													else
													{
														thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanes);
													}
												} else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
												{
													if (thread.requeredStep)
													{
														// calculate planes
														var planes = instanceCadPart.plane6;
														transformPlanes(instanceCadPart.matrix, box_planes, planes);
														instanceCadPartPointCloud.walkerFrontToBackPlanes.
															Set(instanceCadPartPointCloud.cadPart.tree, instanceCadPart,
																thread.PointCloudTreeFProcessObject,
																instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos),
																planes,
																thread.CameraOrtho == false, thread.LimitPriority, 0, 0);
													}
													else
													{
														thread.walkerRoot.PushRoot(instanceCadPartPointCloud.walkerFrontToBackPlanes);
													}
												}
											}
										}
									}
								}
							}
						}
						else
						{
							foreach (Cad cad in cads)
							{
								foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
								{
									if (instanceCadPart.AccessibleDraw)
									{
										instanceCadPart.thread_visible_color = instanceCadPart.visible_color;
										if (!VisibleColor.Hide(instanceCadPart.thread_visible_color))
										{
											if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
											{
												if (thread.requeredStep)
												{
													// calculate planes
													Plane[] planes;
													// The buffer is chosen by plane count: 6 for the
													// frustum alone, 7 with one clip plane, and 12 for
													// any other count (six clip planes).
													switch (frustum_planes.Length)
													{
														case 6:
															planes = instanceCadPart.plane6;
															break;
														case 7:
															planes = instanceCadPart.plane7;
															break;
														default:
															planes = instanceCadPart.plane12;
															break;
													}
													transformPlanes(instanceCadPart.matrix, frustum_planes, planes);
													instanceCadPartRegular.walkerFrontToBackPlanes.Set(instanceCadPartRegular.cadPart.tree, instanceCadPart,
														thread.BvhFProcessObject,
														instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos),
														planes,
														thread.CameraOrtho == false, thread.LimitPriority);

													if (VisibleColor.Required(instanceCadPart.thread_visible_color))
														thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanes);

													// The shadow walker reuses the instance's shadow
													// buffer only for a six-plane shadow set. Any other
													// length gets a new array on each rebuild.
													if (frustum_shadow_planes != null)
													{
														if (frustum_shadow_planes.Length == 6)
															planes = instanceCadPart.shadow;
														else
															planes = new Plane[frustum_shadow_planes.Length];
														// calculate planes
														transformPlanes(instanceCadPart.matrix, frustum_shadow_planes, planes);
														instanceCadPartRegular.walkerFrontToBackPlanesShadow.Set(instanceCadPartRegular.cadPart.tree, instanceCadPart,
															thread.BvhFProcessObject,
															instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos),
															planes,
															thread.CameraOrtho == false, thread.LimitPriority);

														if (VisibleColor.Required(instanceCadPart.thread_visible_color))
															thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanesShadow);

													}
												}
												else
												{
													// In pass 1 the shadow walker is pushed only when
													// shadow planes exist, which matches the pass 0
													// setup.
													thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanes);

													if (frustum_shadow_planes != null)
														thread.walkerRoot.PushRoot(instanceCadPartRegular.walkerFrontToBackPlanesShadow);
												}
											} else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
											{
												if (thread.requeredStep)
												{
													// calculate planes
													Plane[] planes;
													switch (frustum_planes.Length)
													{
														case 6:
															planes = instanceCadPart.plane6;
															break;
														case 7:
															planes = instanceCadPart.plane7;
															break;
														default:
															planes = instanceCadPart.plane12;
															break;
													}
													transformPlanes(instanceCadPart.matrix, frustum_planes, planes);
													instanceCadPartPointCloud.walkerFrontToBackPlanes.Set(instanceCadPartPointCloud.cadPart.tree, instanceCadPart,
														thread.PointCloudTreeFProcessObject,
														instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos),
														planes,
														thread.CameraOrtho == false, thread.LimitPriority, 0, 0);
												}
												else
												{
													thread.walkerRoot.PushRoot(instanceCadPartPointCloud.walkerFrontToBackPlanes);
												}
											}
										}
									}
								}
							}
						}

						thread.walkerRoot.Process();
					}
				} else
				{
					// Incremental path: there is no rebuild. Existing work items are re-checked
					// for drawability, colour is refreshed, and fragments are re-acquired.
					var workList = renderList.ThreadWorkItems;
					int count = workList.Count;
					for (int i = 0; i < count; i++)
					{
						RenderList.Item item = workList[i];
						ObjRegularAccess objRegularAccess;
						ObjPointCloudAccess objPointCloudAccess;
						GetObjAccess(item.objId, out objRegularAccess, out objPointCloudAccess);
						if (objRegularAccess.IsValid)
						{
							// just check for visibility
							if (!objRegularAccess.instanceCadPart.AccessibleDraw)
							{
								// An item whose instance is no longer drawable is replaced in
								// place by ObjID(-1,-1). The list keeps its length and indices.
								workList[i] = new RenderList.Item()
								{
									objId = new ObjID(-1, -1)
								};
								continue;
							}

							// Stamping the current tick makes threadGC skip this object, unless
							// its snapshotted colour is hidden.
							objRegularAccess.strategy_tick = strategy.cur_tick;
							// cache visible_color
							var visible_color = objRegularAccess.visible_color;
							objRegularAccess.thread_visible_color = visible_color;
							item.visible_color = visible_color;
							// The updated item is stored back at the same index, so the list
							// carries the refreshed colour.
							workList[i] = item;

							if (!VisibleColor.Hide(visible_color))
							{
								var objAccConst = objRegularAccess.Const;
								// The slot is the object's base index plus the item offset. For
								// example, base 10 with offset 2 reads ofragments[12].
								int fragmentIndex = objAccConst.ofragment_index + item.fragment_offset;
								Fragment fragment = objRegularAccess.instanceCadPart.ofragments[fragmentIndex];
								CadPartRegular cadPart = objRegularAccess.instanceCadPart.cadPart;

								// An empty instance slot is filled from the shared cadPart
								// fragment at the matching index. Use registers this instance, and
								// the cached slot is what threadCheckUnload and threadGC later
								// release.
								if (fragment == null)
								{
									fragment = cadPart.fragments[objAccConst.fragment_index + item.fragment_offset];
									((FragmentMem) fragment).Use(cadPart);
									objRegularAccess.instanceCadPart.ofragments[fragmentIndex] = fragment;
								}

								fragment.MemCheckFrustum(cadPart);
							}
						} else if (objPointCloudAccess.IsValid)
						{
							// just check for visibility
							if (!objPointCloudAccess.instanceCadPart.AccessibleDraw)
							{
								workList[i] = new RenderList.Item()
								{
									objId = new ObjID(-1, -1)
								};
								continue;
							}
							// cache visible_color
							var visible_color = objPointCloudAccess.instanceCadPart.visible_color;
							item.visible_color = visible_color;
							workList[i] = item;
						}
					}
				}

				// Run is checked between the costly stages so a stop request does not wait for
				// combining or unloading.
				if (!thread.Run)
					return;

				if (threadCombine())
				{
					wakeup = true;
				}

				if (!thread.Run)
					return;

				threadCheckUnload();

				long remove_mem_for_yellow = 0;
				lock (strategy.lock_mem)
				{
					// This is the yellow-zone target: green_mem plus half the yellow zone. For
					// example, cur 900, green 600 and zone 400 give 900-600-200 = 100 over, so
					// threadGC is asked for 100+100 = 200, which frees an extra quarter zone.
					remove_mem_for_yellow = strategy.cur_mem - strategy.green_mem - (strategy_yellow_zone_mem / 2);
				}

				if (remove_mem_for_yellow > 0)
				{
					// GC runs at most once for each value of workExecCounter. The wakeup still
					// happens, so the step repeats while memory stays high.
					if(thread.GCworkExecCounter != workExecCounter)
					{
						threadGC(remove_mem_for_yellow+(strategy_yellow_zone_mem / 4));
						thread.GCworkExecCounter = workExecCounter;
					}
					wakeup = true;
				}

				if (wakeup)
					thread._wakeup();

				if (!thread.Run)
					return;

				// The low-memory warning flag is cleared only when a step reaches this point
				// without stopping.
				strategy.LowMemoryWarning_activated = false;
			}

		}catch(Exception ex)
		{
			Log.Write("SceneBuilder thread: {0}", ex.ToString());
		} finally
		{
			thread.threadStepActive = false;
		}
	}

	/// <summary>
	/// Advances each loaded instance's unload state from Request to Wait to Done. Request releases
	/// the instance's fragment uses and queues unload work. It stays in Request while any fragment
	/// is not in a settled state. Wait holds until no shared fragment is still unloading. Any
	/// progress wakes the worker for another step.
	/// </summary>
	private void threadCheckUnload()
	{
		bool wakeup = false;
		foreach (Cad cad in cads)
		{
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
			if (instanceCadPart.Loaded)
			{
				switch (instanceCadPart.unloadState)
				{
					case InstanceCadPart.UnloadState.Request:
					{
						bool remove_any_fragment = false;
						if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
						{
							var cadPartRegular = instanceCadPartRegular.cadPart;
							foreach (var instData in instanceCadPartRegular.objConsts)
							{
								int ofragment_index = instData.ofragment_index;
								// Each object owns fragment_count consecutive slots, starting at
								// its ofragment_index.
								for (int j = 0; j < instData.fragment_count; j++)
								{
									Fragment ofragment = instanceCadPartRegular.ofragments[ofragment_index];
									if (ofragment != null)
									{
										// Only fragments that are fully loaded or not loaded are
										// released. A fragment in any other state sets
										// remove_any_fragment, so the Request state is retried on
										// a later step.
										if (ofragment.IsLoaded || ofragment.IsNotLoaded)
										{
											instanceCadPartRegular.ofragments[ofragment_index] = null;
											ofragment.UnUse(cadPartRegular);
											if (ofragment.IsUnloadingMeshOrMaterial(cadPartRegular))
											{
												// Unload work is placed at the front of worksList.
												lock (worksList)
													worksList.AddFirst(new FragmentLoad
													{
														cadPart = cadPartRegular,
														fragment = ofragment,
													});
											}
											else
											if (ofragment is FragmentCombine ofragmentCombine)
											{
												// remove fragmentCombine node otherwise it will remove during threadGC, and it cause error
												threadDestroy(ofragmentCombine, false);
											}
										}
										else
											remove_any_fragment = true;
									}
									ofragment_index++;
								}
							}
						} else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
						{
							var cadPartPointCloud = instanceCadPartPointCloud.cadPart;
							foreach (var fragment in cadPartPointCloud.fragments)
							{
								if (fragment.IsLoaded || fragment.IsNotLoaded)
								{
									// Point cloud fragments are shared at the cadPart level, so a
									// use is released only if one is still held.
									if (fragment.useCounter > 0)
									{
										fragment.UnUse(cadPartPointCloud);
									}
									if (fragment.IsUnloading)
									{
										lock (worksList)
											worksList.AddFirst(new FragmentLoad
											{
												cadPart = cadPartPointCloud,
												fragment = fragment,
											});
									}
								}
								else
									remove_any_fragment = true;
							}
						}

						// This continue applies to the inner foreach. It skips the move to Wait,
						// so the instance stays in Request.
						wakeup = true;
						if(remove_any_fragment)
							continue;

						instanceCadPart.unloadState = InstanceCadPart.UnloadState.Wait;
						break;
					}
					case InstanceCadPart.UnloadState.Wait:
					{
						{
							bool unload_process = false;
							if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
							{
								var cadPartRegular = instanceCadPartRegular.cadPart;
								// Wait checks the shared cadPart fragments rather than the
								// instance slots. Any fragment still unloading keeps the instance
								// out of Done.
								for (int i = 0; i < cadPartRegular.fragments.Length; i++)
								{
									if (cadPartRegular.fragments[i].IsUnloadingMeshOrMaterial(
										    cadPartRegular))
									{
										unload_process = true; // do not remove instanceCadPart, while some fragment unloading activated
										break;
									}
								}
							}else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
							{
								var cadPartPointCloud = instanceCadPartPointCloud.cadPart;
								foreach (var fragment in cadPartPointCloud.fragments)
								{
									if (fragment.IsUnloading)
									{
										unload_process = true; // do not remove instanceCadPart, while some fragment unloading activated
										break;
									}
								}
							}
							if (unload_process)
								wakeup = true;
							else
								instanceCadPart.unloadState = InstanceCadPart.UnloadState.Done;
						}
					} break;
				}
			}
		}
		if (wakeup)
			thread._wakeup();
	}

	/// <summary>
	/// Frees roughly remove_mem in two phases. First it enqueues every loaded object or point cloud
	/// fragment that was not used in the current tick, with a priority based on size and distance.
	/// Then it dequeues items, releasing fragments and queuing unload work, until the counter
	/// reaches remove_mem or the queue is empty.
	/// </summary>
	private void threadGC(long remove_mem)
	{
		// remove not accessible fragments
		// 1) make priority queue
		foreach (Cad cad in cads)
		{
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
			{
				if (instanceCadPart.AccessibleDraw)
				{
					if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
					{
						// priority by distance to any aabb
						var cadPart = instanceCadPartRegular.cadPart;
						// The camera is mapped into instance space, so distances are measured
						// against local, unquantized AABBs.
						Vector3 cameraPos = instanceCadPart.matrix_inverse.
							MultiplyPoint3x4(thread.CameraPos);
						int objs_count = instanceCadPartRegular.objConsts.Length;
						for (int indxObj = 0; indxObj < objs_count; indxObj++)
						{
							ObjRegularAccess objAcc = new ObjRegularAccess(instanceCadPartRegular, indxObj);
							ObjRegularConst objAccConst = objAcc.Const;
							// An object stamped this tick with a colour that is not hidden was
							// used by the current work list and is not a candidate.
							if (objAcc.strategy_tick == strategy.cur_tick &&
								VisibleColor.Hide(objAcc.thread_visible_color) == false)
								continue; // already processed during render

							// application will remove not processed elements

							// any fragment LoadPhase_Loaded
							bool is_fragment_loaded = false;
							// An object qualifies if any of its fragment slots holds a loaded
							// fragment.
							int indxFrag = objAccConst.ofragment_index;
							for (int indxFrag2 = 0; indxFrag2 < objAccConst.fragment_count; indxFrag2++)
							{
								var fragment = instanceCadPartRegular.ofragments[indxFrag];
								if (fragment != null && fragment.IsLoaded)
								{
									is_fragment_loaded = true;
									break;
								}
								indxFrag++;
							}

							if (is_fragment_loaded)
							{
								ObjectMem obj = cadPart.getObject(indxObj);
								QuantizedBvh tree = cadPart.tree;
								QuantizedBvh.Node
									node = tree.m_quantizedContiguousNodes[obj.tree_index];
								Vector3 aabbMin = tree.unQuantize(ref node.aabbMin)
									, aabbMax = tree.unQuantize(ref node.aabbMax);
								// Priority is the squared AABB size over the squared camera
								// distance. For example, AABB (0,0,0)-(2,2,1) gives size 9 and
								// center (1,1,0.5). A camera at (1,1,3.5) gives distance 9, so the
								// priority is 1. A zero distance is replaced by 1 to avoid
								// division by zero.
								float objSqrSize = (aabbMax - aabbMin).sqrMagnitude;
								Vector3 objCenter = (aabbMax + aabbMin) * 0.5f;
								float sqrDistCam = (objCenter - cameraPos).sqrMagnitude;
								if (sqrDistCam == 0.0f)
									sqrDistCam = 1.0f;
								float priority = objSqrSize / sqrDistCam;
								thread.priorityStackGC.Enqueue(new PriorityQueueGC.Item
								{
									objId = new ObjID(instanceCadPartRegular.index, indxObj),
									priority = priority,
									requered = VisibleColor.Required(objAcc.thread_visible_color) ? 1 : -1,
								});
							}
						}
					} else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
					{
						// priority by distance to any aabb
						var cadPart = instanceCadPartPointCloud.cadPart;
						Vector3 cameraPos = instanceCadPart.matrix_inverse.
							MultiplyPoint3x4(thread.CameraPos);
						for (int indxObj = 0; indxObj < cadPart.fragments.Length; indxObj++)
						{
							var fragment = cadPart.fragments[indxObj];
							// Point cloud fragments are skipped if they were used this tick or are
							// not loaded. Their items are always marked not required (-1).
							if (fragment.strategy_tick == strategy.cur_tick ||
							    fragment.IsLoaded == false)
								continue;

							var fragmentPointCloud = (FragmentPointCloud)fragment;
							
							PointCloudTree.Node node = new PointCloudTree.Node(fragmentPointCloud.def.node_address);

							cadPart.tree.getNodeAABB(node, out var minVertex, out var maxVertex);
							Vector3 objDims = maxVertex - minVertex;
							float objSqrSize = objDims.sqrMagnitude;
							Vector3 objCenter = (maxVertex + minVertex) * 0.5f;
							float sqrDistCam = (objCenter - cameraPos).sqrMagnitude;
							if (sqrDistCam == 0.0f)
								sqrDistCam = 1.0f;
							float priority = objSqrSize / sqrDistCam;
							thread.priorityStackGC.Enqueue(new PriorityQueueGC.Item
							{
								objId = new ObjID(instanceCadPartPointCloud.index, indxObj),
								priority = priority,
								requered = -1,
							});
						}
					}
				}
			}
		}

		// strategy.cur_check_frustum_mem is reset to 0 and serves as the stopping measure against
		// remove_mem.
		strategy.cur_check_frustum_mem = 0;
		while (thread.priorityStackGC.Count > 0 && strategy.cur_check_frustum_mem < remove_mem)
		{
			var listItem = thread.priorityStackGC.Dequeue();
			ObjRegularAccess objRegularAccess;
			ObjPointCloudAccess objPointCloudAccess;
			GetObjAccess(listItem.objId, out objRegularAccess, out objPointCloudAccess);
			if (objRegularAccess.IsValid)
			{
				CadPartRegular cadPart = objRegularAccess.instanceCadPart.cadPart;
				ObjRegularConst objAccConst = objRegularAccess.Const;
				int ofragment_index = objAccConst.ofragment_index;
				for (int indxFrag2 = 0; indxFrag2 < objAccConst.fragment_count; indxFrag2++)
				{
					Fragment fragment = objRegularAccess.instanceCadPart.ofragments[ofragment_index];
					if (fragment != null && fragment.IsLoaded)
					{
						objRegularAccess.instanceCadPart.ofragments[ofragment_index] = null;
						// MemCheckGC is called only for the last remaining use, before UnUse drops
						// it.
						if (fragment.useCounter == 1)
							fragment.MemCheckGC(cadPart);
						fragment.UnUse(cadPart);
						if (fragment.IsUnloadingMeshOrMaterial(cadPart))
						{
							lock (worksList)
								worksList.AddFirst(new FragmentLoad
								{
									cadPart = cadPart,
									fragment = fragment,
								});
						}
						// Once the target is exceeded, this break ends the fragment loop, and the
						// outer while condition then stops the dequeueing.
						if (strategy.cur_check_frustum_mem > remove_mem)
							break;
					}
					ofragment_index++;
				}
			} else if (objPointCloudAccess.IsValid)
			{
				CadPartPointCloud cadPart = objPointCloudAccess.instanceCadPart.cadPart;
				var fragment = cadPart.fragments[objPointCloudAccess.indxFragment];

				if (fragment.IsLoaded)
				{
					if (fragment.useCounter > 0)
					{
						if (fragment.useCounter == 1)
							fragment.MemCheckGC(cadPart);
						fragment.UnUse(cadPart);
					}
					if (fragment.IsUnloading)
					{
						lock (worksList)
							worksList.AddFirst(new FragmentLoad
							{
								cadPart = cadPart,
								fragment = fragment,
							});
					}
				}
			}
		}
		// Leftover candidates are discarded so the next call starts with an empty queue.
		thread.priorityStackGC.Clear();
	}

	/// <summary>
	/// Polls every 30 ms while ThreadData.Guard shows more than one registered worker, so a new
	/// worker waits for a previous one to exit. It then steps until Run is cleared. On exit it
	/// unregisters and nulls thread.thread, which threadStop waits for.
	/// </summary>
	private void threadLoop()
	{
		while (thread.Run)
		{
			bool wait;
			lock (ThreadData.GuardLock) { wait = ThreadData.Guard > 1; }
			if (wait)
				Thread.Sleep(30);
			else
				break;
		}
		while (thread.Run)
			threadStepN();

		lock (ThreadData.GuardLock) { ThreadData.Guard--; }
		thread.thread = null;
	}
	private void threadStart()
	{
		// Guard is incremented before Run is set and the thread starts. If an old worker is still
		// exiting, Guard reads 2 and the new loop sleeps.
		thread.thread = new Thread(threadLoop);
		lock (ThreadData.GuardLock) { ThreadData.Guard++; }
		thread.Run = true;
		thread.thread.IsBackground = true;
		thread.thread.Start();

		// The loader runs on its own background thread. threadStop detects its end through
		// threadLoadingActive.
		new Thread(threadLoadLoop) { IsBackground = true }.Start();

		// This initial wakeup releases the first step if it would otherwise block on the event.
		thread._wakeup();
	}
	private void threadStop()
	{
		if (thread.Run)
		{
			// Clearing Run and then signalling both events releases the worker and the loader from
			// their waits.
			thread.Run = false;
			thread._wakeup();
			// stop thread.LoadListEvent
			thread.LoadListEvent.Set();

			// The method spins in 10 ms sleeps until threadLoop has nulled its thread and the
			// loader has cleared threadLoadingActive.
			while (thread.thread != null || thread.threadLoadingActive)
				Thread.Sleep(10);
		}

		if (cads != null)
		{
			// Storage close failures are ignored, so teardown continues.
			try
			{
				foreach (var cadInstance in cads)
				{
					foreach (var instanceCadPart in cadInstance.cadParts)
					{
						if (instanceCadPart.storage != null)
						{
							instanceCadPart.storage.Close();
							instanceCadPart.storage = null;
						}
					}
				}
			}
			catch (Exception e) { ;}
			
			// Textures are cancelled first. Then combined fragments in instance slots, cadPart
			// fragments and materials are deleted.
			SceneBuilder_CancelTextures();
			foreach (var cadInstance in cads)
			{
				if(cadInstance.instanceCadParts != null)
				foreach (var instanceCadPart in cadInstance.instanceCadParts)
				{
					if(instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
						if (instanceCadPartRegular.ofragments != null)
						foreach (var fp in instanceCadPartRegular.ofragments)
						{
							if (fp is FragmentCombine fpc)
								fpc.delete(instanceCadPartRegular.cadPart);
						}
				}

				if (cadInstance.cadParts != null)
					foreach (var cadPart in cadInstance.cadParts)
					{
						if (cadPart.fragments != null)
							foreach (var f in cadPart.fragments)
								f.delete(cadPart);

						if (cadPart.materials != null)
							foreach (var i in cadPart.materials)
								i.delete();
					}
			}

		}

		// The buffer pools are emptied and thread state is cleared last, after both threads have
		// stopped.
		fragmentBuf_PoolClear();
		fragmentCombine_PoolClear();

		thread.clear();
	}

	/// <summary>
	/// Returns null when the point's entity has no zone mapping.
	/// </summary>
	public ZoneData FindZoneByPoint(Vector3 center)
	{
		var entityID = findEntityByPoint(center, objToEntityZoneMap);
		if(entityToZoneMap.TryGetValue(entityID, out ZoneData zoneData))
			return zoneData;
		return null;
	}


	/// <summary>
	/// With checkRequires, the update is skipped when nothing changed. The inner call receives
	/// false for its check.
	/// </summary>
	public async Task<ResultInfo> UpdateZonesAsync(CancellationToken cancellationToken, bool checkRequires = true)
	{
		if (checkRequires && IsRequiresUpdateZones == false)
			return ResultInfo.Ok;
		return await treeModelSceneImpl.UpdateZonesAsync(cancellationToken, false);
	}

	/// <summary>
	/// Returns true when the stored search set GUID differs from the settings (nulls compared
	/// safely) or the search set API change counter has moved.
	/// </summary>
	public bool IsRequiresUpdateZones
	{
		get
		{
			var settings = global::project.settings.VisualTabModelImpl.Instance.Zones;
			if(zonesSearchSetRef?.GUID != settings.SearchSetRef?.GUID)
				return true;
			if(zonesCacheSearchSetsApiChangesCounter != vim.Marker.api.SearchSets.ChangesCounter)
				return true;
			return false;
		}
	}
	public bool IsExistZones
	{
		get
		{
			var settings = global::project.settings.VisualTabModelImpl.Instance.Zones;
			return settings.SearchSetRef != null;
		}
	}
	public bool IsExistZonesCache
	{
		get
		{
			return zones.Count > 0;
		}
	}

	public IReadOnlyCollection<ZoneData> ZonesCache => zones;

	/// <summary>
	/// The handle pins the object, so it stays in place until the caller frees the handle.
	/// </summary>
	private static GCHandle GCHandleAlloc(object obj)
	{
		return GCHandle.Alloc(obj, GCHandleType.Pinned);
	}

	private static IntPtr GCHandleAddr(GCHandle handle)
	{
		return handle.AddrOfPinnedObject();
	}

	/// <summary>
	/// Lazily recomputes, under lock(this), the union of world-space bounds of all drawable
	/// instances. It does this when the box is invalid or loadUnloadCounter has changed. With no
	/// drawable instances, the previous box values remain and are marked valid.
	/// </summary>
	public void GetAaBbObjects(out Vector3 aabbMin, out Vector3 aabbMax)
	{
		lock (this)
		{
			if (!sceneAabbValid || sceneLoadUnloadCounter != loadUnloadCounter)
			{
				bool first = true;
				foreach (Cad cad in cads)
				{
					foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
					{
						if (!instanceCadPart.AccessibleDraw)
							continue;

						Vector3 partMin = default(Vector3);
						Vector3 partMax = default(Vector3);
						if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
						{
							partMin = instanceCadPartRegular.cadPart.tree.m_bvhAabbMin;
							partMax = instanceCadPartRegular.cadPart.tree.m_bvhAabbMax;
						}
						else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
						{
							partMin = instanceCadPartPointCloud.cadPart.tree.m_AabbMin;
							partMax = instanceCadPartPointCloud.cadPart.tree.m_AabbMax;
						}

						// The instance's local tree bounds are transformed by its matrix into
						// world space.
						Bounds bounds = EntitiesFactoryCad.TransformMinMax(partMin, partMax, instanceCadPart.matrix);
						Vector3 boundsMin = bounds.min;
						Vector3 boundsMax = bounds.max;
						if (first)
						{
							first = false;
							sceneAabbMin = boundsMin;
							sceneAabbMax = boundsMax;
						}
						else
						{
							sceneAabbMin = Vector3.Min(sceneAabbMin, boundsMin);
							sceneAabbMax = Vector3.Max(sceneAabbMax, boundsMax);
						}
					}
				}
				sceneAabbValid = true;
				sceneLoadUnloadCounter = loadUnloadCounter;
			}
		}
		// The outputs are read after the lock is released.
		aabbMin = sceneAabbMin;
		aabbMax = sceneAabbMax;
	}

	/// <summary>
	/// Returns false, with zero vectors, when the object has no tree node (tree_index below 0).
	/// Otherwise it returns its node's unquantized box in world space.
	/// </summary>
	private bool Obj_GetAABB(ObjRegularAccess obj, out Vector3 aabbMin, out Vector3 aabbMax)
	{
		CadPartRegular cadPart = obj.instanceCadPart.cadPart;
		ObjectMem objectMem = cadPart.getObject(obj.indxObj);
		if (objectMem.tree_index < 0)
		{
			aabbMin = default(Vector3);
			aabbMax = default(Vector3);
			return false;
		}
		QuantizedBvh tree = cadPart.tree;
		QuantizedBvh.Node node = tree.m_quantizedContiguousNodes[objectMem.tree_index];
		Vector3 nodeMin = tree.unQuantize(ref node.aabbMin);
		Vector3 nodeMax = tree.unQuantize(ref node.aabbMax);
		Bounds bounds = EntitiesFactoryCad.TransformMinMax(nodeMin, nodeMax, obj.instanceCadPart.matrix);
		aabbMin = bounds.min;
		aabbMax = bounds.max;
		return true;
	}

	public bool Obj_ComputeFootprintPosAndRadius(ObjID objId, out Vector3 bottomCenter, out float rHorisontal)
	{
		ObjRegularAccess objAccess;
		if (!GetObjRegularAccess(objId, out objAccess))
		{
			bottomCenter = default(Vector3);
			rHorisontal = 0f;
			return false;
		}
		Vector3 aabbMin, aabbMax;
		if (!Obj_GetAABB(objAccess, out aabbMin, out aabbMax))
		{
			bottomCenter = default(Vector3);
			rHorisontal = 0f;
			return false;
		}
		// The box is flattened onto its bottom. For example, min (0,0,0) and max (4,3,2) become
		// max (4,0,2), giving center (2,0,1) and radius sqrt(20)/2 ≈ 2.24.
		aabbMax.y = aabbMin.y;
		bottomCenter = (aabbMin + aabbMax) * 0.5f;
		rHorisontal = (aabbMax - aabbMin).magnitude * 0.5f;
		return true;
	}
}
