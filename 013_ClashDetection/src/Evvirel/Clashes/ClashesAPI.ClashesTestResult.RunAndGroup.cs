/*
 * Runs a clash test against the scene tree model, reconciles its results with the clashes already
 * stored, and splits clashes into named groups. RunTestOperation.run prepares the context and
 * customization, then indexes the existing clashes by a sorted pair key. It starts the tree-model
 * test with RunTestScope.AddFoundPair as the callback, marks clashing entries that were not found
 * again as resolved, and hands off to FinishRun on a worker thread. groupByProperty splits a clash
 * list by the attribute value of one selected object per clash. makeGroupName builds a display
 * name from the first clash of a group. runAndSyncStatus performs the group-extension and manual
 * reopen checks off the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using SQLite;
using ralveto.db;
using static ralveto.Project.Props5;
using amazon.lib;
using vim;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		public sealed partial class ClashesTestResult : IClashesTestResult
		{
			/// <summary>
			/// Runs makeGroupExts and then checkManualRemovedClosedReopenedIssues inside Task.Run.
			/// A non-OK result from the check is returned as is. Any exception is logged and
			/// becomes a SqlError result that carries the exception.
			/// </summary>
			async Task<ResultInfo> runAndSyncStatus(SQLiteConnection dbc, ProgressData progress, bool isRunAndSyncOperation, CancellationToken cancellationToken)
			{
				// The watch starts before Task.Run, so the recorded time also includes
				// makeGroupExts and the wait for a pool thread.
				Stopwatch watchManualReopened = Stopwatch.StartNew();
				ResultInfo ri = await Task.Run(
					() =>
					{
						try
						{
							makeGroupExts();
							ResultInfo result = checkManualRemovedClosedReopenedIssues(cancellationToken);
							watchManualReopened.Stop();
							progress.stats.debugCheckManualRemovedClosedReopenedIssuesElaspsed = watchManualReopened.ElapsedMilliseconds;

							if (!result.IsOk)
								return result;

							return ResultInfo.Ok;
						}
						catch (Exception e)
						{
							Log.Write(e.ToString());
							return new ResultInfo(Result.SqlError, e.Message, e);
						}
					}, cancellationToken);

				return ri;
			}

			/// <summary>
			/// Builds the name by appending one text part per format item, in list order, taken
			/// from the first clash only. Items with unknown keys, or that yield no text, add
			/// nothing. The clashes list must not be empty, because clashes[0] is read without a
			/// check.
			/// </summary>
			private static async Task<(ResultInfo, string)> makeGroupName(List<Clash> clashes, SClashesTestGrouping grouping)
			{
				Clash first = clashes[0];
				List<SClashesNameFormatItem> format = grouping.NameFormat;
				StringBuilder name = new StringBuilder();

				if (format != null)
				{
					foreach (SClashesNameFormatItem item in format)
					{
						string part = null;
						switch (item.Key)
						{
							// Key 0 appends the item's literal text unchanged.
							case 0:
								part = item.Text;
								break;
							// Keys 1–4 pick an entity: 1 is FirstObject(false), 2 is
							// FirstObject(true), 3 is Geometry(false), 4 is Geometry(true). Only
							// the first returned id is named.
							case 1:
							case 2:
							case 3:
							case 4:
							{
								List<EntityID> ids = new List<EntityID>();
								switch (item.Key)
								{
									case 2:
										first.FirstObject(true, ids);
										break;
									case 3:
										first.Geometry(false, ids);
										break;
									case 4:
										first.Geometry(true, ids);
										break;
									default:
										first.FirstObject(false, ids);
										break;
								}

								if (ids.Count > 0)
									part = SceneProps.Instance.GetEvvirelName(ids[0]);
								break;
							}
							// Keys 5–10 use a location property of the first clash, with a fixed
							// fallback text when the property is null.
							case 5:
								part = first.Level ?? "No level";
								break;
							case 6:
								part = first.ClosestGrid?.GridPair.ToString() ?? "No grid";
								break;
							case 7:
								part = first.Room ?? "No room";
								break;
							case 8:
								part = first.Zone ?? "No zone";
								break;
							case 9:
								part = first.Area ?? "No area";
								break;
							case 10:
								part = first.Space ?? "No space";
								break;
							// Keys 11–14 select an object the same way as keys 1–4, then format
							// the value of the item's condition attribute for it. They add nothing
							// when there is no condition or no object.
							case 11:
							case 12:
							case 13:
							case 14:
							{
								if (item.Condition == null)
									break;

								List<EntityID> ids = new List<EntityID>();
								switch (item.Key)
								{
									case 12:
										first.FirstObject(true, ids);
										break;
									case 13:
										first.Geometry(false, ids);
										break;
									case 14:
										first.Geometry(true, ids);
										break;
									default:
										first.FirstObject(false, ids);
										break;
								}

								if (ids.Count <= 0)
									break;

								Attrib attrib = item.Condition.GetAttrib();
								SceneBuilder.TreeModelResultQuickAttribValues values = await SceneProps.Instance.GetQuickAttribValuesAsync(new List<EntityID> { ids[0] }, new List<AttribBase> { attrib }, false, (AttribBase.FlagsEnum)item.Condition.Flags, null, 0d, true);
								// A cancel in the attribute query aborts naming with UserCancel.
								// Every other non-OK result becomes SqlError. In both cases the
								// name is empty.
								switch (values.Result)
								{
									case SceneBuilder.TreeModelResult.UserCancel:
										return (new ResultInfo(Result.UserCancel, null, null), string.Empty);
									case SceneBuilder.TreeModelResult.OK:
										break;
									default:
										return (new ResultInfo(Result.SqlError, null, null), string.Empty);
								}

								// If Props is null, the lifted comparison is false, so this also
								// yields "No value". A null value or an empty formatted value
								// yields "Empty".
								if (values.Items[0].Props?.Count > 0)
								{
									Value value = values.Items[0].Props[0].Value;
									if (value != null)
										part = UnitsConverter.FormatValueToString(value);
									if (string.IsNullOrEmpty(part))
										part = "Empty";
								}
								else
								{
									part = "No value";
								}
								break;
							}
						}

						if (!string.IsNullOrEmpty(part))
							name.Append(part);
					}
				}

				string groupName = name.ToString();
				// An empty or whitespace-only result, including the case of a null format, falls
				// back to "Group".
				if (string.IsNullOrWhiteSpace(groupName))
					groupName = "Group";

				return (ResultInfo.Ok, groupName);
			}

			/// <summary>
			/// Appends to result one list per distinct attribute value, and then one list of
			/// clashes that have no value. The context dictionaries and groupNoProp are used as
			/// scratch space and are left empty or replaced, so the context can be reused. A failed
			/// attribute query returns before anything is added to result.
			/// </summary>
			private static async Task<ResultInfo> groupByProperty(MetadataContext context, List<Clash> lst, SClashesTestGrouping.Item groupingItem, Attrib attrib, List<List<Clash>> result)
			{
				Dictionary<EntityID, Value> values = new Dictionary<EntityID, Value>();
				List<EntityID> ids = new List<EntityID>();
				List<EntityID> objects = new List<EntityID>();

				foreach (Clash clash in lst)
				{
					objects.Clear();
					switch (groupingItem.Property.Select)
					{
						case 1:
							clash.FirstObject(true, objects);
							break;
						case 2:
							clash.Geometry(false, objects);
							break;
						case 3:
							clash.Geometry(true, objects);
							break;
						default:
							clash.FirstObject(false, objects);
							break;
					}

					// ids stays index-aligned with lst. A clash without an object gets the
					// placeholder id (-1, -1, 0). That id is never a key in values, so the clash
					// lands in groupNoProp.
					if (objects.Count > 0)
					{
						EntityID id = objects[0];
						ids.Add(objects[0]);
						// values holds each distinct entity once, so each object is queried only
						// once even when many clashes share it.
						if (!values.ContainsKey(id))
							values.Add(id, null);
					}
					else
					{
						ids.Add(new EntityID(-1, -1, 0));
					}
				}

				SceneBuilder.TreeModelResultQuickAttribValues attribValues = await SceneProps.Instance.GetQuickAttribValuesAsync(new List<EntityID>(values.Keys), new List<AttribBase> { attrib }, false, (AttribBase.FlagsEnum)groupingItem.Property.Condition.Flags, null, 0d, true);
				if (attribValues.Result != SceneBuilder.TreeModelResult.OK)
					return SceneBuilder.TreeModelResult2ResultInfo(attribValues.Result);

				// The dictionary is refilled only with entities whose first property has a
				// non-null value. A missing key later means "no value".
				values.Clear();
				foreach (SceneBuilder.TreeModelResultQuickAttribValues.Item item in attribValues.Items)
				{
					if (item.Props.Count > 0 && item.Props[0].Value != null)
						values.Add(item.EntityID, item.Props[0].Value);
				}

				int count = lst.Count;
				// value_type chooses the comparison: 1, 3 and 6 group by exact Long, 4 and 5 by
				// exact String, and 2 and 7–10 by Double within a tolerance. Any other type keeps
				// the whole list as one group.
				switch (attrib.value_type)
				{
					case 1:
					case 3:
					case 6:
					{
						for (int i = 0; i < count; i++)
						{
							Value value;
							if (values.TryGetValue(ids[i], out value))
							{
								long key = value.Long;
								List<Clash> group;
								if (context.groupsByLong.TryGetValue(key, out group))
									group.Add(lst[i]);
								else
									context.groupsByLong.Add(key, new List<Clash> { lst[i] });
							}
							else
							{
								context.groupNoProp.Add(lst[i]);
							}
						}

						foreach (List<Clash> group in context.groupsByLong.Values)
							result.Add(group);
						context.groupsByLong.Clear();
						break;
					}
					case 4:
					case 5:
					{
						for (int i = 0; i < count; i++)
						{
							Value value;
							if (values.TryGetValue(ids[i], out value))
							{
								// A null string is keyed as empty, so null and "" values share one
								// group.
								string key = value.String ?? string.Empty;
								List<Clash> group;
								if (context.groupsByString.TryGetValue(key, out group))
									group.Add(lst[i]);
								else
									context.groupsByString.Add(key, new List<Clash> { lst[i] });
							}
							else
							{
								context.groupNoProp.Add(lst[i]);
							}
						}

						foreach (List<Clash> group in context.groupsByString.Values)
							result.Add(group);
						context.groupsByString.Clear();
						break;
					}
					case 2:
					case 7:
					case 8:
					case 9:
					case 10:
					{
						// Each group is seeded by the first pending clash that has a value. Later
						// pending clashes join the group if they are within epsilon of that seed,
						// not of the last member. For example, 1.0, 1.0000005 and 2.0 give {1.0,
						// 1.0000005} and {2.0}.
						const double epsilon = 1e-06;
						// After Invert, set bits mark clashes that are not yet placed in a group.
						ArrayStates pending = new ArrayStates(count);
						pending.Invert();

						int index = 0;
						while (index >= 0)
						{
							Value value;
							if (values.TryGetValue(ids[index], out value))
							{
								double current = value.Double;
								List<Clash> group = new List<Clash> { lst[index] };
								pending.Set(index, false);

								int next = pending.NextSetBit(index + 1);
								while (next >= 0 && next < count)
								{
									double other = 0d;
									Value otherValue;
									if (values.TryGetValue(ids[next], out otherValue))
										other = otherValue.Double;

									if (Math.Abs(current - other) <= epsilon)
									{
										group.Add(lst[next]);
										pending.Set(next, false);
									}
									next = pending.NextSetBit(next + 1);
								}
								result.Add(group);
							}
							index = pending.NextSetBit(index + 1);
						}

						// Clashes still pending were never seeds or members, so they have no value
						// and go to groupNoProp.
						index = pending.NextSetBit(0);
						while (index >= 0)
						{
							context.groupNoProp.Add(lst[index]);
							index = pending.NextSetBit(index + 1);
						}
						break;
					}
					default:
						result.Add(lst);
						break;
				}

				// The list object itself is added to result, so the context gets a fresh list
				// instead of clearing one that result now owns.
				if (context.groupNoProp.Count > 0)
				{
					result.Add(context.groupNoProp);
					context.groupNoProp = new List<Clash>();
				}

				return ResultInfo.Ok;
			}

			/// <summary>
			/// Holds the inputs of one test run: the owning result, the cancellation token, the
			/// statistics and the progress that run updates.
			/// </summary>
			internal sealed class RunTestOperation
			{
				public ClashesTestResult owner;
				public CancellationToken cancellationToken;
				public RunTestStat runStat;
				public ProgressData progress;
				public bool isRunAndSyncOperation;

				/// <summary>
				/// The order of steps matters. The key map is filled before the tree-model test
				/// starts, so it is ready during the test, and it is released only after the
				/// resolved check.
				/// </summary>
				internal async Task<ResultInfo> run(SQLiteConnection dbc)
				{
					RunTestScope scope = new RunTestScope();
					scope.operation = this;
					scope.dbc = dbc;

					var prepared = await owner.prepareContextAndCustomForRunOrRegroup(cancellationToken, true);
					ResultInfo ri = prepared.Item1;
					scope.context = prepared.Item2;
					scope.custom = prepared.Item3;
					if (!ri.IsOk)
						return ri;

					// The key combines the scene bind ids of both sides with either first-object
					// or geometry ids, depending on Rule.IsCollideAsFirstObject.
					scope.mapByEvvirelId = new Dictionary<ClashSorted, Clash>(owner.clashes.Count);
					List<Clash> duplicates = new List<Clash>();
					foreach (KeyValuePair<Guid, Clash> pair in owner.clashes)
					{
						Clash clash = pair.Value;
						// The found flag is cleared for every clash, so any clash whose flag is
						// still false after the test counts as not found in this run.
						clash.internal_body.finded = false;
						clash.IsNew = false;
						SClash body = clash.body;
						ClashSorted key = new ClashSorted(
							body.sceneBindUniqueIdA,
							scope.custom.Rule.IsCollideAsFirstObject ? body.firstObjectA_evvirel_id : body.geometryA_evvirel_id,
							body.sceneBindUniqueIdB,
							scope.custom.Rule.IsCollideAsFirstObject ? body.firstObjectB_evvirel_id : body.geometryB_evvirel_id);

						// When two stored clashes map to the same key, the first keeps the map
						// slot. Later ones are only counted in evvirelIdDublicatesCount.
						if (scope.mapByEvvirelId.ContainsKey(key))
							duplicates.Add(clash);
						else
							scope.mapByEvvirelId.Add(key, clash);
					}

					if (duplicates.Count > 0)
						runStat.evvirelIdDublicatesCount += duplicates.Count;

					scope.token = new SceneBuilder.TreeModelCancelToken();
					// A cancel on the caller's token is forwarded to the tree model through
					// scope.cancel and scope.token.
					cancellationToken.Register(scope.cancel);
					progress.state = ProgressState.CLASH_DETECTION;
					scope.foundAt = DateTime.UtcNow;

					SceneBuilder.TreeModelResult testResult = await SceneBuilder.Instance.TreeModel.RunClashesTestAsync(scope.token, scope.custom, progress, scope.AddFoundPair);
					if (testResult != SceneBuilder.TreeModelResult.OK)
						return SceneBuilder.TreeModelResult2ResultInfo(testResult);

					// A clash that was clashing but not found in this run is switched off and
					// counted in clashesResolved.
					foreach (KeyValuePair<Guid, Clash> pair in owner.clashes)
					{
						Clash clash = pair.Value;
						if (!clash.internal_body.finded && clash.IsClashing)
						{
							clash.IsClashing = false;
							runStat.clashesResolved++;
						}
					}

					scope.mapByEvvirelId = null;
					duplicates = null;

					// FinishRun runs synchronously on a pool thread, and its ResultInfo becomes
					// the result of run.
					return await Task.Run(() => scope.FinishRun());
				}
			}

			internal sealed partial class RunTestScope
			{
				public SceneBuilder.TreeModelCancelToken token;
				public SClashesTestCustomization custom;
				public SQLiteConnection dbc;
				public DateTime foundAt;
				public RunTestOperation operation;

				/// <summary>
				/// Asks the tree model to cancel the test tied to this scope's token. If
				/// SceneBuilder.Instance or its TreeModel is null, nothing happens.
				/// </summary>
				internal void cancel()
				{
					SceneBuilder.Instance?.TreeModel?.Cancel(token);
				}
			}
		}
	}
}
