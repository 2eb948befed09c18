/*
 * Pairs the models in CAD merge data with link nodes found in a scene tree. For each pair it
 * writes the link's unique and Evvirel ids onto the model, and it writes zeros for a model that
 * stays unmatched. A static factory picks a subclass by host application. FindMatches then runs
 * that subclass's matching passes over a shrinking pool of candidate links, and FinalizeData
 * groups models and links into Cad2EvvirelMap and EvvirelLinks. Merge walks that map and hands out
 * the links of each group to the group's models one by one, removing each link it assigns.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using static ralveto.Utils;

namespace vim
{
	public abstract class ScenesMerger
	{
		#region Fields

		/// <summary>
		/// Shared by all instances. Next() returns a value from zero up to below int.MaxValue,
		/// which keeps GenerateRandomUniqueId's combined value positive.
		/// </summary>
		private static readonly Random _rnd = new Random();

		/// <summary>
		/// Every candidate link, as passed to FindMatches. MatchFirstModelToFirstLink reads index 0
		/// of it.
		/// </summary>
		private IReadOnlyList<EvvirelLinkItem>                                          _evvirelLinks;
		/// <summary>
		/// Links not yet paired. UpdateMatchedItem removes from it, so during FindMatches each link
		/// is paired with at most one model. It is null outside FindMatches.
		/// </summary>
		private IList<EvvirelLinkItem>                                                  _evvirelLinksToSearchWithin;
		/// <summary>
		/// One entry per model, in input order, with a null value until the model is paired.
		/// UpdateMatchedItem uses these indexes. It is null outside FindMatches.
		/// </summary>
		private IList<KeyValuePair<CadModelMergeData, EvvirelLinkItem>>                 _cadModels2EvvirelLinks;

		#endregion

		#region Abstract Functions

		/// <summary>
		/// Runs the subclass's matching passes. It is called once per FindMatches, while both
		/// working lists are set.
		/// </summary>
		protected abstract void FindMatchesImpl();

		/// <summary>
		/// Turns the pairs into model groups and link groups. The two out lists become
		/// Cad2EvvirelMap and EvvirelLinks.
		/// </summary>
		protected abstract void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks,
		                                     IEnumerable<EvvirelLinkItem> evvirelLinks,
		                                     out List<CadGroup2EvvirelGroupItem> dad2EvvirelMap,
		                                     out List<EvvirelLinkItem.Group> EvvirelLinks);

		/// <summary>
		/// Picks one link from a group for a model during Merge. A null result makes that model be
		/// treated as new.
		/// </summary>
		protected abstract EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup);

		/// <summary>
		/// When true, inner nodes of the scene tree become candidate links as well as leaves.
		/// </summary>
		protected abstract bool MergeBranchLinks { get; }
		#endregion

		#region Super Impls

		public static ulong GenerateRandomUniqueId() {
			while (true) {
				// Puts the first Next() result in the upper 32 bits and the second in the lower
				// 32. Because both are non-negative and below int.MaxValue, the result stays
				// positive and ToUInt64 succeeds.
				Int64 cur = Convert.ToInt64(_rnd.Next()) << 32 | Convert.ToUInt32(_rnd.Next());

				// Zero is drawn again. Zero is the value UpdateCadMergeData writes for an
				// unmatched model.
				if (cur == 0)
					continue;
				return Convert.ToUInt64(cur);
			}
		}

		/// <summary>
		/// True only when some link group is referenced by no map entry and some map entry has no
		/// group. Example: with groups G1 and G2 and entries m1→G1 and m2→null, G2 is unreferenced
		/// and m2 has no group, so the result is true. Without G2 it is false.
		/// </summary>
		public bool HasUnmatchedLinks => EvvirelLinks.Any(evvirelModel => Cad2EvvirelMap.All(item => item.evvirelGroup != evvirelModel))
		                              && Cad2EvvirelMap.Any(cad2rev => cad2rev.evvirelGroup == null);

		/// <summary>
		/// Set by FindMatches and null before it. These group objects are the same ones
		/// Cad2EvvirelMap points to, so they shrink as Merge removes assigned links.
		/// </summary>
		public List<EvvirelLinkItem.Group>  EvvirelLinks { get; private set; }
		/// <summary>
		/// Set by FindMatches and null before it. Merge and LogUnmatchedModels both walk this list.
		/// </summary>
		public List<CadGroup2EvvirelGroupItem>        Cad2EvvirelMap { get; private set; }

		/// <summary>
		/// Throws ArgumentException when the scene has no link or the link has no root, before any
		/// merger is built. Navisworks and NavisworksClashes share one merger type, and any other
		/// id gets DefaultSceneMerger.
		/// </summary>
		public static ScenesMerger FindMatches(Project.Cad cadScene, CadMergeData cadMergeData, HostApp.Id hostAppId) {
			var scene = cadScene.link?.root ?? throw new ArgumentException("Scene has no root", nameof(cadScene));

			var modelName = cadScene.GetModelName();

			ScenesMerger merger;

			// Choosing the merger and running the match both happen inside the disposable log
			// stopwatch's scope.
			using (LogStopwatch.New($"Start merge logic for {hostAppId} scene: '{modelName}'", startingLog: true)) {
				switch (hostAppId) {
					case HostApp.Id.Revit:
						merger = new RevitSceneMerger();
						break;
					case HostApp.Id.Navisworks:
					case HostApp.Id.NavisworksClashes:
						merger = new NavisworksSceneMerger();
						break;
					case HostApp.Id.Bentley:
						merger = new MicrostationSceneMerger();
						break;
					case HostApp.Id.Autocad:
						merger = new AutocadSceneMerger();
						break;
					default:
						merger = new DefaultSceneMerger();
						break;
				}

				FindMatches(merger, scene, cadMergeData);
			}

			return merger;
		}

		public static void FindMatches(ScenesMerger merger, VimedTreeNode sceneRoot, CadMergeData cadMergeData) {
			// MergeBranchLinks is read from the chosen merger, so the candidate set fits that
			// merger's matching rule.
			var evvirelLinks = GetEvvirelLinksWithinScene(sceneRoot, merger.MergeBranchLinks);
			merger.FindMatches(evvirelLinks, cadMergeData);
		}

		public static void FindMatchesForRevitModel(CadMergeData evvirelLinks, CadMergeData cadMergeData) {
			Log.Write($"Start merge logic for Revit scene");

			var merger = new RevitSceneMerger();

			// The candidate links come from the first argument's models instead of a tree walk, so
			// their paths and ids are the ones stored in that data. The merger is not returned, so
			// callers see only the ids written onto cadMergeData's models.
			var links = evvirelLinks.models.ConvertAll(item => new EvvirelLinkItem(item));
			merger.FindMatches(links, cadMergeData);
		}

		/// <summary>
		/// Walks the tree depth first and skips the root. Each node's display name is pushed on
		/// enter and popped on leave, so path holds the names from the first level below root down
		/// to the current node.
		/// </summary>
		public static List<EvvirelLinkItem> GetEvvirelLinksWithinScene(VimedTreeNode root, bool collectBranchLinks) {
			var             evvirelScenesWithinCad = new List<EvvirelLinkItem>();
			var             path                   = new Stack<string>(32);
			var             idx                    = 0;
			var             traverser              = new VimedTreeNodeTraverser(root);

			traverser.OnNodeEnter += node => {
			                             // idx counts entered nodes. The first one is root, which
			                             // is neither pushed nor collected.
			                             if (idx++ == 0) // excluding root from the processing
			                                 return true;

			                             if (node.display_name == null)
			                                 Log.Write("Evvirel link has empty 'display_name'");

			                             // A null name pushes an empty string, so every enter
			                             // still has a matching pop.
			                             path.Push(node.display_name ?? string.Empty);

			                             // A stack enumerates from top to bottom, so Reverse
			                             // yields the outer names first: for root→"A"→"B" the path
			                             // is A, B. The item copies the path to a list because the
			                             // stack keeps changing.
			                             if (collectBranchLinks || node.childs.Count == 0)
			                                 evvirelScenesWithinCad.Add(new EvvirelLinkItem(node, path.Reverse()));

			                             return true;
		                             };

			traverser.OnNodeLeave += () => {
			                             // Guards the leave of root, which pushed nothing.
			                             if (path.Count > 0)
				                             path.Pop();
		                             };

			traverser.Traverse();

			return evvirelScenesWithinCad;
		}

		public static List<CadModelMergeData> GetDataForScheduledRevitMerge(VimedTreeNode root) {
			// Collects leaves only, the same candidate set the Revit merger uses.
			var links = GetEvvirelLinksWithinScene(root, false);

			return links.ConvertAll(item => new CadModelMergeData {
			                            name                  = item.Name,
			                            userName              = item.UserName,
			                            cadModelId            = item.CadModelId,
			                            uniqueId              = item.UniqueId,
			                            evvirelId             = item.EvvirelId,
			                            path                  = item.Path.ToList()
		                            });
		}

		/// <summary>
		/// Order matters. Matching fills _cadModels2EvvirelLinks, FinalizeData groups the result,
		/// and the log reads the finished map. Both lists are cleared at the end, so the match
		/// helpers must not be used after this call.
		/// </summary>
		public void FindMatches(IReadOnlyList<EvvirelLinkItem> evvirelLinks, CadMergeData cadMergeData) {
			_evvirelLinks = evvirelLinks;

			// ToArray gives a fixed-size array, which allows the index assignment in
			// UpdateMatchedItem. Every value starts as null.
			_cadModels2EvvirelLinks      = cadMergeData.models.Select(item => new KeyValuePair<CadModelMergeData, EvvirelLinkItem>(item, null)).ToArray();
			// A separate copy, so links removed once matched leave _evvirelLinks intact.
			// FinalizeData still receives every link.
			_evvirelLinksToSearchWithin  = _evvirelLinks.ToList();

			FindMatchesImpl();

			// FinalizeData gets the full link list, not the reduced pool, so its groups include
			// links that were already paired.
			FinalizeData(_cadModels2EvvirelLinks, _evvirelLinks, out var cad2revito, out var revGroups);

			Cad2EvvirelMap = cad2revito;
			EvvirelLinks   = revGroups;


			// Must run after the two properties are set, because it reads Cad2EvvirelMap.
			LogUnmatchedModels();

			_evvirelLinksToSearchWithin = null;
			_cadModels2EvvirelLinks = null;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Writes the ids onto the model at once, drops the link from the search pool, and records
		/// the pair so later passes skip this model.
		/// </summary>
		protected void UpdateMatchedItem(int idx, EvvirelLinkItem match) {
			var cad = _cadModels2EvvirelLinks[idx].Key;

			UpdateCadMergeData(cad, match);

			_evvirelLinksToSearchWithin.Remove(match);
			_cadModels2EvvirelLinks[idx] = new KeyValuePair<CadModelMergeData, EvvirelLinkItem>(cad, match);
		}

		protected void MatchFirstModelToFirstLink() {
			// Needs at least one model and one link. Link 0 is taken without any comparison.
			UpdateMatchedItem(0, _evvirelLinks[0]);
		}

		/// <summary>
		/// Walks the models in input order, skips those already paired, and gives matchFunc the
		/// current pool. Each match leaves the pool, so a later model cannot take a link an earlier
		/// one got, and a later pass sees only leftovers.
		/// </summary>
		protected void MatchModelsToLinks(Func<CadModelMergeData, IEnumerable<EvvirelLinkItem>, EvvirelLinkItem> matchFunc) {
			for (var i = 0; i < _cadModels2EvvirelLinks.Count; ++i) {
				if (_cadModels2EvvirelLinks[i].Value != null)
					continue;

				var modelInCad = _cadModels2EvvirelLinks[i].Key;

				var match = matchFunc(modelInCad, _evvirelLinksToSearchWithin);

				// A null result leaves the model unpaired for the next pass.
				if (match == null)
					continue;

				Log.Write("Cad model '{0}' matched to evvirel link '{1}'", modelInCad.name, match.UiName);

				UpdateMatchedItem(i, match);
			}
		}

		protected void LogUnmatchedModels() {
			// Computed once. It decides whether an unpaired model is reported as unmatched or as a
			// new link.
			var logUnmatchedModels = HasUnmatchedLinks;

			foreach (var cad2rev in Cad2EvvirelMap) {
				if (cad2rev.evvirelGroup == null) {
					Log.Write(logUnmatchedModels ? 
					          "Merge scenes: Cad model '{0}' is unmatched" : 
					          "Merge scenes: Cad model '{0}' evaluated as new link", cad2rev.cadGroup[0].name);
				}
			}
		}


		/// <summary>
		/// For each model, takes a link from the group and removes it, so the next model gets a
		/// different one. A model left without a link gets zero ids.
		/// </summary>
		private void MergeLinkInstancesSinglePass(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup) {
			foreach (var modelInCad in pairGrp.cadGroup) {
				EvvirelLinkItem match = null;

				// A null group means no link was paired with this model group during FindMatches.
				if (evvirelGroup != null)	// not a new link
				{
					match = FindBestEvvirelLinkForGroupMerge(modelInCad, evvirelGroup);
				}

				if (match != null) {
					evvirelGroup.Remove(match);

					Log.Write("Model '{0}' is assigned to evvirel link '{1}'", modelInCad.name, match.UiName);
				}
				else {
					Log.Write("Model '{0}' is treated as new", modelInCad.name);
				}

				UpdateCadMergeData(modelInCad, match);
			}
		}

		/// <summary>
		/// Subclasses override this to change how a group's links are handed out. The Revit merger
		/// uses two passes.
		/// </summary>
		protected virtual void MergeLinkInstances(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup) {	
			MergeLinkInstancesSinglePass(pairGrp, evvirelGroup);
		}

		/// <summary>
		/// Call only after FindMatches, since Cad2EvvirelMap is null before that.
		/// </summary>
		public void Merge() {
			// Each entry carries its own group object. Removals change groups that are shared with
			// EvvirelLinks.
			foreach (var pairGrp in Cad2EvvirelMap) {
				var evvirelGroup = pairGrp.evvirelGroup;

				MergeLinkInstances(pairGrp, evvirelGroup);
			}
		}

		protected static void UpdateCadMergeData(CadModelMergeData cad, EvvirelLinkItem evvirelMatch) {

			// A null match writes zero to both ids.
			cad.uniqueId  = evvirelMatch?.UniqueId   ?? 0;
			cad.evvirelId = evvirelMatch?.EvvirelId  ?? 0;

			var name     = cad.name;
			var uniqueId = cad.uniqueId;
			var evvirelId = cad.evvirelId;
			Log.Write($"Cad model {name} got uniqueId = {uniqueId}, evvirelId = {evvirelId}");
		}

		/// <summary>
		/// Compares element by element, ignoring case, and stops at the end of the shorter
		/// sequence. So ["A","B"] and ["a"] count as equal, and an empty path equals any path. A
		/// null element on either side gives false.
		/// </summary>
		protected static bool PathsEqual(IEnumerable<string> path1, IEnumerable<string> path2) {
			using (var e1 = path1.GetEnumerator()) {
				using (var e2 = path2.GetEnumerator())
					while (e1.MoveNext() && e2.MoveNext()) {
						if (e1.Current == null || e2.Current == null)
							return false;

						if (!e1.Current.Equals(e2.Current, StringComparison.InvariantCultureIgnoreCase))
							return false;
					}
			}

			return true;
		}

		/// <summary>
		/// Compares from the last element backwards, position by position, and counts every equal
		/// position, not only an unbroken run. A,B,C vs X,B,C gives 2, and A,B,C vs A,X,C also
		/// gives 2. Null elements count as unequal.
		/// </summary>
		protected static int NumberOfMatchingItemsInPath(IEnumerable<string> path1, IEnumerable<string> path2) {
			var number = 0;

			using (var e1 = path1.Reverse().GetEnumerator()) {
				using (var e2 = path2.Reverse().GetEnumerator()) {
					while (e1.MoveNext() && e2.MoveNext()) {
						if (e1.Current?.Equals(e2.Current, StringComparison.InvariantCultureIgnoreCase) ?? false)
							number++;
					}
				}
			}

			return number;
		}

		#endregion
	}

	/// <summary>
	/// Base for mergers where each model pairs with at most one link. Every model and every link
	/// gets a group of its own.
	/// </summary>
	public abstract class NoLinkInstancesSceneMerger : ScenesMerger
	{
		#region ScenesMerger Impl

		protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup) {
			// Each group built by FinalizeData below holds one link, and each model group holds
			// one model, so Merge takes that single link.
			return evvirelLinkGroup.First();
		}

		protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks, 
		                                     IEnumerable<EvvirelLinkItem> evvirelLinks,
		                                     out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
		                                     out List<EvvirelLinkItem.Group> groupedEvvirelLinks) {
			// One group per link. Each group holds a single link, so
			// FindBestEvvirelLinkForGroupMerge can take First() of it.
			var groupedEvvirelLinks_ = evvirelLinks.Select(item => new EvvirelLinkItem.Group(item.UiName, item)).ToList();

			// Each model becomes its own group. A paired model points to the one-link group
			// holding its link, found with Contains. An unpaired model gets null.
			cad2EvvirelMap = cadScenes2evvirelLinks
			            .Select(item => new CadGroup2EvvirelGroupItem { cadGroup = new List<CadModelMergeData> { item.Key }, evvirelGroup = (item.Value != null) ? groupedEvvirelLinks_.Find(itEvvirelGrp => itEvvirelGrp.Contains(item.Value)) : null })
			            .ToList();

			groupedEvvirelLinks = groupedEvvirelLinks_;
		}

		#endregion
	}

	/// <summary>
	/// Matches Revit link models by name and cad model id. It then groups models with the same
	/// name, so several instances of one model can share a link group during Merge.
	/// </summary>
	public sealed class RevitSceneMerger : ScenesMerger
	{

		private const string IfcRvtExt = ".ifc.rvt";
		private const string IfcExt    = ".ifc";

		#region ScenesMerger Impl

		/// <summary>
		/// Only leaves are candidates.
		/// </summary>
		protected override bool MergeBranchLinks => false;

		private static bool LinkInstanceEquals(EvvirelLinkItem rl, CadModelMergeData md) {
			return rl.CadModelId == md.cadModelId;
		}

		private static bool Equals(CadModelMergeData md, EvvirelLinkItem rl) {
			return PartiallyEquals(md, rl) && LinkInstanceEquals(rl, md);
		}

		private static bool PartiallyEquals(CadModelMergeData md, EvvirelLinkItem rl) {
			// Cuts a link name at the ".ifc.rvt" suffix but keeps ".ifc". For "Wall.ifc.rvt", idx
			// is 4 and Substring(0, 8) yields "Wall.ifc". A null name gives idx -1 and stays null.
			var idx  = rl.Name?.IndexOf(IfcRvtExt, StringComparison.InvariantCultureIgnoreCase) ?? -1;
			var name = idx >= 0 ? rl.Name.Substring(0, idx + IfcExt.Length) : rl.Name;

			// Either the trimmed name or the user name may equal the model name, ignoring case.
			// Nulls never match.
			return name?.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) == true
				   || rl.UserName?.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) == true;
		}

		protected override void FindMatchesImpl() {
			// First model in every scene is root, always compare first model to first link
			// Note: this is not the case for autocad, where root is a layer, not a model
			MatchFirstModelToFirstLink();

			// try to match by full link name and number - highest priority matching
			Log.Write("Trying to match by full link name and number");

			// A link matches here only when both the name and the cad model id agree.
			MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));

			// link instances are not serialized in scenes Evvirel supplies for processing
			// so we are reduced to matching links by UI names
			Log.Write("Trying to match by link name only");

			// Models still unpaired then take the first remaining link with the same name.
			MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => PartiallyEquals(modelInCad, link)));
		}

		private void MergeLinkInstancesTwoPasses(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup) {
			// This branch only logs. Unlike the single-pass version it does not call
			// UpdateCadMergeData, so these models keep whatever ids they already have.
			if (evvirelGroup == null)  // not an existing link
			{
				pairGrp.cadGroup.ForEach(item => { Log.Write("Model '" + item.name + " : " + item.cadModelId + "' is treated as new"); });
			}
			else {
				//First pass: try to match by Unique IDs

				var unmatchedForSecondPass = new List<CadModelMergeData>(pairGrp.cadGroup);

				foreach (var modelInCad in pairGrp.cadGroup) {
					// Matches on cad model id. The link then leaves the group, so it cannot be
					// taken twice.
					var match = FindBestEvvirelLinkForGroupMerge(modelInCad, evvirelGroup);
					if (match != null) {
						UpdateCadMergeData(modelInCad, match);
						evvirelGroup.Remove(match);

						unmatchedForSecondPass.Remove(modelInCad);

						Log.Write("Model '{0} : {1}' is assigned to evvirel link '{2}'", modelInCad.name, modelInCad.cadModelId, match.UiName);
					}
				}

				//Second pass: match all items left (no perfect match)
				foreach (var modelInCad in unmatchedForSecondPass) {
					// Takes the remaining links in group order. Once the group is empty, the rest
					// of the models get zero ids.
					var match = evvirelGroup.FirstOrDefault();

					if (match != null) {
						evvirelGroup.Remove(match);

						Log.Write("Model '{0} : {1}' is assigned to evvirel link '{2}'", modelInCad.name, modelInCad.cadModelId, match.UiName);
					}
					else {
						Log.Write("Model '{0}' is treated as new", modelInCad.name);
					}
					UpdateCadMergeData(modelInCad, match);
				}
			}
		}

		protected override void MergeLinkInstances(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup) {
			MergeLinkInstancesTwoPasses(pairGrp, evvirelGroup); // Revit
		}

		protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup) {
			return evvirelLinkGroup.Find(item => LinkInstanceEquals(item, link));
		}

		protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks,
		                                     IEnumerable<EvvirelLinkItem> evvirelLinks,
		                                     out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
		                                     out List<EvvirelLinkItem.Group> groupedEvvirelLinks) {
			// Links with the same UiName share a group. GroupBy keeps the order in which keys
			// first appear.
			var groupedEvvirelLinks_ = evvirelLinks.GroupBy(item => item.UiName)
										  .Select(groupedByUiName => new EvvirelLinkItem.Group(groupedByUiName.Key, groupedByUiName))
										  .ToList();

			// Groups models by name, and the whole group follows the link group of its first
			// model's match; the other members' matches are not read here. Example: two models
			// "A", the first paired to L1, and links L1 and L2 both with UiName "A". The two
			// models get the group {L1, L2}, and Merge assigns by cad model id first, then in
			// order.
			cad2EvvirelMap = cadScenes2evvirelLinks.GroupBy(item => item.Key.name)
										  .Select(groupedByName => new CadGroup2EvvirelGroupItem {
											                                                         cadGroup     = groupedByName.Select(kv => kv.Key).ToList(),
											                                                         evvirelGroup = groupedByName.First().Value != null ? groupedEvvirelLinks_.Find(itEvvirelGrp => itEvvirelGrp.Contains(groupedByName.First().Value)) : null
											                                                        })
			                    .ToList();

			groupedEvvirelLinks = groupedEvvirelLinks_;
		}

		#endregion
	}

	public sealed class MicrostationSceneMerger : NoLinkInstancesSceneMerger
	{
		#region ScenesMerger Impl

		/// <summary>
		/// Inner nodes are candidates too, so a model path can match an inner node's path.
		/// </summary>
		protected override bool MergeBranchLinks => true;

		public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl) {
			return PathsEqual(rl.Path, md.path);
		}

		protected override void FindMatchesImpl() {
			// try to compare path
			Log.Write("Trying to match by full path");

			// A single pass: the first remaining link whose path equals the model path under
			// PathsEqual's prefix rule.
			MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
		}

		#endregion
	}

	public sealed class AutocadSceneMerger : NoLinkInstancesSceneMerger
	{
		#region ScenesMerger Impl

		protected override bool MergeBranchLinks => false;

		public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl) {
			return rl.Name?.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) == true
				   || rl.UserName?.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) == true;
		}

		protected override void FindMatchesImpl() {
			// First model in every scene is not a model, this is a layer!
			MatchFirstModelToFirstLink();

			// try to match by UI Name
			Log.Write("Trying to match by name");

			// Then matches on the name or user name equalling the model name, ignoring case.
			MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
		}

		#endregion
	}

	public sealed class NavisworksSceneMerger : NoLinkInstancesSceneMerger
	{
		#region ScenesMerger Impl

		protected override bool MergeBranchLinks => false;

		public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl) {
			return PathsEqual(rl.Path, md.path);
		}

		protected override void FindMatchesImpl() {
			// try to compare path
			Log.Write("Trying to match by full path");

			// Models are matched on full path first.
			MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
			Log.Write("Looking for partial path match");

			// The models still unpaired take the link with the most positions matching from the
			// end.
			MatchModelsToLinks(FindMostMatchingPath);
		}

		private static EvvirelLinkItem FindMostMatchingPath(CadModelMergeData modelInCad, IEnumerable<EvvirelLinkItem> evvirelLinksToSearch) {
			var maxPathMatch            = 0;
			EvvirelLinkItem matchedLink = null;

			foreach (var link in evvirelLinksToSearch) {
					var linkPathItemsEqual = NumberOfMatchingItemsInPath(link.Path, modelInCad.path);

					// Uses strictly greater, so ties keep the earlier link and a link with no
					// matching position never wins. Returns null when no link scores above zero.
					if (linkPathItemsEqual <= maxPathMatch)
						continue;

					maxPathMatch = linkPathItemsEqual;
					matchedLink   = link;
				}

			return matchedLink;
		}

		#endregion
	}

	/// <summary>
	/// Pairs only the first model with the first link. FinalizeData returns empty lists, so Merge
	/// has nothing to do and the pairing survives only in the ids written onto the model.
	/// </summary>
	public class DefaultSceneMerger : ScenesMerger
	{
		#region ScenesMerger Impl

		protected override bool MergeBranchLinks => false;

		protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup) {
			return evvirelLinkGroup.First();
		}

		protected override void FindMatchesImpl() {
			// First model in every scene is root, compare first model to first link
			MatchFirstModelToFirstLink();
		}

		protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelScenes,
		                                     IEnumerable<EvvirelLinkItem> evvirelLinks,
		                                     out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
		                                     out List<EvvirelLinkItem.Group> groupedEvvirelLinks) {
			cad2EvvirelMap      = new List<CadGroup2EvvirelGroupItem>();
			groupedEvvirelLinks = new List<EvvirelLinkItem.Group>();
		}

		#endregion
	}

	/// <summary>
	/// A candidate link, built either from a scene node or from stored merge data.
	/// </summary>
	public class EvvirelLinkItem
	{
		public IEnumerable<string> Path { get; }
		public string Name { get; }
		public string UserName { get; }
		/// <summary>
		/// User name "Site" and name "a.rvt" give "Site (a.rvt)". Without a user name, only the
		/// name is used.
		/// </summary>
		public string UiName => UserName != null ? UserName + " (" + Name + ")" : Name;
		public string CadModelId { get; }
		public ulong UniqueId { get; }
		public ulong EvvirelId{ get; }

		public EvvirelLinkItem(VimedTreeNode link, IEnumerable<string> path) {
			Name       = link.display_name;
			UserName   = link.UserName;
			CadModelId = link.cad_model_id;
			UniqueId   = link.unique_id;
			EvvirelId  = link.EvvirelId;
			// Copied to a list because the caller passes a view over a stack that keeps changing.
			Path       = path.ToList();
		}

		public EvvirelLinkItem(CadModelMergeData link) {
			Name          = link.name;
			UserName      = link.userName;
			CadModelId    = link.cadModelId;
			UniqueId      = link.uniqueId;
			// Here the model's path object is used as is.
			Path          = link.path;
			EvvirelId = link.evvirelId;
		}

		/// <summary>
		/// Merging groups of links that have same name; 
		/// used when Cad scene has multiple instances of same model, and Evvirel scene has only one
		/// </summary>
		public class Group : List<EvvirelLinkItem>
		{
			public string Name { get; }

			/// <summary>
			/// A group is a List, so Merge's Remove calls shrink it in place, and these same
			/// objects are exposed through EvvirelLinks.
			/// </summary>
			public Group(string name, IEnumerable<EvvirelLinkItem> links)
				: base(links) { 
				Name = name;
			}
			public Group(string name, EvvirelLinkItem link)
				: base(new List<EvvirelLinkItem>{ link }) { 
     				Name = name;
			}
		} 
	}
}
