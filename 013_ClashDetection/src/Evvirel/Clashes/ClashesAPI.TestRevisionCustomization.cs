/*
 * Wraps stored clash-test records (test, revision, customization, result) in classes that add
 * lazily built views and change tracking. A ClashesTest can hold a cloud revision and a local
 * revision, and it exposes the local one when both exist. Each customization setter follows the
 * same steps: refuse if the record is read-only, write into the held struct, drop the matching
 * cached view, and record the change. The first change of each kind since setRevisionStartState
 * also stamps fresh state GUIDs on the owning revision. Unless told not to, the setter then
 * commits through Instance.cache inside a transaction, and saveChanges writes the customization
 * plus, when its GUIDs moved, the revision.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		public partial class Progress
		{
			double stepScale = 1;
			Stack<double> stackScale = new Stack<double>();
		}

		/// <summary>
		/// Holds the test record by value, so every getter reads from this instance's copy; changes
		/// only reach it through setBody or internal_body.
		/// </summary>
		public sealed class ClashesTest :
			IClashesTest
		{
			SClashesTest s;

			public Guid GUID { get { return s.GUID; } }
			public string Name { get { return s.Name; } }

			/// <summary>
			/// A test counts as local whenever no cloud revision is attached, whether or not a
			/// local one exists.
			/// </summary>
			public bool IsLocal { get { return cloud_revision == null; } }
			/// <summary>
			/// True only when both revisions are attached and their customization or result state
			/// GUIDs differ. For example, the first edit to the local customization regenerates the
			/// local CustomizationState_GUID, so it no longer equals the cloud value and this
			/// becomes true.
			/// </summary>
			public bool IsChanged
			{
				get
				{
					return
						cloud_revision != null &&
						local_revision != null &&
						(
							cloud_revision.CustomizationState != local_revision.CustomizationState ||
							cloud_revision.ResultState != local_revision.ResultState
						)
						;
				}
			}

			public string Autor { get { return s.Autor; } }
			public DateTime Created { get { return s.Created; } }

			public bool IsPublic { get { return s.IsPublic; } }
			public bool IsLocked { get { return s.IsLock; } }
			public bool IsLockedByMe { get { return s.IsMyLock; } }
			public string LockAuthor { get { return s.LockAuthor; } }
			public DateTime LockDateTime { get { return s.LockDateTime; } }

			public IEnumerable<string> Tags { get { return s.Tags; } }
			public IEnumerable<SClashesTestEditor> Editors { get { return s.Editors; } }

			public Guid LastITSyncedResultState { get { return s.LastITSyncedResultState_GUID; } }

			public IClashesTestRevision Revision { get { return revision; } }

			/// <summary>
			/// Returns a reference to the held struct so callers can change fields in place; body
			/// returns a copy, and changes made to that copy are lost.
			/// </summary>
			public ref SClashesTest internal_body { get { return ref s; } }
			public SClashesTest body { get { return s; } }
			public void setBody(SClashesTest s)
			{
				this.s = s;
			}


			/// <summary>
			/// The local revision takes precedence over the cloud one; the result is null when
			/// neither has been set.
			/// </summary>
			public ClashesTestRevision revision
			{
				get
				{
					if (local_revision == null)
						return cloud_revision;
					return local_revision;
				}
			}

			public ClashesTestRevision cloud_revision { get; private set; }
			public ClashesTestRevision local_revision { get; private set; }

			public void setLocalRevision(ClashesTestRevision Revision)
			{
				local_revision = Revision;
			}

			public void setCloudRevision(ClashesTestRevision Revision)
			{
				cloud_revision = Revision;
			}

			/// <summary>
			/// Passes the scene-load event to the active revision's customization so its
			/// scene-dependent caches are rebuilt; does nothing if either the revision or its
			/// customization is missing.
			/// </summary>
			public void onSceneLoaded()
			{
				revision?.customization?.onSceneLoaded();
			}

			public bool? PrevVisible { get; set; }

			public ClashesTest(SClashesTest s)
			{
				setBody(s);
			}

		}


		/// <summary>
		/// Wraps a revision record whose state GUIDs act as version markers;
		/// ClashesTestCustomization replaces them through internal_body when it records edits.
		/// </summary>
		public sealed class ClashesTestRevision :
			IClashesTestRevision
		{
			SClashesTestRevision s;

			public int Number { get { return s.Number; } }
			public bool IsRemoved { get { return s.IsRemoved; } }
			public string Autor { get { return s.Autor; } }
			public DateTime Created { get { return s.Created; } }

			/// <summary>
			/// CustomizationState is renewed by the first edit of any kind, while the selection and
			/// rule GUIDs below are renewed only by edits of their own kind.
			/// </summary>
			public Guid CustomizationState { get { return s.CustomizationState_GUID; } }
			public Guid CustomizationSelectionState { get { return s.CustomizationSelectionState_GUID; } }
			public Guid CustomizationRuleState { get { return s.CustomizationRuleState_GUID; } }

			public Guid ResultState { get { return s.ResultState_GUID; } }
			public Guid Result3dState { get { return s.Result3dState_GUID; } }
			public Guid ResultSelectionState { get { return s.ResultSelectionState_GUID; } }
			public Guid ResultRuleState { get { return s.ResultRuleState_GUID; } }

			public SClashesTestStat Stat { get { return s.Stat; } }

			/// <summary>
			/// The interface properties return the same objects as the lower-case properties set by
			/// setCustomization and setResult.
			/// </summary>
			public IClashesTestCustomization Customization { get { return customization; } }
			public IClashesTestResult Result { get { return result; } }

			public ClashesTestCustomization customization { get; private set; }
			public ClashesTestResult result { get; private set; }

			public void setCustomization(ClashesTestCustomization Customization)
			{
				customization = Customization;
			}

			public void setResult(ClashesTestResult Result)
			{
				result = Result;
			}


			/// <summary>
			/// Reads the same stored fields as ClashDetectionAt and ClashDetectionBy.
			/// </summary>
			public DateTime LocalCreatedAt { get { return s.ClashDetectionAt; } }
			public string LocalCreatedBy { get { return s.ClashDetectionBy; } }

			public DateTime ClashDetectionAt { get { return s.ClashDetectionAt; } }
			public string ClashDetectionBy { get { return s.ClashDetectionBy; } }

			public DateTime SyncITAt { get { return s.SyncITAt; } }
			public string SyncITBy { get { return s.SyncITBy; } }


			public Guid GUID { get { return s.GUID; } }

			/// <summary>
			/// Lets the customization overwrite state GUIDs in the stored struct directly and lets
			/// saveChanges pass it by ref to the cache update.
			/// </summary>
			public ref SClashesTestRevision internal_body { get { return ref s; } }
			public SClashesTestRevision body { get { return s; } }

			public void setBody(SClashesTestRevision s)
			{
				this.s = s;
			}

			public ClashesTestRevision(SClashesTestRevision s)
			{
				setBody(s);
			}

		}

		/// <summary>
		/// Editable test settings. LevelModel, GridModels, ClashNaming, Grouping and IgnoreRules
		/// are built on first read and kept until a flag clears. setBody clears all five flags,
		/// each setter clears its own, and onSceneLoaded clears only the two that map IDs through
		/// the scene.
		/// </summary>
		public  sealed class ClashesTestCustomization :
			IClashesTestCustomization
		{
			SClashesTestCustomization s;

			/// <summary>
			/// Builds a new list of new SetRef values on every call from set B or set A, so changes
			/// to the returned list never reach the stored record; a null stored list yields an
			/// empty list.
			/// </summary>
			public List<ralveto.Project.Props5.Search.SetRef> SearchSets(bool B)
			{
				var l = new List<ralveto.Project.Props5.Search.SetRef>();
				var init = B ? s.SearchSetsB : s.SearchSetsA;
				if (init != null)
					foreach (var it in init)
						l.Add(new ralveto.Project.Props5.Search.SetRef(it.GUID, it.path));
				return l;
			}

			public SClashesTestRule Rule { get { return s.Rule; } }

			ClashesTestLevelModel levelModel;
			bool isLevelModelValid;
			public ClashesTestLevelModel LevelModel
			{
				get
				{
					if (!isLevelModelValid)
					{
						// When IsUseThisSettings is off, the link is null. Otherwise the stored ID
						// is mapped through entityIdBySceneBindUniqueId, which depends on the
						// loaded scene, and this is why onSceneLoaded invalidates this cache.
						levelModel.LinkIdNamed = !s.LevelModel.IsUseThisSettings ? (EntityIdNamed?)null : entityIdBySceneBindUniqueId(s.LevelModel.linkIdNamed);
						levelModel.IsUseLevelAboveClash = s.LevelModel.IsUseLevelAboveClash;
						isLevelModelValid = true;
					}
					return levelModel;
				}
			}

			ClashesTestGridModels gridModels;
			bool isGridModelsValid;
			public ClashesTestGridModels GridModels
			{
				get
				{
					if (!isGridModelsValid)
					{
						
						// A null or empty stored list becomes null. Every stored ID has to
						// resolve, because .Value on an unresolved mapping throws
						// InvalidOperationException.
						if (s.GridModels.linkIdNameds != null && s.GridModels.linkIdNameds.Count > 0)
						{
							gridModels.LinkIdNameds = new List<EntityIdNamed>(s.GridModels.linkIdNameds.Count);
							foreach (var sceneBindUniqueId in s.GridModels.linkIdNameds)
								gridModels.LinkIdNameds.Add(entityIdBySceneBindUniqueId(sceneBindUniqueId).Value);
						}
						else
						{
							gridModels.LinkIdNameds = null;
						}
							
						gridModels.IsStoreGridIntersectionsInProximity = s.GridModels.IsStoreGridIntersectionsInProximity;
						gridModels.ProximityOfGridIntersections = s.GridModels.ProximityOfGridIntersections;
						isGridModelsValid = true;
					}
					return gridModels;
				}
			}

			SClashesTestClashNaming clashNaming;
			bool isClashNamingValid;
			public SClashesTestClashNaming ClashNaming
			{
				get
				{
					if (!isClashNamingValid)
					{
						// The cached copy gets NameFormat replaced by a new list holding the same
						// items, and a null list becomes an empty one, so readers always get a
						// non-null list.
						clashNaming = s.ClashNaming;
						if (clashNaming.NameFormat == null)
							clashNaming.NameFormat = new List<SClashesNameFormatItem>();
						else
							clashNaming.NameFormat = new List<SClashesNameFormatItem>(clashNaming.NameFormat);
						isClashNamingValid = true;
					}
					return clashNaming;
				}
			}

			public SClashesTestClashMetadata ClashMetadata { get { return s.ClashMetadata; } }

			public SClashesTestIssueAutomation IssueAutomation { get { return s.IssueAutomation; } }
			public SClashesTestIssueViewSettings IssueViewSettings { get { return s.IssueViewSettings; } }

			ClashesGrouping grouping;
			bool isGroupingValid;
			public ClashesGrouping Grouping
			{
				get
				{
					if (!isGroupingValid)
					{
						// The stored integer type picks the item class. Selection, Proximity,
						// ChainedProximity and Property carry their own settings, the level, grid,
						// plan and flat types carry only the type, and any other value is dropped.
						// A null or empty stored list gives an empty list here, although
						// SetGrouping stores that case as null.
						if (s.Grouping.Items != null && s.Grouping.Items.Count > 0)
						{
							grouping.Items = new List<GroupingItem>(s.Grouping.Items.Count);
							foreach (var it in s.Grouping.Items)
							{
								GroupingItem item = null;
								switch (it.Type)
								{
									case (int)SClashesTestGrouping.TypeEnum.Selection: item = new GroupingBySelection(it.Selection); break;
									case (int)SClashesTestGrouping.TypeEnum.Proximity: item = new GroupingByProximity(it.Proximity); break;
									case (int)SClashesTestGrouping.TypeEnum.ChainedProximity: item = new GroupingByChainedProximity(it.ChainedProximity); break;
									case (int)SClashesTestGrouping.TypeEnum.Property: item = new GroupingByProperty(it.Property); break;
									case (int)SClashesTestGrouping.TypeEnum.StartingLevel:
									case (int)SClashesTestGrouping.TypeEnum.AtLevel:
									case (int)SClashesTestGrouping.TypeEnum.BetweenLevels:
									case (int)SClashesTestGrouping.TypeEnum.GridItersection:
									case (int)SClashesTestGrouping.TypeEnum.PlanIntersection:
									case (int)SClashesTestGrouping.TypeEnum.AtLevelAbove:
									case (int)SClashesTestGrouping.TypeEnum.Flat:
										item = new GroupingItem((SClashesTestGrouping.TypeEnum)it.Type); break;
								}
								if (item != null) grouping.Items.Add(item);
							}
						}
						else
						{
							grouping.Items = new List<GroupingItem>();
						}
						// Like the items, a null name format is read back as an empty list, and
						// otherwise as a new list with the same entries.
						if (s.Grouping.NameFormat == null)
							grouping.NameFormat = new List<SClashesNameFormatItem>();
						else
							grouping.NameFormat = new List<SClashesNameFormatItem>(s.Grouping.NameFormat);
						isGroupingValid = true;
					}
					return grouping;
				}
			}

			/// <summary>
			/// Rebuilt as a fresh list. Each rule's search-set lists stay null when stored null or
			/// empty, and its condition is rebuilt as a new PropertyCondition from the stored
			/// category, property, value, flags and test.
			/// </summary>
			List<ClashTestIgnoreRule> ignoreRules;
			bool isIgnoreRulesValid;
			public List<ClashTestIgnoreRule> IgnoreRules
			{
				get
				{
					if (!isIgnoreRulesValid)
					{
						ignoreRules = new List<ClashTestIgnoreRule>();
						if (s.IgnoreRules != null && s.IgnoreRules.Count > 0)
							foreach (var it in s.IgnoreRules)
							{
								var rule = new ClashTestIgnoreRule { RuleType = it.RuleType };
								if (it.SearchSets != null && it.SearchSets.Count > 0)
								{
									rule.SearchSets = new List<ralveto.Project.Props5.Search.SetRef>(it.SearchSets.Count);
									foreach (var i in it.SearchSets)
										rule.SearchSets.Add(new ralveto.Project.Props5.Search.SetRef(i.GUID, i.path));
								}
								if (it.SearchSetsB != null && it.SearchSetsB.Count > 0)
								{
									rule.SearchSetsB = new List<ralveto.Project.Props5.Search.SetRef>(it.SearchSetsB.Count);
									foreach (var i in it.SearchSetsB)
										rule.SearchSetsB.Add(new ralveto.Project.Props5.Search.SetRef(i.GUID, i.path));
								}
								if (it.Condition != null)
								{
									var c = it.Condition;
									rule.Condition = new PropertyCondition(c.Flags, new PropertyCondition.NameType(c.Category), new PropertyCondition.NameType(c.Property), c.Value, c.Test);
								}
								ignoreRules.Add(rule);
							}
						isIgnoreRulesValid = true;
					}
					return ignoreRules;
				}
			}

			/// <summary>
			/// Every setter below follows the same order: read-only check, write into s, register
			/// the change, then flush. With isFlushChanges false, the change stays pending until a
			/// later flush or saveChanges, and the Ok result from the check is returned. A null lst
			/// stores an empty list, not null.
			/// </summary>
			public ResultInfo SetSearchSets(bool B, List<ralveto.Project.Props5.Search.SetRef> lst, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				var listSearchSetRef = new List<SSearchSetRef>();
				if (lst != null)
				{
					foreach (var it in lst)
						listSearchSetRef.Add(new SSearchSetRef{GUID = it.GUID, path = it.Path});
				}

				if (B)
					s.SearchSetsB = listSearchSetRef;
				else
					s.SearchSetsA = listSearchSetRef;

				// Selection edits go through registerSelectionChanges so that the revision's
				// selection and overall customization GUIDs are renewed on the first edit.
				registerSelectionChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			/// <summary>
			/// Each rule setter changes a single field of s.Rule and goes through
			/// registerRuleChanges, so the first rule edit renews the rule and customization GUIDs.
			/// </summary>
			public ResultInfo SetRuleIsCollideInFirstObject(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.IsCollideInFirstObject = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleIsCollideAsFirstObject(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.IsCollideAsFirstObject = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleTolerance(vim.Vector3 tolerance, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.Tolerance = tolerance;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleTestType(TestTypeEnum testType, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				// The enum is stored as its integer value in the record.
				s.Rule.TestType = (int)testType;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleNotCollideInSameModel(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.NotCollideInSameModel = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleNotCollideRooms(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.NotCollideRooms = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleNotCollideAreas(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.NotCollideAreas = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleNotCollideSpaces(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.NotCollideSpaces = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleNotCollideZones(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.NotCollideZones = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleIgnoreDuplicates(bool set, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.IgnoreDublicates = set;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetRuleSurfaceFlags(SurfaceType surfaceType, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;
				s.Rule.SurfaceType = surfaceType;
				registerRuleChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}


			/// <summary>
			/// If the model has no link, the stored link is reset to a default
			/// SPermanentLinkIdNamed and IsUseThisSettings is turned off. If it has one, the entity
			/// ID is mapped back to a scene bind ID. The cache flag is cleared so the next read
			/// maps the link again.
			/// </summary>
			public ResultInfo SetLevelModel(ClashesTestLevelModel model, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				if (model.LinkIdNamed.HasValue)
				{
					s.LevelModel.IsUseThisSettings = true;
					s.LevelModel.linkIdNamed = sceneBindUniqueIdByEntityId(model.LinkIdNamed.Value);
				}
				else
				{
					s.LevelModel.linkIdNamed = new SPermanentLinkIdNamed();
					s.LevelModel.IsUseThisSettings = false;
				}
				s.LevelModel.IsUseLevelAboveClash = model.IsUseLevelAboveClash;
				isLevelModelValid = false;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetGridModels(ClashesTestGridModels models, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				// A null or empty list is stored as null, and each entity ID is converted back to
				// its stored scene bind form.
				if (models.LinkIdNameds != null && models.LinkIdNameds.Count > 0)
				{
					s.GridModels.linkIdNameds = new List<SPermanentLinkIdNamed>(models.LinkIdNameds.Count);
					foreach (var id in models.LinkIdNameds)
						s.GridModels.linkIdNameds.Add(sceneBindUniqueIdByEntityId(id));
				}
				else
				{
					s.GridModels.linkIdNameds = null;
				}
				
				s.GridModels.IsStoreGridIntersectionsInProximity = models.IsStoreGridIntersectionsInProximity;
				s.GridModels.ProximityOfGridIntersections = models.ProximityOfGridIntersections;
				isGridModelsValid = false;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetClashNaming(SClashesTestClashNaming clashNaming, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				// The caller's NameFormat is copied into a new list so it is not shared with the
				// record; an empty list is stored as null, which the ClashNaming getter reads back
				// as an empty list.
				s.ClashNaming = clashNaming;
				if (clashNaming.NameFormat != null && clashNaming.NameFormat.Count > 0)
					s.ClashNaming.NameFormat = new List<SClashesNameFormatItem>(clashNaming.NameFormat);
				else
					s.ClashNaming.NameFormat = null;
				isClashNamingValid = false;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}


			public ResultInfo SetClashMetadata(SClashesTestClashMetadata clashMetadata, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				// Metadata, issue automation and view settings are stored as given, with no
				// copying and no cache to clear.
				s.ClashMetadata = clashMetadata;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetIssueAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				s.IssueAutomation = issueAutomation;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetIssueViewSettings(SClashesTestIssueViewSettings issueViewSettings, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				s.IssueViewSettings = issueViewSettings;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public ResultInfo SetGrouping(ClashesGrouping grouping, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				// The type is stored as an int. Only the four payload types copy settings, read
				// through an as-cast to the matching subclass, so each item's class must match its
				// type or the cast yields null and the access throws. An empty item list is stored
				// as null.
				if (grouping.Items != null && grouping.Items.Count > 0)
				{
					s.Grouping.Items = new List<SClashesTestGrouping.Item>(grouping.Items.Count);
					foreach (var it in grouping.Items)
					{
						var item = new SClashesTestGrouping.Item();
						item.Type = (int)it.type;
						switch (it.type)
						{
							case SClashesTestGrouping.TypeEnum.Selection: item.Selection = (it as GroupingBySelection).Selection; break;
							case SClashesTestGrouping.TypeEnum.Proximity: item.Proximity = (it as GroupingByProximity).Proximity; break;
							case SClashesTestGrouping.TypeEnum.ChainedProximity: item.ChainedProximity = (it as GroupingByChainedProximity).ChainedProximity; break;
							case SClashesTestGrouping.TypeEnum.Property: item.Property = (it as GroupingByProperty).Property; break;
						}
						s.Grouping.Items.Add(item);
					}
				}
				else
				{
					s.Grouping.Items = null;
				}
				if (grouping.NameFormat != null && grouping.NameFormat.Count > 0)
					s.Grouping.NameFormat = new List<SClashesNameFormatItem>(grouping.NameFormat);
				else
					s.Grouping.NameFormat = null;
				isGroupingValid = false;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			/// <summary>
			/// Converts in the opposite direction to the IgnoreRules getter: empty search-set lists
			/// are left null on each stored rule, the condition is rebuilt, and an empty or null
			/// input list stores null.
			/// </summary>
			public ResultInfo SetIgnoreRules(List<ClashTestIgnoreRule> listIgnoreRules, bool isFlushChanges = true)
			{
				var r = checkChanges();
				if (!r.IsOk) return r;

				if (listIgnoreRules != null && listIgnoreRules.Count > 0)
				{
					s.IgnoreRules = new List<SClashTestIgnoreRule>(listIgnoreRules.Count);
					foreach (var it in listIgnoreRules)
					{
						var rule = new SClashTestIgnoreRule { RuleType = it.RuleType };
						if (it.SearchSets != null && it.SearchSets.Count > 0)
						{
							rule.SearchSets = new List<SSearchSetRef>(it.SearchSets.Count);
							foreach (var i in it.SearchSets)
								rule.SearchSets.Add(new SSearchSetRef{GUID = i.GUID, path = i.Path});
						}
						if (it.SearchSetsB != null && it.SearchSetsB.Count > 0)
						{
							rule.SearchSetsB = new List<SSearchSetRef>(it.SearchSetsB.Count);
							foreach (var i in it.SearchSetsB)
								rule.SearchSetsB.Add(new SSearchSetRef{GUID = i.GUID, path = i.Path});
						}
						if (it.Condition != null)
						{
							var c = it.Condition;
							rule.Condition = new PropertyCondition(c.Flags, new PropertyCondition.NameType(c.Category), 
								new PropertyCondition.NameType(c.Property), c.Value, c.Test);
						}
						s.IgnoreRules.Add(rule);
					}
				}
				else
				{
					s.IgnoreRules = null;
				}

				isIgnoreRulesValid = false;

				registerSettingsChanges();
				if (!isFlushChanges) return r;
				return flushChanges();
			}

			public bool IsRO { get { return s.IsRO; } }

			public Guid GUID { get { return s.GUID; } }

			public ClashesTestRevision revision { get; private set; }

			/// <summary>
			/// A read-only customization returns TestIsReadOnly, and each setter returns this
			/// before it touches s or the tracking flags.
			/// </summary>
			ResultInfo checkChanges()
			{
				if (IsRO)
					return new ResultInfo(Result.TestIsReadOnly, "Disabled change R/O test");
				return ResultInfo.Ok;
			}

			/// <summary>
			/// The revision is restamped only when its selection GUID still equals the baseline
			/// from setRevisionStartState. Example: with baseline S0, the first edit sees S0,
			/// writes new selection and customization GUIDs, and marks the revision changed; a
			/// second edit sees the new GUID, not S0, and sets only changed.
			/// </summary>
			void registerSelectionChanges()
			{
				bool changeRevision =
					startCustomizationSelectionState == this.revision.CustomizationSelectionState;
				if (changeRevision)
				{
					revision.internal_body.CustomizationSelectionState_GUID = Guid.NewGuid();
					revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
				}
				registerChanges(changeRevision);
			}

			void registerRuleChanges()
			{
				// Works like the selection case, but compares and renews the rule GUID together
				// with the overall customization GUID.
				bool changeRevision =
					startCustomizationRuleState == this.revision.CustomizationRuleState;
				if (changeRevision)
				{
					revision.internal_body.CustomizationRuleState_GUID = Guid.NewGuid();
					revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
				}
				registerChanges(changeRevision);
			}
			void registerSettingsChanges()
			{
				// Only the overall GUID is compared, so once a selection or rule edit has renewed
				// it, a later settings edit no longer restamps the revision.
				bool changeRevision =
					startCustomizationState == this.revision.CustomizationState;
				if (changeRevision)
					revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
				registerChanges(changeRevision);
			}

			/// <summary>
			/// changed makes saveChanges write the customization; revision_changed adds the
			/// revision write.
			/// </summary>
			void registerChanges(bool updateRevision)
			{
				changed = true;
				if (updateRevision)
					revision_changed = true;
			}

			bool changed;
			bool revision_changed;

			/// <summary>
			/// Runs saveChanges inside a cache transaction. The lambda returns ResultInfo.Ok
			/// whatever saveChanges reports, so the setter gets the transaction's result.
			/// </summary>
			ResultInfo flushChanges()
			{
				return Instance.cache.try_transaction_commit(
				(dbc) =>
				{
					saveChanges(dbc);
					return ResultInfo.Ok;
				}, false);
			}

			/// <summary>
			/// Returns false when there is nothing pending. A record with db_id 0 is not written
			/// and also returns false. Both flags are cleared on every path that passes the first
			/// check, so pending changes for such a record are no longer tracked.
			/// </summary>
			public bool saveChanges(SQLite.SQLiteConnection dbc)
			{
				if (!changed)
					return false;
				bool Ok = true;
				if (s.db_id != 0)
				{
					Instance.cache.Update(ref s);
					if(revision_changed)
						Instance.cache.Update(ref revision.internal_body);
				}
				else
				{
					Ok = false;
				}
				
				changed = false;
				revision_changed = false;
				return Ok;
			}

			/// <summary>
			/// Must run before any setter, because the register methods read revision and compare
			/// its GUIDs against the baselines taken here.
			/// </summary>
			public void setRevisionStartState(ClashesTestRevision rev)
			{
				revision = rev;
				startCustomizationState = rev.CustomizationState;
				startCustomizationSelectionState = rev.CustomizationSelectionState;
				startCustomizationRuleState = rev.CustomizationRuleState;
			}


			Guid startCustomizationState;
			Guid startCustomizationSelectionState;
			Guid startCustomizationRuleState;

			public SClashesTestCustomization body { get { return s; } }

			public ref SClashesTestCustomization internal_body { get { return ref s; } }
			/// <summary>
			/// Replacing the record invalidates all five cached views, so each one is rebuilt from
			/// the new struct on its next read.
			/// </summary>
			public void setBody(SClashesTestCustomization s)
			{
				this.s = s;
				isLevelModelValid = false;
				isGridModelsValid = false;
				isClashNamingValid = false;
				isGroupingValid = false;
				isIgnoreRulesValid = false;
			}

			/// <summary>
			/// Only the level and grid views map IDs through the scene, so only they need
			/// rebuilding after a load; naming, grouping and ignore rules stay cached.
			/// </summary>
			public void onSceneLoaded()
			{
				isLevelModelValid = false;
				isGridModelsValid = false;
			}

			public ClashesTestCustomization(SClashesTestCustomization s)
			{
				setBody(s);
			}


		}

		public  sealed partial class ClashesTestResult :
			IClashesTestResult
		{
			/// <summary>
			/// Holds the result record by value; internal_body gives a reference into this copy.
			/// </summary>
			SClashesTestResult s;

			/// <summary>
			/// Baseline result GUID taken from the revision by setRevisionStartState.
			/// </summary>
			Guid startResultState;

			public bool IsRO { get { return s.IsRO; } }

			public Guid GUID { get { return s.GUID; } }

			public void setRevisionStartState(ClashesTestRevision rev)
			{
				startResultState = rev.ResultState;
			}

			public ref SClashesTestResult internal_body { get { return ref s; } }

			RenderTexture syncRenderTexture;
			Texture2D syncScreenShot;

			SQLite.SQLiteConnection sqlc;
			Dictionary<Guid, ClashesTestResult.GroupExt> groupExts;
			long lastClashNumber;

			Dictionary<Guid, Clash> clashes
				= new Dictionary<Guid, Clash>();

			Dictionary<Guid, Group> groups
				= new Dictionary<Guid, Group>();

			HashSet<long> clashesRemoved
				= new HashSet<long>();
			HashSet<long> groupsRemoved
				= new HashSet<long>();


			public SClashesTestResult body { get { return s; } }
			public void setBody(SClashesTestResult s)
			{
				this.s = s;
			}

			public ClashesTestResult(SClashesTestResult s)
			{
				setBody(s);
			}

			public const int TEST_FORMAT = 1;

			/// <summary>
			/// Builds a new stat struct each call. Issue statistics are filled first and only when
			/// requested, which is the default; clash statistics are always added to the same
			/// struct by reference.
			/// </summary>
			SClashesTestStat computeStat(bool computeIssueStat = true)
			{
				SClashesTestStat ts = new SClashesTestStat();
				if (computeIssueStat)
					computeIssuesStat(ref ts);
				computeClashesStat(ref ts);
				return ts;
			}
		}


	}
}
