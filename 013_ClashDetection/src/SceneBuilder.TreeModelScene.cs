/*
 * Runs one clash test rule over the selected scene objects. The selection and both kinds of ignore
 * rules are prepared first, and a failure in any of them ends the run. Broad-phase tree states are
 * then set up, and a job is built for each candidate pair, both regular part against regular part
 * and point cloud against regular part. All jobs run in parallel until every one has finished.
 * Found pairs go to the caller's accum callback, and request_end runs on every exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using UnityEngine;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using amazon.lib;
using vim;
using static ralveto.Project.Props5.DBConnection;
using static ralveto.Utils;
using System.Runtime.InteropServices;
using Vector3 = UnityEngine.Vector3;


//  Построитель сцены
public sealed partial class SceneBuilder {


	private partial class TreeModelScene :
		ITreeModel,
		ISceneProps,
		IHeads,
		ITreeModelSwitchback
	{

		//  Высчитывание коллизий для ClashesTest
		async Task<TreeModelResult> RunClashesTestInBackgroundAsync(
			TreeModelCancelToken token, Evvirel.Clashes.SClashesTestCustomization sCustom, ClashesPairRules rule, Evvirel.Clashes.ClashesAPI.ProgressData progress,
			Evvirel.Clashes.ClashesAPI.RunTestStat runStat, Func<ClashesPair, bool> accum, Action onProgressPushed
		) {
			// Max-distance (unique object) mode is the rule's BestMatchOnly flag.
			bool allowedMaxDist = (rule.optTestTypeFlags & Evvirel.Clashes.TestRuleFlags.BestMatchOnly) != 0;
			// Each prepare stage treats OK as continue and returns UnexpectedError as is; any
			// other result becomes UserCancel.
			try {

				switch(await prepareSelection4ClashesTest(sCustom)) {
					case TreeModelResult.OK:
					break;
					case TreeModelResult.UnexpectedError:
						return TreeModelResult.UnexpectedError;
					default:
						return TreeModelResult.UserCancel;
				}

				switch(await prepareBothSearchSetIgnoreRules4ClashesTest(sCustom)) {
					case (TreeModelResult.OK, var rules):
						// The ignore rules are stored on rule before any job is built, because
						// every job receives that same rule object.
						rule.BothSearchSetIgnoreRules = rules;
					break;
					case (TreeModelResult.UnexpectedError, _):
						return TreeModelResult.UnexpectedError;
					default:
						return TreeModelResult.UserCancel;
				}

				switch(prepareBothPropertyIgnoreRules4ClashesTest(sCustom)) {
					case (TreeModelResult.OK, var rules):
						rule.BothPropertyIgnoreRules = rules;
					break;
					case (TreeModelResult.UnexpectedError, _):
						return TreeModelResult.UnexpectedError;
					default:
						return TreeModelResult.UserCancel;
				}
			
				var numSelectedA = countSelected4ClashesTest(0);
				var numSelectedB = countSelected4ClashesTest(1);
				// The counts are added rather than assigned, so runStat totals accumulate across
				// calls that share it.
				runStat.selectedACount += numSelectedA;
				runStat.selectedBCount += numSelectedB;

				using(new ralveto.Utils.LogStopwatch("RunTestAsync.ClashesPrepareTreeStatesForBroadPhase")) {
					ClashesPrepareTreeStatesForBroadPhase(rule.RequireNumObjects);
				}

				// If cancellation was already requested, no jobs are built and the method reports
				// UserCancel.
				if( userCancelState.request==false ) {

					var jobs = new List<Action>();
					var jobs_task = new List<Task>();

					//  .полное перечисление элементов с формированием списка заданий поиска пар
					using( new ralveto.Utils.LogStopwatch($"RunTestAsync.FindPairs {numSelectedA} <-> {numSelectedB}")) {
						
						foreach((var instanceCadPartRegularA, var id) in GetInstancesCadPartRegular(0)) {

							//  -два объекта одной модели (essentially the same) не должны находиться в списке одновременно

							//  .потенциально могут быть коллизии с instanceCadPartRegularA
							if( instanceCadPartRegularA.clashesData.IsExistSelected() ) {

								// B is enumerated from A's id, or from the next id when
								// NotCollideInSameModel is set.
								var id_B = id;
								if(rule.NotCollideInSameModel) {
									id_B++;
								}

								// A job is made only when A has a selection under one
								// IsExistSelected argument (false or true) and B has one under the
								// other, in either order.
								foreach ((var instanceCadPartRegularB, var _) in GetInstancesCadPartRegular(id_B)) {

									//  .A не может быть B, проверяем что выделение присутствует
									if(
										instanceCadPartRegularA.clashesData.IsExistSelected(false) && instanceCadPartRegularB.clashesData.IsExistSelected(true) ||
										instanceCadPartRegularA.clashesData.IsExistSelected(true) && instanceCadPartRegularB.clashesData.IsExistSelected(false)
									) {
										// Jobs run later on thread-pool threads, so accum,
										// progress and the captured instances may be used by
										// several jobs at once.
										jobs.Add(()=> {
											instanceCadPartRegularA.clashesData.FindPairs(
												instanceCadPartRegularB, 
												rule, 
												userCancelState,
												(pair)=> {
													// In max-distance mode a found pair only increments
													// A's clash counter for objA, and false is returned
													// instead of calling accum.
													if (allowedMaxDist == true) {
														instanceCadPartRegularA.clashesData.IncNumObjClashes(pair.objA.IndxObj);
														return false;
													}

													return accum(pair);
												},
												progress
											);

											if (allowedMaxDist == true)
											{
												// After the search, each clashed object whose second
												// index is set in selectedItemsForTest[0] is
												// reported as a pair of that object with itself.
												var clasdatareg = instanceCadPartRegularA.clashesData;
												//Найти уникальные объекты
												foreach (var clashedObjPair in clasdatareg.GetClashedObjsEnumerator(rule.RequireNumObjects))
												{
													//Если objindex один и тот же, значит, объект коллизирует сам с собой
													var objindex = clashedObjPair.Item1;
													var objreqindex = clashedObjPair.Item2;

													if (!clasdatareg.selectedItemsForTest[0].IsSet(objreqindex))
													{
														continue;
													}

													var pair = new ClashesPair(new ObjID(instanceCadPartRegularA.index, objindex), new ObjID(instanceCadPartRegularA.index, objindex));
													var objInstance = new ObjRegularAccess(instanceCadPartRegularA, objindex);

													Vector3 srcMin, srcMax;
													// The pair's center is the AABB midpoint converted
													// from viewer to world coordinates. For example, min
													// (0,0,0) and max (2,4,6) give (1,2,3) before
													// conversion. If the box cannot be read, the pair is
													// still reported without a center.
													if (THIS.Obj_GetAABB(objInstance, out srcMin, out srcMax)) {
														var boxMin = srcMin;
														var boxMax = srcMax;

														var boxCenter = ((boxMax + boxMin) / 2f);
														var boxCenterVim = new vim.Vector3d(boxCenter.x, boxCenter.y, boxCenter.z);
														var boxCenterWorld = THIS.project.bind3D.ConvertViewerToWorld(boxCenterVim);
														pair.center = boxCenterWorld;
													}
													else {
														Log.WriteOnce("error getting obj box");
													}

													// The return value of accum is ignored here.
													accum(pair);
												}
											}

										});
									}
								}
							}
						}


						//  .потенциально могут быть коллизии с instanceCadPartPointCloud
						foreach(var instanceCadPartPointCloud in GetInstancesCadPartPC()) {
							// A null clashesData counts as no selection. Point-cloud jobs pass
							// accum straight through, so max-distance mode does not change them.
							if( instanceCadPartPointCloud.clashesData?.IsExistSelected()??false ) {
								foreach(var instanceCadPartRegularB in GetInstancesCadPartRegular()) {
									if(
										instanceCadPartPointCloud.clashesData.IsExistSelected(false) && instanceCadPartRegularB.clashesData.IsExistSelected(true) ||
										instanceCadPartPointCloud.clashesData.IsExistSelected(true) && instanceCadPartRegularB.clashesData.IsExistSelected(false)
									) {
										jobs.Add(()=> {
										 	instanceCadPartPointCloud.clashesData.FindPairs(
												instanceCadPartRegularB, 
												rule, 
												userCancelState,
												accum,
												progress
											);
										});
									}
								}
							}
						}
					}

					//  .выполнение списка заданий параллельно
					if(jobs.Count>0) {
						// Each job gets an equal share of the clashing step; for example, 4 jobs
						// give 0.25 each.
						progress.clashing.PushStepScale(1d/jobs.Count);
						onProgressPushed();

						foreach (var item in jobs) {
							jobs_task.Add(
								Task.Factory.StartNew(item)
							);
						}

						// WaitAll blocks until every job has ended. An exception in any job
						// surfaces here as an AggregateException and is handled by the catch
						// below.
						Task.WaitAll(jobs_task.ToArray());

						// The unique-object total sums NumObjClashes over the regular instances,
						// with a null clashesData counting as 0, and is only logged.
						if (allowedMaxDist == true) {
							var clashesCount = 0;
							foreach (var region in GetInstancesCadPartRegular()) {
								var cd = region.clashesData;
								var uniqueObjs = cd?.NumObjClashes() ?? 0;
								clashesCount += uniqueObjs;
							}
							Log.Write($"unique clashesCount={clashesCount}");
						}
					}
					else {
						Log.Write("No clash tasks!");
						// With nothing to test, the whole clashing step is completed at once.
						progress.clashing.step(1d);
					}
				}

				// A cancel requested while the jobs ran turns the result into UserCancel.
				return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
			}
			catch(Exception e) {
				// On an error the selection is cleared, and a pending cancel still takes
				// precedence over UnexpectedError.
				unSelectedAll();
				Log.Write(e.ToString());
				return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.UnexpectedError;
			}
			finally {
				// request_end runs on every path, including the early returns from the prepare
				// stages.
				request_end();
			}
		}
	}
}
