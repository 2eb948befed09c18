/*
 * Tracks which Revit document is being exported, and which output scene receives its objects,
 * while the exporter descends into linked documents and point-cloud instances. Doc2BindNode must
 * be set first, because every push resolves a document or link instance to a scene description
 * through it. Init then resets the shared state and pushes the host document. A push that enters a
 * new node records the scene's mesh-object count, so the matching pop can report how many objects
 * were added. Close finishes every scene and clears the shared state.
 */
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using lp = vimexp.Project;
using System;

namespace RevitToBeldelin {
  public static class DocumentStack {

    static Scene CurrentScene { get; set; }
    /// <summary>
    /// Keyed by document id for host documents and by link instance file name for linked ones. The
    /// dictionary object comes from the caller, and Close clears it in place.
    /// </summary>
    static Dictionary<string, lp.SceneStorageDesc> Doc2BindNode { get; set; }

    public static void Init(Document doc, ElementId viewId) {
      Stack.Clear();
      Rooms.Clear(doc, viewId);
      Scenes.Clear();
      PushDocument(doc, null, null);
    }

    public static void SetDoc2BindNode(Dictionary<string, lp.SceneStorageDesc> value) => Doc2BindNode = value;

    /// <summary>
    /// Closes every scene in turn. Once one throws, cancel is forced on, so the remaining scenes
    /// are closed in cancel mode; the error result stands unless a later scene's Close reports Ok.
    /// If no scene had content, or cancel was requested from the start, the result becomes Ignore,
    /// overriding Ok and Error alike.
    /// </summary>
    public static ResultInfo Close(bool cancel = false) {
      var r = new ResultInfo(Result.Ignore);
      if (Scenes == null)
        return r;
      var nonEmpty = false;
      Log.Write("closing {0} scenes", Scenes.Count);
      foreach (var scene in Scenes) {
        try {
          if (!cancel)
            nonEmpty |= !scene.Value.IsEmpty;
          if (scene.Value.Close(cancel).IsOk)
            r = ResultInfo.Ok;
        }
        catch (Exception e) {
          Log.WriteError("DocStack.Close", e);
          r = new ResultInfo(Result.Error, e.Message);
          cancel = true;
        }
      }
      CurrentScene = null;
      Scenes.Clear();
      Doc2BindNode.Clear();
      GC.Collect();
      if (!nonEmpty)
        r = new ResultInfo(Result.Ignore);
      return r;
    }

    public static Document GetCurrentDocument() => Stack.Peek().Document;
    internal static Scene GetCurrentScene() => CurrentScene;

    public static bool PushWithHierarchyCreating(
      Document doc,
      Transform trans,
      Instance instance = null)
    {
      // A false return means nothing was pushed, so the caller should not pop.
      if (!PushDocument(doc, trans, instance))
        return false;
      // Only a still-empty scene gets its root component. A point-cloud instance gets a
      // point-cloud component instead of one built from the document.
      if (CurrentScene.IsEmpty) {
        if (instance != null && instance is PointCloudInstance) {
          PropComponent pointCloud = null;
          PropComponent.CreatePointCloud(ref pointCloud, -1);
        }
        else
          PropComponent.Create(doc);
      }
      else {
        var root = CurrentScene.RootProp;
      }
      return true;
    }
    public static void PopWithHierarchyCreating() {
      PopDocument();
    }

    private static bool PushDocument(
      Document doc,
      Transform trans,
      Instance instance = null)
    {
      // Re-entering the same document and instance that are already on top reports success without
      // pushing anything.
      if (Stack.Count > 0) {
        var p = Stack.Peek();
        if (p.Document == doc) {
          p = Stack.Peek();
          if (p.Instance == instance)
            return true;
        }
      }
      // Both kinds of key must exist in Doc2BindNode, or the push fails with a warning.
      var key =
        instance == null ?
          CommonUtils.GetDocId(doc) :
          CommonUtils.GetLinkInstanceFileName(instance);
      if (!Doc2BindNode.TryGetValue(key, out var desc)) {
        Log.Write("Warning: Scene {0} not found in the VIB Project", key);
        Log.PushIndent(2);
        return false;
      }
      var name = desc.node.source_id;
      if (desc.node.invisible) {
        Log.Write("OnDocument : Skip invisible '{0}'", key);
        return false;
      }
      // Scenes are keyed by source_id, so different keys can share one scene. A scene that already
      // has mesh objects is skipped, so the same source is not exported twice.
      var knew = Scenes.TryGetValue(name, out var scene);
      if (scene != null && scene.stats.meshobj > 0) {
        Log.Write("OnDocument : Skip '{0}' ({1}). another scene instance already exported", key, name);
        return false;
      }
      Log.Write("OnDocument '{0}' ({1}) {{", key, name);
      Log.PushIndent(2);
      Stack.Push(new DocNode {
        Document = doc,
        Instance = instance,
      });
      if (!knew) {
        CurrentScene = new Scene(desc, key);
        Scenes.Add(name, CurrentScene);
      }
      else {
        CurrentScene = scene;
      }
      // Snapshot that PopDocument uses to compute how many objects this visit added.
      CurrentScene.StatsPrevObjs = (int)CurrentScene.stats.meshobj;
      return true;
    }
    private static void PopDocument() {
      // The bottom node, the host document pushed by Init, is never popped.
      if (Stack.Count > 1)
        Stack.Pop();
      // Computed before CurrentScene is switched back, so it counts objects added to the scene
      // that was just left.
      var added = (int)CurrentScene.stats.meshobj - CurrentScene.StatsPrevObjs;
      // The scene to resume is found through the document id of the node now on top, via its
      // description's source_id.
      Doc2BindNode.TryGetValue(CommonUtils.GetDocId(Stack.Peek().Document), out var desc);
      CurrentScene = Scenes[desc.node.source_id];
      Log.PopIndent();
      Log.Write("}} {0} objs added", added);
    }
    private static Stack<DocNode> Stack { get; } = new Stack<DocNode>();
    private static Dictionary<string, Scene> Scenes { get; } = new Dictionary<string, Scene>();
    private struct DocNode {
      public Document Document { get; set; }
      public Instance Instance { get; set; }
    }
  }
}
