/*
 * Declares the native entry points of two libraries, holds scene state shared across the
 * SceneBuilder partial, and implements clash-entity lookup plus a collect-then-query pass over
 * scene triangles. FirstObject and Geometry choose side A or B of a clash item and hand its ids,
 * per-side slot and factory fields to Get. On the first call, Get resolves the ids through
 * treeModelSceneImpl into the item's shared entities_cache, and later calls reuse the cached
 * range. beginCollectTriangles must run first: it fills collect through BVH queries, then
 * nearestPointInTrianglesCollected or raycastCollected read collect.Items, and endCollectTriangles
 * resets the count.
 */
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.XR;
using Valve.VR;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Utils;
using static vim.Marker;
using vim;
using amazon.lib;
using System.Diagnostics.CodeAnalysis;
using static SceneBuilder;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder {

  /// <summary>
  /// bind3DAfterOpen and bind3DAfterMoved replace this field with a ViewerBind3D built from the
  /// project offset. bind3dBeforeClose gives the project an empty Bind3D but leaves this field as
  /// it was.
  /// </summary>
  private ViewerBind3D viewerBind3D;

  //ClashDetect.cs

  private const string ClashDetectLib = "ClashDetect";

  /// <summary>
  /// Guards the native init and close pair so each runs once per cycle. clashDetectInit sets it
  /// after ClashDetectInit, and clashDetectClose clears it after ClashDetectClose.
  /// </summary>
  private bool clashDetectLibInited = false;

  /// <summary>
  /// The folder is marshaled as a UTF-16 string. clashDetectInit passes null here unless the
  /// clash-library log flag is set.
  /// </summary>
  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void ClashDetectInit([MarshalAs(UnmanagedType.LPWStr)] string workingFolder);

  /// <summary>
  /// Returns a native pointer that every other NarrowPhaseItem import takes as its item argument,
  /// ending with ClashDetectNarrowPhaseItemDelete.
  /// </summary>
  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern IntPtr ClashDetectNarrowPhaseItemNew(bool useQuat, int flags, int maxContacts);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void ClashDetectNarrowPhaseItemAssignParams(IntPtr item, IntPtr args);


  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void ClashDetectNarrowPhaseItemAssignTransform(IntPtr item, int indx, IntPtr args);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool ClashDetectNarrowPhaseItemAssignData(IntPtr item, int indx, IntPtr args);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool ClashDetectNarrowPhaseItemAssignPCData(IntPtr item, int indx, IntPtr args);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern int ClashDetectNarrowPhaseItemExec(IntPtr item);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool ClashDetectNarrowPhaseItemGetResult(IntPtr item, int indx, IntPtr args);

  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void ClashDetectNarrowPhaseItemDelete(IntPtr item);

  /// <summary>
  /// Reached here only through clashDetectClose, which first checks clashDetectLibInited.
  /// </summary>
  [DllImport(ClashDetectLib)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void ClashDetectClose();




  //FragmentLoad.cs

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_CycleBuf_AllocTextureBuf(int size, IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CycleBuf_FreeTextureBuf(IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CycleBuf_Reset();

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CycleBuf_Init(IntPtr args);

  /// <summary>
  /// The four counters come back through ref parameters, so the caller must pass initialized ints.
  /// </summary>
  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CycleBuf_Info(ref int all_used, ref int count_used, ref int all_free, ref int max_free);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_CycleBuf_AllocFragmentBuf(IntPtr args, IntPtr result);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CycleBuf_FreeFragmentBuf(IntPtr result);

  //FileMapManager.cs

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern IntPtr SceneBuilder3_FileMap_New();

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder3_FileMap_Delete(IntPtr obj);

  /// <summary>
  /// CharSet.Ansi makes nameOfMappingObject marshal as a narrow string. baseOffset is passed by ref
  /// so the native side can write a value back.
  /// </summary>
  [DllImport("StreamVIM", CharSet = CharSet.Ansi)]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern IntPtr SceneBuilder3_FileMap_Map(IntPtr obj, IntPtr file, long offset, long lenght, ref uint baseOffset, string nameOfMappingObject);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder3_FileMap_UnMap(IntPtr obj);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder3_FileMap_UnMap_Read(IntPtr mem, long offset, IntPtr to, int lenght);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_LoadFragment(IntPtr mem, long offset, int lenght, IntPtr args, int format);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_LoadPointCloudFragment(IntPtr mem, long offset, IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern float SceneBuilder_IntersectFragment(IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern int SceneBuilder_GetFragmentTriangle(IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern float SceneBuilder_IntersectPointCloudFragment(IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_NearestFragment(IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern bool SceneBuilder_LoadTexture(IntPtr file, long offset, int lenght, IntPtr args);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_RequestTexture(int indx, IntPtr args);

  /// <summary>
  /// Besides its return value, the call reports an index, a native pointer and an error code
  /// through ref parameters.
  /// </summary>
  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern AnsferNativeTexture SceneBuilder_GetAnsferTexture(ref int indx, ref IntPtr native, ref int errorCode);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_CancelTextures();

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern void SceneBuilder_DeleteTexture(IntPtr native);

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern SupportedTextureFormat SceneBuilder_GetSupportedTextureFormat();

  //FileMapManager.Imp.cs

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern int SceneBuilder_PtrSize();

  //RayCast.cs

  [DllImport("StreamVIM")]
  [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
  [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
  private static extern ulong SceneBuilder_GetTaskVM();

  /// <summary>
  /// Static, like _intersectHandle below, so one flag and one handle are shared by every
  /// SceneBuilder instance.
  /// </summary>
  private static bool _intersectHandleInited;

  private static GCHandle _intersectHandle;


  //bind3D.cs

  private void bind3DAfterOpen(vim.Transform_d projectOffset) {
    try {
      // The new binding is set on the project before OnSceneBuilderAfterOpen fires. If the
      // constructor throws, viewerBind3D keeps its previous value and the project is neither
      // updated nor notified.
      viewerBind3D = new ViewerBind3D(this, projectOffset);
      project.SetBind3D(viewerBind3D);
      project.OnSceneBuilderAfterOpen();
    } catch (Exception exc) {
      // Exceptions are logged and swallowed, so a failed bind does not stop the caller.
      Log.Write(exc.ToString());
    }
  }
  private void bind3DAfterMoved(vim.Transform_d projectOffset) {
    try {
      // Rebuilds the binding the same way as on open. It then refreshes level and grid bindings if
      // a tree model exists, marks the scene bounds stale and raises the loader's moved event.
      viewerBind3D = new ViewerBind3D(this, projectOffset);
      project.SetBind3D(viewerBind3D);
      project.OnSceneLinksMoved();
      if (treeModelSceneImpl != null) {
        treeModelSceneImpl.UpdateBindLevelsAndGrids();
      }
      // Marks the cached scene bounds out of date, because moved links can change the overall
      // extent.
      sceneAabbValid = false;
      SceneLoader.Instance.FireOnSceneLinksMoved();
    } catch (Exception exc) {
      Log.Write(exc.ToString());
    }
  }
  private void bind3dBeforeClose() {
    try {
      // An empty Bind3D replaces the viewer binding before the close notification fires.
      project.SetBind3D(new ralveto.Project.Bind3D());
      project.OnSceneBuilderBeforeClose();
    } catch (Exception exc) {
      Log.Write(exc.ToString());
    }
  }

  //Clash.cs


  private void clashDetectInit() {
    if (!clashDetectLibInited) {
      // A working folder is passed only when the ClashDetectLib log flag is set; otherwise the
      // native side receives null.
      ClashDetectInit(ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.ClashDetectLib) ?
                      ralveto.Utils.GlobalConfig.WorkingFolder : null);
      clashDetectLibInited = true;
    }
    // Runs on every call, including when the native library was already initialized.
    ClashNarrowPhaseItem.InitToBulletCS();
  }
  private void clashDetectClose() {
    if (clashDetectLibInited) {
      ClashDetectClose();
      clashDetectLibInited = false;
    }
  }
  /// <summary>
  /// slot.count == 0 means the slot is unresolved. The first successful lookup appends entity ids
  /// to the shared cache and stores their start index and count in the slot. For example, if cache
  /// holds 5 ids and GetEntityIDsByEvvirelId returns 3, the slot becomes offset 5, count 3, and
  /// cache[5], cache[6] and cache[7] are emitted with the factory id. If the lookup yields nothing,
  /// count stays 0 and the lookup repeats on the next call.
  /// </summary>
  public int Get(UInt64 sceneBindUniqueId, UInt64 evvirel_id, ref int factory,
                  ref ClashEntitySlots.Slot slot,
                  List<int> cache,
                  List<EntityID> result) {
    if (slot.count == 0) {
      var ptr_id = new ralveto.Project.PermanentInstanceCadPartId {
        sceneBindUniqueId = (long)sceneBindUniqueId,
      };
      if (treeModelSceneImpl.Find(ptr_id, out var entityID)) {
        var match = treeModelSceneImpl.GetInstanceCadPart(entityID) as InstanceCadPartRegular;
        if (match != null) {
          if (match.AccessibleProps) {
            // Reading cache.Count and appending happen under one lock, so offset and the appended
            // range come from the same locked section of the shared list.
            lock (cache) {
              slot.offset = cache.Count;
              slot.count = match.dbc.GetEntityIDsByEvvirelId((long)evvirel_id, cache);
            }
            // factory is written only when ids were resolved; otherwise the caller's value is left
            // untouched.
            factory = match.dbc.EntitiesFactoryId;
          }
        }
      }
    }
    // Runs zero times for an unresolved slot, so the method then adds nothing and returns 0.
    for (int i = 0; i < slot.count; ++i) {
      result.Add(new EntityID(factory, cache[slot.offset + i], 0));
    }
    return slot.count;
  }

  /// <summary>
  /// Uses the same slot caching as the overload above, but also accepts point-cloud parts. It emits
  /// ClashV70Item records carrying the clash center and contacts instead of bare entity ids.
  /// </summary>
  public int Get(UInt64 sceneBindUniqueId, UInt64 evvirel_id, ref int factory,
                     ref Evvirel.Clashes.ClashEntitySlots.Slot slot,
                     List<int> cache,
                     Vector3 Center, List<Vector3> Contacts, List<ClashV70Item> result) {
    if (slot.count == 0) {
      var ptr_id = new ralveto.Project.PermanentInstanceCadPartId {
        sceneBindUniqueId = (long)sceneBindUniqueId,
      };     
      if (treeModelSceneImpl.Find(ptr_id, out var entityID)) {
        var instanceCadPart = treeModelSceneImpl.GetInstanceCadPart(entityID);
        var instanceCadPartRegular = instanceCadPart as InstanceCadPartRegular;
        if (instanceCadPartRegular != null) {
          if (instanceCadPartRegular.AccessibleProps) {
            lock (cache) {
              slot.offset = cache.Count;
              // instanceCadPart and instanceCadPartRegular are the same object, so either
              // reference reaches the same dbc.
              slot.count = instanceCadPart.dbc.GetEntityIDsByEvvirelId((long)evvirel_id, cache);
            }
            factory = instanceCadPart.dbc.EntitiesFactoryId;
          }
        }
        else {
          var instanceCadPartPointCloud = instanceCadPart as InstanceCadPartPointCloud;
          if (instanceCadPartPointCloud != null) {
            lock (cache) {
              slot.offset = cache.Count;
              // A point-cloud part always resolves to exactly one entry: its own IdInFactory,
              // paired with its own factory id.
              slot.count = 1;
              cache.Add(instanceCadPartPointCloud.entityID.IdInFactory);
            }
            factory = instanceCadPartPointCloud.entityID.FactoryId;
          }
        }
      }
    }
    for (int i = 0; i < slot.count; ++i) {
      // Every item receives the same Center value and the same Contacts list reference, which is
      // null when the clash has no contacts.
      result.Add(new ClashV70Item() {
        Center = Center,
        Entity = new EntityID(factory, cache[slot.offset + i], 0),
        sceneBindUniqueId = sceneBindUniqueId,
        evvirelId = evvirel_id,
        Contacts = Contacts
      });
    }
    return slot.count;
  }

  /// <summary>
  /// B selects the side-B ids and slots, otherwise side A is used. Both sides share one
  /// entities_cache. The slot and factory fields are passed by ref, so Get's cached resolution is
  /// stored back on the clash item.
  /// </summary>
  public int FirstObject(RClashItem rClashItem, bool B, List<EntityID> result) {
    var body = rClashItem.internal_body;
    if (B) {
      return Get(body.sceneBindUniqueIdB, body.firstObjectB_evvirel_id, ref rClashItem.slots.factoryIdB, ref rClashItem.slots.firstObjectSlotB,
                    rClashItem.slots.entities_cache, result);
    }
    else {
      return Get(body.sceneBindUniqueIdA, body.firstObjectA_evvirel_id, ref rClashItem.slots.factoryIdA, ref rClashItem.slots.firstObjectSlotA,
                    rClashItem.slots.entities_cache, result);
    }
  }

  /// <summary>
  /// Uses the same side selection as FirstObject, with geometry ids and slots. A side's factory
  /// field is shared by its first-object and geometry lookups.
  /// </summary>
  public int Geometry(RClashItem rClashItem, bool B, List<EntityID> result) {
    var body = rClashItem.internal_body;
    if (B) {
      return Get(body.sceneBindUniqueIdB, body.geometryB_evvirel_id, ref rClashItem.slots.factoryIdB, ref rClashItem.slots.geometrySlotB,
      rClashItem.slots.entities_cache, result);
    }
    else {
      return Get(body.sceneBindUniqueIdA, body.geometryA_evvirel_id, ref rClashItem.slots.factoryIdA, ref rClashItem.slots.geometrySlotA,
                    rClashItem.slots.entities_cache, result);
    }
  }

  /// <summary>
  /// Converts project contacts to Unity vectors with toUnity2. Both a null list and an empty one
  /// return null, because a null ?.Count makes the comparison false.
  /// </summary>
  private List<Vector3> getContacts(RClashItem rClashItem) {
    var contacts = rClashItem.GetContacts(project);
    if (contacts?.Count > 0) {
      List<Vector3> result = new List<Vector3>(contacts.Count);
      foreach (var contact in contacts) {
        result.Add(contact.toUnity2());
      }
      return result;
    }
    return null;
  }

  /// <summary>
  /// Center and contacts are computed once per call, before Get, even when the slot ends up empty.
  /// </summary>
  public int FirstObject(RClashItem rClashItem, bool B, List<ClashV70Item> result) {
    var body = rClashItem.internal_body;
    Vector3 center = rClashItem.GetCenter(project).toUnity2();
    var contacts = getContacts(rClashItem);
    if (B) {
      return Get(body.sceneBindUniqueIdB, body.firstObjectB_evvirel_id, ref rClashItem.slots.factoryIdB, ref rClashItem.slots.firstObjectSlotB,
                    rClashItem.slots.entities_cache,
                    center, contacts, result);
    }
    else {
      return Get(body.sceneBindUniqueIdA, body.firstObjectA_evvirel_id, ref rClashItem.slots.factoryIdA, ref rClashItem.slots.firstObjectSlotA,
                    rClashItem.slots.entities_cache,
                    center, contacts, result);
    }
  }

  /// <summary>
  /// Same as the FirstObject overload above, but resolves the geometry ids and slots.
  /// </summary>
  public int Geometry(RClashItem rClashItem, bool B, List<ClashV70Item> result) {
    var body = rClashItem.internal_body;
    Vector3 center = rClashItem.GetCenter(project).toUnity2();
    var contacts = getContacts(rClashItem);
    if (B) {
      return Get(body.sceneBindUniqueIdB, body.geometryB_evvirel_id, ref rClashItem.slots.factoryIdB, ref rClashItem.slots.geometrySlotB,
                    rClashItem.slots.entities_cache,
                    center, contacts, result);
    }
    else {
      return Get(body.sceneBindUniqueIdA, body.geometryA_evvirel_id, ref rClashItem.slots.factoryIdA, ref rClashItem.slots.geometrySlotA,
                    rClashItem.slots.entities_cache,
                    center, contacts, result);
    }
  }

  //CollectedTriangles.cs


  public bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask) {
    // Resets the collection, then builds a world box that spans the start box and its motion,
    // padded by radius.
    collect.ItemsCount = 0;
    Vector3 collectPDown = pDown;
    Vector3 collectPUp = pUp;
    // Each axis of the box grows toward the motion. For example, pDown (0,0,0), pUp (1,2,1),
    // motion (0.5,-1,0) and radius 0.25 give up.x = 1.5 and down.y = -1; z is unchanged because
    // zero motion adds 0 to the lower bound. Padding then yields down (-0.25,-1.25,-0.25) and up
    // (1.75,2.25,1.25).
    if (motion.x > 0) collectPUp.x += motion.x; else collectPDown.x += motion.x;
    if (motion.y > 0) collectPUp.y += motion.y; else collectPDown.y += motion.y;
    if (motion.z > 0) collectPUp.z += motion.z; else collectPDown.z += motion.z;
    var radiusPoint = new Vector3(radius, radius, radius);
    collectPDown -= radiusPoint;
    collectPUp += radiusPoint;
    // Only drawable InstanceCadPartRegular parts whose visible_color is not hidden are queried;
    // point clouds and other part types are skipped.
    foreach (var cad in cads) {
      for (var index = 0; index < cad.instanceCadParts.Count; ++index) {
        var instanceCadPart = cad.instanceCadParts[index];
        if (instanceCadPart.AccessibleDraw) {
          var match = instanceCadPart as InstanceCadPartRegular;
          if (match != null) {
            var visible_color = match.visible_color;
            if (!VisibleColor.Hide(visible_color)) {

              // The world box is mapped through the part's inverse matrix, so the tree query is
              // given bounds in the part's own coordinates.
              Bounds local = EntitiesFactoryCad.TransformMinMax(collectPDown, collectPUp, instanceCadPart.matrix_inverse);
              Vector3 min = local.min;
              Vector3 max = local.max;
              // Set before the tree query because collectBvhItem reads this field to learn which
              // part each reported triangle belongs to.
              collect.instanceCadPartRegualar = match;
              match.cadPart.tree.reportAabbOverlappingNodex(collect.BvhProcess, min, max);
            }
          }
        }
      }
    }
    // Returns true regardless of how many items were collected.
    return true;
  }

  /// <summary>
  /// Packs subPart into the bits above 16 and triangleIndex into the low bits. For example, subPart
  /// 2 and triangleIndex 5 give 131077. Indices that come out negative or past objConsts are
  /// dropped.
  /// </summary>
  private void collectBvhItem(int subPart, int triangleIndex) {
    var objIndex = ((subPart << 16) | triangleIndex);
    if (objIndex < 0 || objIndex >= collect.instanceCadPartRegualar.objConsts.Length)
      return;
    var objIndexAccess = new ObjRegularAccess(collect.instanceCadPartRegualar, objIndex);
    var visibleColor = objIndexAccess.visible_color;
    // Hidden objects and objects that are not solid are not collected.
    if (VisibleColor.Hide(visibleColor))
      return;
    if (!VisibleColor.Solid(visibleColor))
      return;
    var obj = new ObjID(collect.instanceCadPartRegualar.index, objIndex);
    // Items keeps its storage between passes, and ItemsCount is the logical length, so existing
    // slots are overwritten before the list grows. There is no duplicate check, so each call adds
    // one entry.
    if (collect.ItemsCount < collect.Items.Count) {
      collect.Items[collect.ItemsCount] = obj;
    }
    else {
      collect.Items.Add(obj);
    }
    ++collect.ItemsCount;
  }

  /// <summary>
  /// Only the count is reset; Items keeps its stale entries and capacity for the next pass.
  /// </summary>
  public void endCollectTriangles() {
    collect.ItemsCount = 0;
  }

  /// <summary>
  /// For each collected object, the segment cUp–cDown is moved into object space using the inverse
  /// of the part matrix times the object matrix. Each fragment is asked for its nearest pair of
  /// points within a scaled radius. Both points are mapped back to world space, and the triangle
  /// point of the closest pair is kept. Returns false, with nearest left at default, when no pair
  /// is closer than r.
  /// </summary>
  private bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest) {
    bool found = false;

    nearest = default;
    Vector3 _tria_nearest_point = default;
    Vector3 _seg_nearest_point = default;

    // Starting at r² makes r the cap: only pairs strictly closer than r replace it. For example, r
    // = 0.5 starts the bound at 0.25.
    float nearestSqrMagnitude = r * r;

    for (int i = 0, iEnd = collect.ItemsCount; i < iEnd; ++i) {
      if (GetObjRegularAccess(collect.Items[i], out var obj)) {
        var objConst = obj.Const;

        var cadPart = obj.instanceCadPart.cadPart;
        var objectMem = cadPart.getObject(obj.indxObj);

        var m = obj.instanceCadPart.matrix * objectMem.matrix;
        var nm = m.inverse;

        var nup = nm.MultiplyPoint3x4(cUp);
        var ndown = nm.MultiplyPoint3x4(cDown);

        float maxscale, nr;

        var scale = m.lossyScale;
        // Dividing r by the largest scale magnitude guarantees that a local hit within nr is at
        // most r away in world space. For example, r = 1 with a largest magnitude of 4 gives nr =
        // 0.25. A zero scale falls back to 1 to avoid dividing by zero.
        maxscale = scale.MaxAbs();

        if (maxscale > 0) {
          maxscale = 1 / maxscale;
        }
        else {
          maxscale = 1;
        }
        nr = r * maxscale;
        for (int j = 0; j < objConst.fragment_count; ++j) {
          var fragment = cadPart.fragments[objConst.fragment_index + j];
          if (fragment.Nearest(cadPart, nup, ndown, nr, ref _tria_nearest_point, ref _seg_nearest_point)) {
            // The comparison runs in world space, because distances in object space are distorted
            // by the object's scale.
            _tria_nearest_point = m.MultiplyPoint3x4(_tria_nearest_point);
            _seg_nearest_point = m.MultiplyPoint3x4(_seg_nearest_point);
            var diff = _tria_nearest_point - _seg_nearest_point;
            var sqrMagnitude = diff.sqrMagnitude;
            if (nearestSqrMagnitude > sqrMagnitude) {
              nearestSqrMagnitude = sqrMagnitude;
              found = true;
              nearest = _tria_nearest_point;
            }
          }
        }
      }
    }
    return found;
  }

  /// <summary>
  /// Intersects the segment from ray.origin to distance with every fragment of the collected
  /// objects. Each hit parameter t in [0,1] shortens the segment to that point, so later fragments
  /// must hit nearer. For example, with distance 10, a hit at t = 0.5 moves the target to 5, and a
  /// later hit at t = 0.4 moves it to 2. iscale then equals 0.2, which is 2/10. Only hit.point is
  /// filled.
  /// </summary>
  private bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance) {
    Vector3 source = ray.origin;
    var target = ray.GetPoint(distance);

    hit = default;
    var objCount = collect.ItemsCount;

    float iscale = -1.0f;
    for (int i = 0; i < objCount; ++i) {
      if (GetObjRegularAccess(collect.Items[i], out var obj)) {
        var objConst = obj.Const;
        var cadPart = obj.instanceCadPart.cadPart;
        var objectMem = cadPart.getObject(obj.indxObj);
        // Equals the inverse of the part matrix times the object matrix, which maps world points
        // into object space.
        var matrix_inverse = obj.instanceCadPart.matrix_inverse * objectMem.matrix.inverse;
        var intersectData = new IntersectData {
          raySource = matrix_inverse.MultiplyPoint3x4(source),
          rayTarget = matrix_inverse.MultiplyPoint3x4(target),
        };
        for (int j = 0; j < objConst.fragment_count; ++j) {
          var fragment = cadPart.fragments[objConst.fragment_index + j];
          var intersect = fragment.Intersect(cadPart, ref intersectData);
          if (intersect >= 0 && intersect <= 1) {
            if (iscale < 0) {
              iscale = intersect;
            }
            else {
              iscale *= intersect;
            }
            // Shortens the local segment for this object's remaining fragments. The world target
            // is shortened too, so the next object starts from the nearer end.
            intersectData.rayTarget = Vector3.Lerp(intersectData.raySource, intersectData.rayTarget, intersect);
            target = Vector3.Lerp(source, target, intersect);
          }
        }
      }
    }
    // iscale stays at its initial -1 when no fragment returned a parameter in range, and that case
    // reports no hit.
    if (iscale >= 0) {
      hit.point = target;
      return true;
    }
    return false;
  }



  //List of variables

  private Collect collect;

  private FileMapManager fileMapManager = new FileMapManager();


  // Fragment.cs

  private Fragment.Buf fragmentBufFree;

  private object fragmentBufLock = new object();

  // FragmentCombine.cs

  private FragmentCombine fragmentCombineFree;
  private object fragmentCombineLock = new object();

  //Frustrum.cs

  private const float ZERO_TOLERANCE = 0.000001f; /* Distance threshold for intersection*/


  // Levels.cs


  private project.settings.GridModels projectGridModelsCache;



  //RayCast.cs


  //Rooms.cs







  //SceneBuilder.Strategy.cs
  private bool strategy_inited = false;
  public const int MEMORY_FOR_NEW_ISSUE_MB = 50;
  public const int MEMORY_FOR_PHOTO_MB = 4096;

  //TreeModelScene.cs
  private TreeModelScene treeModelSceneImpl;

  private Transform _cameraTransform;

  //TreeModelScene.Sun.cs

  private const string sunName = "Sun";


  /// <summary>
  /// Устанавливает глобальное состояние освещенности, для всех последующих объектов созданных функцией <see cref="get_Sun"/>
  /// </summary>
  private static weather.Sun sunSettings;
  private Light sun;

  //ChangedVisualState.cs

  private ChangedVisualState changedVisualStateCache;
  private int changedVisualStateCacheLockCounter;

  //CombineMesh.cs

  private const int MaxCombineVertixesCount = 20000; // Max>=65536/3
  private const int MaxCombineIndexesCount = 60000;


  //Zones.cs

  //SearchSetRef
  private SetRef zonesSearchSetRefEror, zonesSearchSetRef;
  private int zonesCacheSearchSetsApiChangesCounter;

  /// <summary>
  /// By their types, objToEntityZoneMap maps an ObjID to an EntityID, and entityToZoneMap maps that
  /// EntityID to its ZoneData.
  /// </summary>
  private List<ZoneData> zones = new List<ZoneData>();
  private Dictionary<EntityID, ZoneData> entityToZoneMap = new Dictionary<EntityID, ZoneData>();
  private Dictionary<ObjID, EntityID> objToEntityZoneMap = new Dictionary<ObjID, EntityID>();

  public readonly string vimRootName;
  /// <summary>
  /// Holds the same library name as the string literal written in each StreamVIM import above.
  /// </summary>
  public const string StreamVIM = "StreamVIM";

  /// <summary>
  /// bind3DAfterMoved clears this flag.
  /// </summary>
  private bool sceneAabbValid;
  /// <summary>
  /// When loading a scene (>0), the sceneAabb calculation is not valid. Because of this use an internal counter when
  /// loading and unloading scenes. We must update the sceneAabb only when this counter is zero
  /// </summary>
  private int sceneLoadUnloadCounter = 0;
  /// <summary>
  /// Both corners start at the origin until bounds are calculated.
  /// </summary>
  private Vector3 sceneAabbMin = Vector3.zero, sceneAabbMax = Vector3.zero;

  private static SceneBuilder THIS;

  // SceneBuilder.cs

  private List<Cad> cads;
  private List<InstanceCadPart> instanceCadParts;

  private List<TextureMem> nativeTextures = new List<TextureMem>();
  internal const double MAX_SCENE_RAD = 100000;

  //SceneBuilderUpdate.cs

  private bool _clipping = false;


  private bool lastEdgeEffect = false;
  private MonoBehaviour edgeEffect;

  private bool lastSSAO = false;

  private Plane _clippingPlane;
  private ClippingBox _clippingBox = new ClippingBox();
  /// <summary>
  /// Pre-filled with six default planes, so indices 0 to 5 can be assigned without calling Add.
  /// </summary>
  private List<Plane> _clippingBoxPlanes = new List<Plane>(new Plane[6]);
  public Plane[] test_clash_planes;
  private float clippingHighlightThickness;

  private bool _isCullingOn = true;
  private float transparencyFactor = -1f;

  //SceneBuilder.View.cs

  private bool _aviMode = false;
  private int isRenderAll = 0;
  private RenderList renderList = new RenderList { BufLock = new object(), Items = new List<RenderList.Item>(), Buf = new List<RenderList.Item>(),
    ThreadItems = new List<RenderList.Item>(), ThreadWorkItems = new List<RenderList.Item>() };

  private ScreenShot screenShot;
  private UpdateData update;

  /// <summary>
  /// The clip-plane arrays are allocated once, with one and six planes, so later code can fill them
  /// in place.
  /// </summary>
  private  EnvData env = new EnvData { Lock = new object(), FrustumPlanesClip1 = new Plane[1], FrustumPlanesClip6 = new Plane[6] };

  private CycleListStruct<FragmentLoad> worksList = new CycleListStruct<FragmentLoad>();
  private int workExecCounter = 0;
}
