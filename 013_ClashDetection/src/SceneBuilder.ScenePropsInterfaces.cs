using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using Object = System.Object;
using vim;
using project.settings;
using amazon.lib;
using ralveto.db;
using Debug = UnityEngine.Debug;
using Vector4 = UnityEngine.Vector4;
using RT = System.Runtime.CompilerServices.RuntimeHelpers;
using U = UnityEngine;
using X = Unity.Mathematics;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Implementers must supply the IHeads members as well, because this interface extends it.
    /// </summary>
    public interface ISceneProps : IHeads
    {
        /// <summary>
        /// Если вдруг нет матрици возвращает false
        /// </summary>
        public bool GetInstanceCadPartMatrix(EntityID instId, out Matrix4x4 matrix);
        /// <summary>
        /// virt defaults to true, so callers that omit it get the virt = true behaviour.
        /// </summary>
        public bool GetInstanceCadPartTransform(EntityID instId, out Transform_d transform, bool virt = true);
        /// <summary>
        /// This overload and the next one map between EntityID and PermanentInstanceCadPartId in
        /// opposite directions. Each reports success through its bool return value.
        /// </summary>
        public bool Find(EntityID instanceCadPartEntityID, out PermanentInstanceCadPartId permanentId);
        public bool Find(PermanentInstanceCadPartId permanentId, out EntityID instanceCadPartEntityID);
        public bool GetCadModelMatrix(EntityID instId, out Transform_d transform);
        /// <summary>
        /// Может быть линк head или линк лист
        /// </summary>
        public bool IsLink(EntityID id);
        public bool IsLinkLoaded(EntityID id);
        /// <param name="loaded">null - все, true - только загруженные, false - только НЕ загруженные</param>
        public List<EntityID> GetAllLinks(bool? loaded = null);
        /// <summary>Означает загружается ли сейчас сцена, или выполняется поиск по свойствам?</summary>
        public bool IsBusy { get; }
        public void RequestCancel(TreeModelCancelToken token = null);
        public void Cancel(TreeModelCancelToken token = null);
        public void Wait();

        #region GetChildren
        /// <summary>
        /// Возвращает перечислитель всех детей из иерархии по-умолчанию.
        /// Лист обязательно должен быть в LLS
        /// Для корня entityID==EntityIDNull;
        /// Для листа будет возвращен пустой перечислитель.
        /// </summary>
        public IEnumerable<EntityID> GetChildren(EntityID entityID);
        /// <summary>
        /// Имеет ли потомков entityID в текущих настройках иерархии.
        /// Не- LLS не могут иметь потомков
        /// </summary>
        public bool HasChildren(EntityID entityID);
        public int GetCountChildren(EntityID entityID);
        #endregion
        #region Various
        /// <returns>Имя, компоненты которого разделены "."</returns>
        public string GetEvvirelName(EntityID entityId);
        /// <param name="entityId"></param>
        /// <returns>non null</returns>
        public EntityIdNamed GetEntityIdNamed(EntityID entityId);
        public string GetATID(EntityID entityId);
        public bool ChildrenEvvirelNameTheSame(EntityID entity, out string name);
        public HierarchyNodeType GetNodeType(EntityID entityID);
        public bool ChildrenNodeTypeTheSame(EntityID entity, out HierarchyNodeType nodeType);
        public bool IsPCloud(EntityID entity);

        public EntityID GetParent(EntityID entityID);
        /// <summary>
        /// Возвращает путь.
        /// Ошибка возникнет если у entityID неопределённые предки.
        /// entityID==EntityIDNull -- вернет пустой список.
        /// </summary>
        public List<EntityID> GetPath(EntityID entityID);
        #endregion
        #region Selected & Hiden
        public void SetIsSelected(EntityID entityID, bool value);

        /// <summary>
        /// сам entityID
        /// </summary>
        public bool GetIsPostSelected(EntityID entityID);
        /// <summary>
        /// Для ЛЛС -- установка сразу из post-selection или normal-selection
        /// </summary>
        public void SetIsPostSelected(EntityID entityID, bool value);
        /// <summary>
        /// Для ЛЛС -- установка сразу из post-selection или normal-selection
        /// </summary>
        public int SetPostSelectedFromSelected(int indx, int count);
        
        /// <summary>
        /// сам entityID
        /// </summary>
        public bool GetIsSelected(EntityID entityID);
        /// <summary>
        /// Есть ли потомки выделенные или есть ли ЛЛС выделенные: полностью или частично выбраны
        /// </summary>
        public bool GetIsSelectedInHierarchy(EntityID entityID);
        /// <summary>
        /// Есть ли потомки выделенные (не обязательно весь элемент выбран, ЛЛС могут быть выбраны не все полностью)
        /// </summary>
        public bool GetIsAnyChildsSelected(EntityID entityID);
        public int GetAllSelectedChildrenCount(EntityID entityID);
        public IEnumerable<EntityID> GetChildrenIsSelectedOrIsAnyChildsSelected(EntityID entityID); 
        public void UnSelectedAll();
        public void DeselectPostSelectedInSelected();
        public void UnPostSelectedAll();

        public int CountSelected { get; }
        public int CountPostSelected { get; }

        public int GetAllSelected(List<EntityID> buffer);
        /// <returns>кол-во выбранных элементов</returns>
        public int GetSelected(List<EntityID> buffer, int indx, int count);
        public int GetAllPostSelected(List<EntityID> buffer);
        public int GetPostSelected(List<EntityID> buffer, int indx, int count);
        /// <summary>
        /// Все выбранные и которые пока что не в postselected
        /// </summary>
        public int GetAllSelectedAndNotPostSelected(List<EntityID> buffer);
        public int GetPathSelected(List<int> index, List<EntityID> buffer, int indx, int count);

        public bool GetIsHiden(EntityID entityID);
        /// <summary>
        /// Есть ли потомки выделенные или есть ли ЛЛС выделенные: полностью или частично выбраны.
        /// Если ни один потомок не выделен будет возвращён false
        /// </summary>
        public bool GetIsHidenInHierarchy(EntityID entityID);
        /// <summary>
        /// true -- все выделенные объекты, включая потомков, скрыты.
        /// Если нет вобще выделенных объектов будет возвращён false
        /// </summary>
        public bool IsAllSelectedAreHidden();
        /// <summary>
        /// Все состояния включая и невидимые
        /// </summary>
        public IEnumerable<KeyValuePair<int, ArrayStates>> GetAllHiddenAndUnloadedStates();
        #endregion
        /// <summary>
        /// Похоже ни где не используется
        /// </summary>
        public bool GetIsRequired(EntityID entityID);
        /// <summary>
        /// Похоже ни где не используется
        /// </summary>
        public bool GetIsRequiredInHierarchy(EntityID entityID);

        /// <summary>
        /// The default of 0 matches the "0 - без таймаута" convention documented on the property
        /// requests in this interface.
        /// </summary>
        public Task<TreeModelResult> SetIsSelectedAsync(Condition condition, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestSetIsSelected(Condition condition, Action<TreeModelResult> answer);

        public Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex);

        #region Properties
        /// <param name="timeout_sec">0 - без таймаута</param>
        public Task<TreeModelResultAllProps> GetAllPropsAsync(EntityID entityID, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestAllProps(EntityID entityID, Action<TreeModelResultAllProps> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        /// <param name="timeout_sec">0 - без таймаута</param>
        public Task<TreeModelResultCategories> GetCategoriesAsync(TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestCategories(Action<TreeModelResultCategories> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public Task<TreeModelResultAttribs> GetAttribsAsync(PropertyCondition.NameType category, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestAttribs(PropertyCondition.NameType category, Action<TreeModelResultAttribs> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public Task<TreeModelResultAttribsByNameContains> GetAttribsByNameContainsAsync(string substring, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestAttribsByNameContains(string substring, Action<TreeModelResultAttribsByNameContains> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public Task<TreeModelResultAttribValues> GetAttribValuesAsync(AttribBase attrib, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestAttribValues(AttribBase attrib, Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public Task<TreeModelResultAttribValues> GetAttribValuesContainsAsync(AttribBase attrib, string substring, Func<AttribBase.ValueType, DoubleLongUnion, string> format, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestAttribValuesContains(AttribBase attrib, string substring, Func<AttribBase.ValueType, DoubleLongUnion, string> format, Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        /// <summary>
        /// GetQuickAttribValuesAsync -- quickly get attribute values.
        /// <param name="entities">Entities to request attribute values. If null then CountPostSelected will be assumed</param>
        /// <param name="attribs">List of attributes to request. If empty input and Evvirel name category will be assumed.</param>
        /// <param name="cached">Processes GetArrayValues in cached mode, null filtred values will be returned from cache!!!, and calltimes - counted.</param>
        /// <param name="flags">Flags to drop null and empty values in results</param>
        /// <param name="token">cancellation token</param>
        /// <param name="timeout_sec">0 - без таймаута</param>
        /// </summary>
        public Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(
            List<EntityID> entities, List<AttribBase> attribs,
            bool cached, AttribBase.FlagsEnum flags,
            TreeModelCancelToken token = null, double timeout_sec = 0, bool Internal = false); 
        /// <summary>
        /// This overload omits cached and flags. Use the longer overload when those need control.
        /// </summary>
        public Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(List<EntityID> entities, List<AttribBase> attribs, TreeModelCancelToken token = null, double timeout_sec = 0);
        
        public void RequestQuickAttribValues(List<EntityID> entities, List<AttribBase> attribs, bool cached, AttribBase.FlagsEnum flags, Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestQuickAttribValues(List<EntityID> entities, List<AttribBase> attribs, Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        /// <param name="entities">Если пусто -- SelectedAndNotPostSelected</param>
        public Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesAsync(List<EntityID> entities, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestCommonAttribValues(List<EntityID> entities, Action<TreeModelResultCommonAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public void RequestCommonAttribValuesSelected(Action<TreeModelResultCommonAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        public Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesForSelectedAsync(TreeModelCancelToken token = null, double timeout_sec = 0);
        #endregion

        /// <summary>
        /// Только для тестов! Для всех entities. Быстро конвертдует из IEnumerable&lt;SelectionStorageItemLIILS&gt; во внутренний эквивалент EntityID
        /// </summary>
        List<EntityID> TEST_GetEntityIDs(IEnumerable<vim.SearchProto.SelectionStorageItemLIILS> data);

        bool GetSelectionStorageItemLIIL(EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item);
        void Restore(vim.SearchProto.SelectionStorageItemLIIL itemIIL, List<EntityID> entity_items);
        
        public Task<TreeModelResult> PrepareForSaveAsync(MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set, TreeModelCancelToken token = null, double timeout_sec = 0);
        public void RequestPrepareForSave(MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set,Action<TreeModelResult> answer, TreeModelCancelToken token = null, double timeout_sec = 0);

        public Task<TreeModelResult> PrepareForSaveAsync(List<VisualOperation> vops, bool asAppearSet = false, TreeModelCancelToken token = null, double timeout_sec = 0);
        public Task<TreeModelResult> PrepareForSaveAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);
        public Task<TreeModelResult> RestoreEntitiesAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);

        public EntityID? LastInteracted { get; }
        public void SetLastInteracted(EntityID? entity);

        public ResultInfo InsertOrReplace(EntityID entity, UserAttrib userAttrib, Value value);
        public ResultInfo InsertOrReplace(List<EntityID> entity, UserAttrib userAttrib, Value value);

        public ResultInfo Delete(EntityID entity, UserAttrib userAttrib);
        public ResultInfo Delete(List<EntityID> entity, UserAttrib userAttrib);
        
        public void GetSourceFileInfo(EntityID entity, out string cadId, out HostApp.Id hostAppId, out string sourceFilePath);
        
        public UnitTransform GetUnitTransform(EntityID entity);
        /// <summary>
        /// unitTransform is passed by ref, so the callee may write back into the caller's variable.
        /// rotationPoint is passed with in and is read-only. The nullable type lets the caller pass
        /// no rotation point.
        /// </summary>
        public ResultInfo SetUnitTransform(EntityID entity, ref UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo = false);
    }

    public interface IHeads
    {
        public ResultInfo HeadSetAliasEvvirelName(ralveto.Project.Props5.EntityID entity, String alias);

        /// Не LLS
        /// Если у ЛЛС есть потомки
        /// Если Head был добавлен после с Ctrl-C/Ctrl-V
        String HeadOriginEvvirelName(ralveto.Project.Props5.EntityID entity);

        System.DateTime HeadLastExpotred(ralveto.Project.Props5.EntityID entity);

        String HeadLastExpotredBy(ralveto.Project.Props5.EntityID entity);
        System.DateTime HeadLastSynced(ralveto.Project.Props5.EntityID entity);
        String HeadLastSyncedBy(ralveto.Project.Props5.EntityID entity);
        Int64 HeadFilesSize(ralveto.Project.Props5.EntityID entity);

        bool IsHead(ralveto.Project.Props5.EntityID entityId);
        bool IsTopHead(ralveto.Project.Props5.EntityID entityId);
        bool IsLowestHead(ralveto.Project.Props5.EntityID entityId);
        bool IsHeadLoaded(ralveto.Project.Props5.EntityID entityId);
        bool IsHeadVisible(ralveto.Project.Props5.EntityID entityId);

        bool Saved_IsAllHeadsLoaded();
        bool Saved_IsAllChildrenHeadsLoaded(ralveto.Project.Props5.EntityID entityId);
        bool Saved_IsHeadLoaded(ralveto.Project.Props5.EntityID entityId);

        void ClearSelectedHeads();
        void SetSelectedHeads();
        void SetIsSelectedHead(ralveto.Project.Props5.EntityID entityID, bool value);
        bool GetIsSelectedHead(ralveto.Project.Props5.EntityID entityID);

        /// <summary>
        /// All three lists are out parameters, so the caller receives new references rather than
        /// filling lists of its own.
        /// </summary>
        void GetUnloadLoadHeads(out System.Collections.Generic.List<EntityID> unload, out System.Collections.Generic.List<EntityID> load, out System.Collections.Generic.List<EntityID> all);

        bool IsEnableHeadRemove(ralveto.Project.Props5.EntityID entity);
        void RemoveHeads(List<ralveto.Project.Props5.EntityID> entities);

        vim.LinkPreset LinkPreset_CreateFromCurrent(String name);
        vim.LinkPreset LinkPreset_Create(String name);
        void LinkPreset_Update(vim.LinkPreset linkPreset);
        bool LinkPreset_IsAllHeadsLoaded(vim.LinkPreset linkPreset);
        bool LinkPreset_IsAllChildrenHeadsLoaded(vim.LinkPreset linkPreset, ralveto.Project.Props5.EntityID entityId);
        bool LinkPreset_IsHeadLoaded(vim.LinkPreset linkPreset, ralveto.Project.Props5.EntityID entityId);
        List<ralveto.Project.Props5.EntityID> LinkPreset_GetHeadLoaded(vim.LinkPreset linkPreset);
        void LinkPreset_SetAsSavedHeadsLoaded(vim.LinkPreset linkPreset);
    }

    /// <summary>
    /// This is a struct, but the Plane[] arrays and the Lock object are references. A copy of
    /// EnvData therefore shares the same arrays and lock object, while the scalar fields are copied
    /// independently and can diverge from the original.
    /// </summary>
    private struct EnvData
    {
        /// <summary>
        /// Typed as object so it can be passed to lock/Monitor. Because EnvData is a value type,
        /// copies still point to the same lock object only while this reference is shared.
        /// </summary>
        public object Lock;
        public Vector3 CameraLastPosition;
        public Quaternion CameraLastRotation;
        public int CameraTransformNotChangedStartTick;
        public bool CameraTransformChanged;
        public bool CameraOrtho;
        public Vector3 CameraPos;
        public Vector3 FromSun;
        public float LimitPriority;
        public bool RenderAll;
        /// <summary>
        /// The six plane arrays are separate references. Replacing one array leaves the others
        /// unchanged.
        /// </summary>
        public Plane[] BoxPlanes;
        public Plane[] FrustumPlanes;
        public Plane[] FrustumPlanesClip;
        public Plane[] FrustumPlanesClip1;
        public Plane[] FrustumPlanesClip6;
        public float NearClipPlane;
        public float FarClipPlane;
        public float ShadowClipPlane;
        public bool ClippingModeChanged;
        public int loadUnloadCounter;
        public bool visibleChanged;

        /// <summary>
        /// revision is kept alongside revision_combined, so the two can be compared or updated
        /// separately.
        /// </summary>
        public int revision;
        /// <summary>
        /// Итого комбинированная ревизия
        /// </summary>
        public int revision_combined;
    }

    /// <summary>
    /// IsRedFirst and IsRedSecond are two separate flags, one for each side of the pair.
    /// </summary>
    public struct ClashV50
    {
        public bool IsRedFirst, IsRedSecond;
    }

    /// <summary>
    /// Same flags as ClashV50, plus an index identifying the clash this entry belongs to.
    /// </summary>
    public struct ClashSingleV50
    {
        public int index;
        public bool IsRedFirst, IsRedSecond;
    }

    public struct ClashV60
    {
        /// <summary>
        /// byte r,g,b,_ - цвет области пересечения
        /// </summary>
        public Color32 color;

        /// <summary>
        /// 1 byte -- interpret color as opaque or as transparent
        /// </summary>
        public bool IsOpaque;

        /// <summary>
        /// Can be EntityIDNull
        /// </summary>
        public List<EntityID> Entities;
    }

    /// <summary>
    /// Same colour and opacity fields as ClashV60, but each entry is a ClashV70Item, which carries
    /// position and contact data instead of a bare EntityID.
    /// </summary>
    public struct ClashV70
    {
        /// <summary>
        /// byte r,g,b,_ - цвет области пересечения
        /// </summary>
        public Color32 color;

        /// <summary>
        /// 1 byte -- interpret color as opaque or as transparent
        /// </summary>
        public bool IsOpaque;

        /// <summary>
        /// Can be EntityIDNull
        /// </summary>
        public List<ClashV70Item> Items;
    }

    /// <summary>
    /// Contacts are expressed in instance space. Converting them to world space requires the
    /// instance's transform.
    /// </summary>
    public struct ClashV70Item
    {
        public EntityID Entity;

        public Vector3 Center;
        /// <summary>
        /// Two 64-bit ids are stored next to Entity, so an item carries its identifiers by value.
        /// </summary>
        public ulong sceneBindUniqueId;
        public ulong evvirelId;

        /// <summary>
        /// Instance Space
        /// </summary>
        public List<Vector3> Contacts;
    }

    /// <summary>
    /// Each value is a separate bit, so values can be combined with | and tested with &amp;. A new
    /// flag needs an unused bit, such as 0b1000, or it will overlap an existing one.
    /// </summary>
    [Flags]
    internal enum CD_NarrowFlags
    {
        dbgFlipFaces     = 0b0001,
        OneContactPoint  = 0b0010,
        dbgConvertVerts  = 0b0100,
    }

    private struct ClashesBothPropertyIgnoreRule
    {
        public UserAttrib userAttrib;
        public int indx;
    }

    private struct ClashesBothSearchSetIgnoreRule
    {
        public int indxA;
        public int indxB;
    }

    public interface IEnvBCFImpl : vim.MarkerAPI.IEnvBCF
    {
        void Finish();
    }

    public interface IFarScene
    {
        bool isFar { get; set; }
    }

    /// <summary>
    /// EMPTY is the first member and equals 0, so default(AnsferNativeTexture) and a zeroed field
    /// read as EMPTY.
    /// </summary>
    private enum AnsferNativeTexture
    {
        EMPTY,
        OK,
        WAIT
    }

    /// <summary>
    /// buf is a reference, so the texture data is shared with the caller, not copied.
    /// </summary>
    private struct CreateTextureArgs
    {
        public byte[] buf;
    }

    /// <summary>
    /// Sequential layout with Pack = 4 fixes the field order and 4-byte alignment, so the three
    /// ints take 12 bytes in declaration order. Reordering, adding or retyping a field changes that
    /// layout for any code that reads the struct as raw memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct CycleBuf_AllocFragmentArgs
    {
        /// <summary>
        /// Vertex count requested for the fragment.
        /// </summary>
        public int   verticesCount;
        public int   indexesCount;
        /// <summary>
        /// Held as an int rather than a bool so that every field is 4 bytes wide under Pack = 4.
        /// </summary>
        public int   exist;
    }

    /// <summary>
    /// Each field is an array reference. Assigning or copying these args hands out the same arrays,
    /// not their contents.
    /// </summary>
    private struct CycleBuf_InitArgs
    {
        public byte[]           buffer;
        public byte[]           byteArray;
        public Vector2[]        vector2Array;
        public Vector3[]        vector3Array;
        public Vector4[]        vector4Array;
        public Color32[]        color32Array;
        public int[]            intArray;
        public int[][]          int2Array;
    }

    /// <summary>
    /// NO_CLIP is 0, so an unassigned ClippingSegmentPlaneType field reads as NO_CLIP.
    /// </summary>
    private enum ClippingSegmentPlaneType
    {
        NO_CLIP,
        EMPTY,
        SEGMENT
    }

    /// <summary>
    /// Copying this struct shares the same Items list but copies ItemsCount by value. Updating one
    /// copy's count leaves the other copy's count stale, even though both see the same list
    /// contents.
    /// </summary>
    private struct Collect
    {
        public List<ObjID>  Items;
        public int          ItemsCount;
        public QuantizedBvh.NodeOverlapCallback BvhProcess;
        public InstanceCadPartRegular            instanceCadPartRegualar;
    }

    /// <summary>
    /// INSIDE is 0, so default(Code) is INSIDE. Reordering the members changes what uninitialised
    /// values and stored integers mean.
    /// </summary>
    public enum Code
    {
        INSIDE,
        OUTSIDE,
        PARTIAL,
    }
}
