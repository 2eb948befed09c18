// New in the build: written from their callers (the objects tree, selection inspector, search sets, stamps, clash automation, switchback); TreeModelScene implements them, beside ISceneProps and IHeads.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// The scene's objects tree as the UI sees it: hierarchy, selection, visibility, visual
	/// operations, clashes and properties (SceneBuilder.TreeModel).
	/// </summary>
	public interface ITreeModel
	{
		Task<TreeModelResult> AddVisualOperationsAsync(List<VisualOperation> vops);
		Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> ui_clashes, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 ui_clash, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> ApplyClashesAsync(List<ClashV60> itemsV60, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> ApplyShareClashesAsync(List<Notifier.protocol.ShareClashes.ClashV70> sclashesV70, TreeModelCancelToken token = null, double timeout_sec = 0);
		void Cancel(TreeModelCancelToken token = null);
		void ClearSelectedHeads();
		int CountPostSelected { get; }
		int CountSelected { get; }
		IEnvBCFImpl CreateEnvBCFImpl(ralveto.ProgressAsyncInterface progress);
		amazon.lib.ResultInfo Delete(EntityID entity, ralveto.db.UserAttrib userAttrib);
		amazon.lib.ResultInfo Delete(List<EntityID> entities, ralveto.db.UserAttrib userAttrib);
		void DeselectPostSelectedInSelected();
		Task<TreeModelResult> DoVisualOperation(VisualOperationEnum op, UnityEngine.Color32 color, TreeModelCancelToken token = null, double timeout_sec = 0);
		EntityID EntityIDbyObj(Obj obj, SelectionResolver.SelectionResolutionType selectionType);
		bool GetAABB(EntityID entityId, out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		bool GetAABB(List<EntityID> entities, out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		bool GetAABB(ClashV70Item clashV70Item, out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		bool GetAABB(List<ClashV70Item> clashV70Items, out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		string GetATID(EntityID entityID);
		IEnumerable<KeyValuePair<int, ArrayStates>> GetAllHiddenAndUnloadedStates();
		List<Obj> GetAllObjsOfSameEntity(Obj obj);
		int GetAllPostSelected(List<EntityID> buffer);
		Task<TreeModelResultAllProps> GetAllPropsAsync(EntityID entityID, TreeModelCancelToken token = null, double timeout_sec = 0);
		int GetAllSelected(List<EntityID> buffer);
		int GetAllSelectedAndNotPostSelected(List<EntityID> buffer);
		int GetAllSelectedChildrenCount(EntityID entityID);
		IEnumerable<EntityID> GetChildren(EntityID entityID);
		IEnumerable<EntityID> GetChildrenIsSelectedOrIsAnyChildsSelected(EntityID entityID);
		Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesForSelectedAsync(TreeModelCancelToken token = null, double timeout_sec = 0);
		int GetCountChildren(EntityID entityID);
		SmartSelection GetCurrentSelection();
		string GetEvvirelName(EntityID entityID);
		bool GetInstanceCadPartTransform(EntityID instId, out vim.Transform_d transform, bool virt = true);
		bool GetIsAnyChildsSelected(EntityID entityID);
		bool GetIsHiden(EntityID entityID);
		bool GetIsHidenInHierarchy(EntityID entityID);
		bool GetIsPostSelected(EntityID entityID);
		bool GetIsRequiredInHierarchy(EntityID entityID);
		bool GetIsSelected(EntityID entityID);
		bool GetIsSelectedAABB(out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		bool GetIsSelectedHead(EntityID entityID);
		bool GetIsSelectedInHierarchy(EntityID entityID);
		bool GetNotHiddenAABB(out UnityEngine.Vector3 aabbMin, out UnityEngine.Vector3 aabbMax);
		List<EntityID> GetPath(EntityID entityID);
		int GetPostSelected(List<EntityID> buffer, int indx, int count);
		Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(List<EntityID> entities, List<ralveto.db.AttribBase> attribs, bool cached, ralveto.db.AttribBase.FlagsEnum flags, TreeModelCancelToken token = null, double timeout_sec = 0, bool Internal = false);
		Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(List<EntityID> entities, List<ralveto.db.AttribBase> attribs, TreeModelCancelToken token = null, double timeout_sec = 0);
		int GetSelected(List<EntityID> buffer, int indx = 0, int count = int.MaxValue);
		bool GetSelectionStorageItemLIIL(EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item);
		void GetUnloadLoadHeads(out List<EntityID> unload, out List<EntityID> load, out List<EntityID> all);
		List<VisualOperation> GetVisualOperations();
		bool HasChildren(EntityID entityID);
		EntityID InstanceCadPartEntityIDbyObj(Obj obj);
		bool IsAllSelectedAreHidden();
		bool IsBusy { get; }
		bool IsHead(EntityID entityID);
		bool IsHeadLoaded(EntityID entityID);
		bool IsLowestHead(EntityID entityID);
		EntityID? LastInteracted { get; }
		vim.LinkPreset LinkPreset_CreateFromCurrent(string name = null);
		List<EntityID> LinkPreset_GetHeadLoaded(vim.LinkPreset linkPreset);
		bool LinkPreset_IsAllHeadsLoaded(vim.LinkPreset linkPreset);
		Task<TreeModelResult> PrepareForSaveAsync(vim.MarkerSearchSet mss, Search.Set set, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> PrepareForSaveAsync(List<VisualOperation> vops, bool asAppearSet = false, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> PrepareForSaveAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);
		List<VisualOperation> RemoveIgnoredVisualOperations(List<VisualOperation> vops, bool forAppearSet);
		void RequestAttribValues(ralveto.db.AttribBase attrib, System.Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestAttribValuesContains(ralveto.db.AttribBase attrib, string substring, System.Func<ralveto.db.AttribBase.ValueType, ralveto.db.DoubleLongUnion, string> format, System.Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestAttribs(Search.PropertyCondition.NameType category, System.Action<TreeModelResultAttribs> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestAttribsByNameContains(string substring, System.Action<TreeModelResultAttribsByNameContains> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestCancel(TreeModelCancelToken token = null);
		void RequestCategories(System.Action<TreeModelResultCategories> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestPrepareForSave(vim.MarkerSearchSet mss, Search.Set set, System.Action<TreeModelResult> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
		void RequestSetIsSelected(Search.Condition condition, System.Action<TreeModelResult> answer);
		void ResetClashes();
		void Restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<EntityID> entity_items);
		Task<TreeModelResult> RestoreEntitiesAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> RunClashesTestAsync(TreeModelCancelToken token, Evvirel.Clashes.SClashesTestCustomization sCustom, Evvirel.Clashes.ClashesAPI.ProgressData progress, System.Func<ClashesPair, bool> accum);
		bool Saved_IsAllHeadsLoaded();
		bool Saved_IsHeadLoaded(EntityID entityId);
		void SetIsPostSelected(EntityID entityID, bool value);
		void SetIsSelected(EntityID entityID, bool value);
		Task<TreeModelResult> SetIsSelectedAsync(Search.Condition condition, TreeModelCancelToken token = null, double timeout_sec = 0);
		Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex);
		void SetIsSelectedHead(EntityID entityID, bool value);
		void SetLastInteracted(EntityID? entity);
		int SetPostSelectedFromSelected(int indx, int count);
		void SetSelectedHeads();
		Task<TreeModelResult> SetVisualOperationsAsync(List<VisualOperation> vops, TreeModelCancelToken token = null, double timeout_sec = 0);
		void UnPostSelectedAll();
		void UnSelectedAll();
	}

	/// <summary>
	/// What a switchback request from a CAD plug-in asks of the tree model
	/// (SceneBuilder.TreeModelSwitchback).
	/// </summary>
	public interface ITreeModelSwitchback
	{
		Task<TreeModelResult> RestoreClashGroupEntities(vim.Marker clashData);
		Task<(TreeModelResult, List<EntityID>)> SearchCondition(Search.Condition condition);
	}
}
