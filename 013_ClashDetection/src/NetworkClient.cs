/*
 * Synchronizes scene state between camera-share users through a dictionary of master properties
 * keyed by SceneKeys. MasterState serializes settings, clipping, sheet, loaded heads, visual
 * operations, selection and clashes into that dictionary. Selection and clash payloads still over
 * 100 bytes are written to a shared folder under a hash file name and uploaded, and only the hash
 * is posted. SlaveState reads incoming properties, downloads hashed payloads and applies visual
 * changes to the tree model through a one-at-a-time queue. A LinkPreset property holds back all
 * later properties until heads have been loaded. FreeState saves and restores the local view
 * around a period as slave.
 */
using System.Collections.Generic;
using ralveto;
using vim;
using amazon.lib; 
using static vim.SearchProto;
using UnityEngine;
using Notifier.protocol;
using Notifier;
using amazon.lib.Notifier;
using aux;
using ui.screens.gallery.mvc;
using System;
using System.IO;
using Evvirel.Clashes;
using System.Threading.Tasks;
using System.Threading;
using @async;
using Vector3 = UnityEngine.Vector3;
using Web = amazon.lib.Web;
using Utils = ralveto.Utils;
using Op = SceneBuilder.VisualOperationEnum;
using ShareFormat = Notifier.protocol.ShareSelection.Format;


public partial class NetworkClient : NetworkBaseClient
{
    /// <summary>
    /// Base for the three states. It holds the owning client and builds matching local and cloud
    /// paths for shared payload files.
    /// </summary>
    private class CommonState
    {
        /// <summary>
        /// All shared files live below this folder inside the project's local folder. shareFolder
        /// adds a per-session subfolder.
        /// </summary>
        private const string rootShareFolder = ".shared/";
        protected NetworkClient THIS;
        public CommonState(NetworkClient THIS)
        {
            this.THIS = THIS;
        }
        /// <summary>
        /// Set by MasterState.PostAllProps on the master and from the ShareFolder property on
        /// slaves. Until then it is empty, and paths resolve directly under ".shared/".
        /// </summary>
        protected string shareFolder = string.Empty;
        protected string ShareFolder()
        {
            return rootShareFolder + shareFolder;
        }

        private string ProjectLocalFolder()
        {
            Project project = SceneBuilder.Instance.project;
            // The project file path without its extension. Example: "dir/model.ext" gives
            // "dir/model".
            return Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath));
        }

        protected string ShareLocalFolder()
        {
            return Path.Combine(ProjectLocalFolder(), ShareFolder());
        }
        protected string ShareLocalFilePath(string fileName)
        {
            string filePath = Path.Combine(ShareLocalFolder(), fileName);
            // Both paths are made absolute, and the file must sit under the root share folder or
            // InvalidOperationException is thrown. Callers pass hash strings as file names. Those
            // callers run inside Task.Run blocks that log exceptions.
            string rootFull = Path.GetFullPath(Path.Combine(ProjectLocalFolder(), rootShareFolder));
            string fileFull = Path.GetFullPath(filePath);
            if (!fileFull.StartsWith(rootFull, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Share file path is outside of the share folder: " + fileName);
            }
            return filePath;
        }
        protected string ShareCloudFolder()
        {
            return ShareFolder();
        }
        protected string ShareCloudFilePath(string fileName)
        {
            // Cloud paths always use "/", for example ".shared/" + shareFolder + "/" + hash.
            return ShareCloudFolder() + "/" + fileName;
        }

        protected List<float> GetDataFromCube(SceneBuilder.ClippingBox box)
        {
            // Writes five floats per plane: normal x, y, z, then d1 and d2. A three-plane box
            // gives the 15 floats that SlaveState.updateClipping looks for.
            List<float> ret = new List<float>();
            for (int i = 0; i < box.planes.Length; i++)
            {
                SceneBuilder.TwoPlanes plane = box.planes[i];
                ret.Add(plane.n.x);
                ret.Add(plane.n.y);
                ret.Add(plane.n.z);
                ret.Add(plane.d1);
                ret.Add(plane.d2);
            }
            return ret;
        }

        protected List<float> GetDataFromPlane(Plane plane, Vector3 pos)
        {
            // Writes seven floats: the plane normal, its distance, then the cut gizmo position.
            // SlaveState.updateClipping treats exactly seven floats as a plane.
            List<float> ret = new List<float>();
            ret.Add(plane.normal.x);
            ret.Add(plane.normal.y);
            ret.Add(plane.normal.z);
            ret.Add(plane.distance);
            ret.Add(pos.x);
            ret.Add(pos.y);
            ret.Add(pos.z);
            return ret;
        }
    }


    /// <summary>
    /// Publishes the local scene while the user is camera-share master. Each change becomes one or
    /// more master properties, and repeated identical values are not sent again.
    /// </summary>
    private class MasterState : CommonState
    {
        /// <summary>
        /// Collects changed flags while the scene builder holds its visual-state lock. The next
        /// unlocked call merges them in.
        /// </summary>
        private SceneBuilder.ChangedVisualState changed_cached; 
        /// <summary>
        /// One token source per post kind. Starting a new post of a kind cancels the one still
        /// running, so only the latest state is published.
        /// </summary>
        private CancellationTokenSource postVOCancellationTokenSource;
        private CancellationTokenSource postSelectionCancellationTokenSource;
        private CancellationTokenSource postClashesCancellationTokenSource;
        /// <summary>
        /// Selections and clashes already uploaded this session, keyed by hash, so repeating a
        /// large payload reuses its hash without writing or uploading again.
        /// </summary>
        private Dictionary<long, ShareSelection> selectionMap = new Dictionary<long, ShareSelection>();
        private HashSet<long> clashesSet = new HashSet<long>();

        public MasterState(NetworkClient THIS) : base(THIS)
        {
        }
        /// <summary>
        /// The private on* helpers add to a caller's dictionary so PostAllProps can send one batch.
        /// The public On* versions send a single-entry dictionary.
        /// </summary>
        private void onFovChanged(Dictionary<int, Obj> props, float fov)
        {
            props.Add((int)SceneKeys.FOV, new Obj(fov));
        }
        public void OnFovChanged(float fov)
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            onFovChanged(props, fov);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        private void onVisibilityDistanceChanged(Dictionary<int, Obj> props, float dist)
        {
            props.Add((int)SceneKeys.VisibilityDistance, new Obj(dist));
        }
        public void OnVisibilityDistanceChanged(float dist)
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            onVisibilityDistanceChanged(props, dist);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        private void onCameraHeightChanged(Dictionary<int, Obj> props, float height)
        {
            props.Add((int)SceneKeys.CameraHeight, new Obj(height));
        }
        public void OnCameraHeightChanged(float height)
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            onCameraHeightChanged(props, height);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        private void onShowObjectInfoChanged()
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            byte[] data = null;
            // Data stays null when nothing was last interacted or the item cannot be stored, and
            // the property is still posted with null bytes.
            if (SceneBuilder.Instance?.TreeModel?.LastInteracted != null)
            {
                Project.Props5.EntityID value = SceneBuilder.Instance.TreeModel.LastInteracted.Value;
                SelectionStorageItemLIIL storageItem;
                if (value.IsValid && SceneBuilder.Instance.TreeModel.GetSelectionStorageItemLIIL(value, out storageItem))
                {
                    data = SelectionStorageItemLIIL.SerializeToBytes(storageItem);
                }
            }
            props.Add((int)SceneKeys.ShowObjectInfo, new Obj(data));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }


        private void onClippingChanged(Dictionary<int, Obj> props, bool clipping)
        {
            List<float> data = new List<float>();
            // Clipping off, or no scene builder, gives an empty list. Otherwise the list holds 15
            // box floats or 7 plane floats.
            if (clipping && SceneBuilder.Instance != null)
            {
                if (SceneBuilder.Instance.IsClippingCube)
                {
                    data.AddRange(GetDataFromCube(SceneBuilder.Instance.clippingBox));
                }
                else if (SceneBuilder.Instance.IsSectionClipping)
                {
                    Plane plane = SceneBuilder.Instance.ClippingPlane;
                    Vector3 pos = SectionPlaneModel.Instance.GetCutGizmoPosition();
                    data.AddRange(GetDataFromPlane(plane, pos));
                }
            }
            byte[] b = ObjFloats.SerializeToBytes(new ObjFloats() { val = data });
            Dictionary<int, Obj> current = THIS.LocalEvvirelPlayer.MasterProperties;
            // If the bytes equal the current master property, nothing is added, so
            // OnClippingChanged then sends an empty dictionary.
            if (current.ContainsKey((int)SceneKeys.Clipping) &&
                Utils.IsEquals(current[(int)SceneKeys.Clipping].asBytes, b))
            {
                return;
            }
            props.Add((int)SceneKeys.Clipping, new Obj(b));
        }
        public void OnClippingChanged(bool clipping)
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            onClippingChanged(props, clipping);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        public void OnSheetPortChanged(string sheetId, string portId, Vector3 position)
        {
            // Position goes out first because SlaveState.updateSheetPort uses the last position it
            // received when it switches sheets.
            OnSheetPortPositionChanged(position);
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            byte[] data = SheetPort.SerializeToBytes(new SheetPort() { SheetId = sheetId, PortId = portId });
            props.Add((int)SceneKeys.SheetPort, new Obj(data));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }
        public void OnSheetPortPositionChanged(Vector3 position)
        {
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            List<float> data = new List<float>();
            data.Add(position.x);
            data.Add(position.y);
            data.Add(position.z);
            byte[] b = ObjFloats.SerializeToBytes(new ObjFloats() { val = data });
            // Unchanged positions are not re-sent.
            Dictionary<int, Obj> current = THIS.LocalEvvirelPlayer.MasterProperties;
            if (current.ContainsKey((int)SceneKeys.SheetPortPosition) &&
                Utils.IsEquals(current[(int)SceneKeys.SheetPortPosition].asBytes, b))
            {
                return;
            }
            props.Add((int)SceneKeys.SheetPortPosition, new Obj(b));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        public void OnHeadsLoadedChanged()
        {
            // Captures which heads are loaded now. Slaves load the same heads before applying any
            // later property.
            LinkPreset linkPreset = SceneBuilder.Instance.TreeModel.LinkPreset_CreateFromCurrent(string.Empty);
            Dictionary<int, Obj> current = THIS.LocalEvvirelPlayer.MasterProperties;
            if (current.ContainsKey((int)SceneKeys.LinkPreset) && 
                Utils.IsEquals(current[(int)SceneKeys.LinkPreset].asBytes, linkPreset.storage))
            {
                return;
            }
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            props.Add((int)SceneKeys.LinkPreset, new Obj(linkPreset.storage));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        public async void TryMasterPostVisualState(SceneBuilder.ChangedVisualState changed)
        {
            // The last-interacted object is posted before the master check and before the yield.
            if (changed.LastInteracted)
            {
                onShowObjectInfoChanged();
            }
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }
            // After yielding once, the master state is checked again, since the share state may
            // have changed meanwhile.
            await Task.Yield();
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }

            // A null scene builder also counts as locked, because null compared with 0 is not
            // equal, so the flags are cached. Example: three calls made while locked merge their
            // flags, and the first unlocked call posts all of them at once.
            if (SceneBuilder.Instance?.ChangedVisualStateCacheLockCounter != 0)
            {
                changed_cached.Merge(changed);
                return;
            }
            changed.Merge(changed_cached);
            changed_cached = default(SceneBuilder.ChangedVisualState);
            // Flags outside these five, such as LastInteracted alone, end here after the
            // object-info post above.
            if (!changed.Hidden && !changed.Color && !changed.Transparency && !changed.Require && !changed.Selection)
            {
                return;
            }

            await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("TryMasterPostVisualState", (prepareCancelToken) =>
            {
                return tryMasterPostVisualState(prepareCancelToken, changed);
            });
        }
        /// <summary>
        /// Runs inside the operations queue. Cancelling the queue token cancels the tree model's
        /// prepare step through prepareCancelToken. Operations with Op.None carry plain selections,
        /// and the others are visual operations. When only one of the two changed, the list is cut
        /// to that kind before preparing. The actual posting then continues in the background in
        /// postVO or postSelection.
        /// </summary>
        private async Task<SceneBuilder.TreeModelResult> tryMasterPostVisualState(CancellationToken cancellationToken, SceneBuilder.ChangedVisualState changed)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return SceneBuilder.TreeModelResult.OK;
            }
            var prepareCancelToken = new SceneBuilder.TreeModelCancelToken();
            cancellationToken.Register(() =>
            {
                if (SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel != null)
                {
                    SceneBuilder.Instance.TreeModel.Cancel(prepareCancelToken);
                }
            });
            var list = SceneBuilder.Instance.TreeModel.GetVisualOperations();

            list = SceneBuilder.Instance.TreeModel.RemoveIgnoredVisualOperations(list, false);
            bool isVO = changed.Hidden || changed.Color || changed.Transparency || changed.Require;
            bool isSelection = changed.Selection;

            if (!isVO)
            {
                // Selection only: every real visual operation is removed, leaving the Op.None
                // selections.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Op != Op.None)
                    {
                        list.RemoveAt(i);
                    }
                }
            }
            else if (!isSelection)
            {
                // Visual operations only: the Op.None selections are removed. When both changed,
                // the full list is kept.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Op == Op.None)
                    {
                        list.RemoveAt(i);
                    }
                }
            }
            var result = await SceneBuilder.Instance.TreeModel.PrepareForSaveAsync(list, false, prepareCancelToken);
            if (result != SceneBuilder.TreeModelResult.OK)
            {
                return result;
            }

            ShareVisualOperations vops = null;
            ShareSelection selection = null;
            if (isVO)
            {
                vops = new ShareVisualOperations() { items = new List<ShareVisualOperation>() };
                foreach (SceneBuilder.VisualOperation vop in list)
                {
                    if (vop.Op != Op.None)
                    {
                        // Colour is packed as r<<24 | g<<16 | b<<8 | a. Example: r=255, g=0, b=0,
                        // a=255 gives 0xFF0000FF, which is -16776961 as an int.
                        var item = new ShareVisualOperation() { op = (int)vop.Op, color = vop.Color.r << 24 | vop.Color.g << 16 | vop.Color.b << 8 | vop.Color.a };
                        if (vop.Selection != null)
                        {
                            item.selection = new ShareSelection() { smartSelectionCondition = vop.Selection.create(false) };
                        }
                        vops.items.Add(item);
                    }
                }
                if (postVOCancellationTokenSource != null)
                {
                    postVOCancellationTokenSource.Cancel();
                }
                postVOCancellationTokenSource = new CancellationTokenSource();
                postVO(postVOCancellationTokenSource.Token, vops);
            }
            if (isSelection)
            {
                // Only the first Op.None entry with a selection is shared.
                foreach (var op in list)
                {
                    if (op.Op == Op.None && op.Selection != null)
                    {
                        selection = new ShareSelection() { smartSelectionCondition = op.Selection.create(false) };
                        break;
                    }
                }
                if (selection != null)
                {
                    if (postSelectionCancellationTokenSource != null)
                    {
                        postSelectionCancellationTokenSource.Cancel();
                    }
                    postSelectionCancellationTokenSource = new CancellationTokenSource();
                    postSelection(postSelectionCancellationTokenSource.Token, selection);
                }
            }
            return SceneBuilder.TreeModelResult.OK;
        }



        /// <summary>
        /// Serialized conditions of 100 bytes or less are stored inline and uncompressed. Larger
        /// ones are compressed, and if the result is 100 bytes or less it is stored inline in
        /// compressed form. Otherwise the hash of the uncompressed bytes replaces the payload: a
        /// known hash copies the stored entry, and a new hash writes the compressed bytes to a file
        /// named after it and adds an upload task. Example: 500 bytes compressing to 80 go inline.
        /// If they compress to 300, they go to a file.
        /// </summary>
        private void prepateSelection(CancellationToken cancellationToken, ShareSelection selection, List<Task<ResultInfo>> tasks)
        {
            if (selection != null && selection.smartSelectionCondition != null)
            {
                byte[] data = SmartSelectionCondition.SerializeToBytes(selection.smartSelectionCondition);
                if (data.Length > 100)
                {
                    MemoryStream compressedData = Utils.Compress(data);
                    selection.storage = compressedData.ToArray();
                    // The Compressed format stays set on the hashed path too, so slaves know to
                    // decompress the downloaded file.
                    selection.format = (int)ShareFormat.Compressed;

                    if (compressedData.Length > 100)
                    {
                        long hash = (long)Hash.Long(data);
                        if (selectionMap.ContainsKey(hash))
                        {
                            selection.Set(selectionMap[hash]);
                            return;
                        }
                        selection.hash = hash;
                        selection.storage = null;
                        string folder = ShareLocalFolder();
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                        string fileName = hash.ToString();
                        string filePath = ShareLocalFilePath(fileName);
                        File.WriteAllBytes(filePath, compressedData.ToArray());

                        var task = Web.UploadProjectStorageAsync(cancellationToken, SceneBuilder.Instance.project, filePath, ShareCloudFilePath(fileName));
                        tasks.Add(task);
                    }
                }
                else
                {
                    selection.storage = data;
                }
            }
        }
        /// <summary>
        /// Runs on a background task. Every selection is prepared first, so the serialized
        /// operations already carry hashes or inline data. If the post is cancelled or any upload
        /// fails, nothing is posted. The property is set only after returning to the UI context and
        /// confirming the user is still master.
        /// </summary>
        private void postVO(CancellationToken cancellationToken, ShareVisualOperations vops)
        {
            Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task<ResultInfo>>();
                    var properties = new Dictionary<int, Obj>();

                    foreach (var vop in vops.items)
                    {
                        prepateSelection(cancellationToken, vop.selection, tasks);
                    }
                    // Serialized after preparation, so the hash and storage changes made by
                    // prepateSelection are included.
                    properties.Add((int)SceneKeys.VisualOperations, new Obj(ShareVisualOperations.SerializeToBytes(vops)));

                    ResultInfo[] resultInfos = null;
                    if (tasks.Count > 0)
                    {
                        resultInfos = await Task.WhenAll<ResultInfo>(tasks);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        foreach (var ri in resultInfos)
                        {
                            if (!ri.IsOk)
                            {
                                return;
                            }
                        }
                    }
                    await AsyncUtil.SynchronizationContextUI;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return;
                    }
                    // Uploaded hashes are recorded only after every upload succeeded.
                    if (resultInfos != null)
                    {
                        foreach (var vop in vops.items)
                        {
                            if (vop.selection != null && vop.selection.hash != 0 && !selectionMap.ContainsKey(vop.selection.hash))
                            {
                                selectionMap.Add(vop.selection.hash, vop.selection);
                            }
                        }
                    }
                    THIS.LocalEvvirelPlayer.SetMasterProperties(properties);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        /// <summary>
        /// Same flow as postVO for a single selection posted under the Selection key.
        /// </summary>
        private void postSelection(CancellationToken cancellationToken, ShareSelection selection)
        {
            Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task<ResultInfo>>();
                    var properties = new Dictionary<int, Obj>();

                    prepateSelection(cancellationToken, selection, tasks);
                    properties.Add((int)SceneKeys.Selection, new Obj(ShareSelection.SerializeToBytes(selection)));

                    ResultInfo[] resultInfos = null;
                    if (tasks.Count > 0)
                    {
                        resultInfos = await Task.WhenAll<ResultInfo>(tasks);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        foreach (var ri in resultInfos)
                        {
                            if (!ri.IsOk)
                            {
                                return;
                            }
                        }
                    }
                    await AsyncUtil.SynchronizationContextUI;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return;
                    }
                    if (resultInfos != null && selection != null)
                    {
                        if (selection.hash != 0 && !selectionMap.ContainsKey(selection.hash))
                        {
                            selectionMap.Add(selection.hash, selection);
                        }
                    }
                    THIS.LocalEvvirelPlayer.SetMasterProperties(properties);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        /// <summary>
        /// The payload is compared with the current ClashesShare bytes when that property exists,
        /// and identical bytes are not sent. Otherwise it is serialized once and posted.
        /// </summary>
        private void setMasterClashes(ShareClashes shareClashes)
        {
            Obj obj = null;
            Dictionary<int, Obj> current = THIS.LocalEvvirelPlayer.MasterProperties;
            Obj objClashes;
            if (current.TryGetValue((int)SceneKeys.ClashesShare, out objClashes))
            {
                obj = new Obj(ShareClashes.SerializeToBytes(shareClashes));
                if (Utils.IsEquals(objClashes?.asBytes, obj?.asBytes))
                {
                    return;
                }
            }

            if (obj == null)
            {
                obj = new Obj(ShareClashes.SerializeToBytes(shareClashes));
            }
            Dictionary<int, Obj> props = new Dictionary<int, Obj>(1);
            props.Add((int)SceneKeys.ClashesShare, obj);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        /// <summary>
        /// Only the two authoring tool ids of each marker clash item are kept, in the Flat format,
        /// along with red flags per UI clash. clashIndex carries the clash's index when exactly one
        /// clash is shown and -1 otherwise. SlaveState.taskClashes uses that value to choose single
        /// or all.
        /// </summary>
        public void TryMasterPostClashes(vim.Marker marker, List<SceneBuilder.ClashSingleV50> ui_clashes, bool redIsOpaque)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }
            vim.SMarker.Clash m_clash = marker.clash.create();
            var clash_smrk = new vim.SMarker.Clash() { items = new List<vim.SMarker.ClashItem>(m_clash.items.Count) };
            foreach (var it in m_clash.items)
            {
                var it_smrk = new vim.SMarker.ClashItem()
                {
                    authoring_tool_id0 = it.authoring_tool_id0,
                    authoring_tool_id1 = it.authoring_tool_id1
                };
                clash_smrk.items.Add(it_smrk);
            }
            var st = new vim.SMarker.ClashStorage(clash_smrk);
            var shareClashes = new ShareClashes() { format = (int)ShareClashFormat.Flat, storage = vim.SMarker.ClashStorage.SerializeToBytes(st),
                clashesV50 = new List<ShareClashes.ClashV50>(ui_clashes.Count), refIsOpague = redIsOpaque };
            foreach (var it in ui_clashes)
            {
                shareClashes.clashesV50.Add(new ShareClashes.ClashV50() { IsRedFirst = it.IsRedFirst, IsRedSecond = it.IsRedSecond });
            }

            if (ui_clashes.Count == 1)
            {
                shareClashes.clashIndex = ui_clashes[0].index;
            }
            else
            {
                shareClashes.clashIndex = -1;
            }

            if (postClashesCancellationTokenSource != null)
            {
                postClashesCancellationTokenSource.Cancel();
            }
            // Storage over 100 bytes goes through the upload path in postClashes. Smaller payloads
            // are posted inline at once. On the inline path the cancelled source is not replaced.
            if (shareClashes.storage.Length > 100)
            {
                postClashesCancellationTokenSource = new CancellationTokenSource();
                postClashes(postClashesCancellationTokenSource.Token, shareClashes);               
            }
            else
            {
                setMasterClashes(shareClashes);
            }
        }

        /// <summary>
        /// Per-layer clashes are serialized as a list. The size rule and the cancel-previous rule
        /// are the same as for the Flat overload.
        /// </summary>
        public void TryMasterPostClashes(List<ShareClashes.ClashV70> clashes)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }
            var storage = ShareClashes.ClashesV70.SerializeToBytes(new ShareClashes.ClashesV70() { items = clashes });
            var shareClashes = new ShareClashes() { format = (int)ShareClashFormat.PerLayer, storage = storage };

            if (postClashesCancellationTokenSource != null)
            {
                postClashesCancellationTokenSource.Cancel();
            }
            if (shareClashes.storage.Length > 100)
            {
                postClashesCancellationTokenSource = new CancellationTokenSource();
                postClashes(postClashesCancellationTokenSource.Token, shareClashes);
            }
            else
            {
                setMasterClashes(shareClashes);
            }
        }

        /// <summary>
        /// Only PerLayer payloads are compressed, becoming PerLayerCmp, and Flat storage is hashed
        /// as it is. If the stored bytes still exceed 100, their hash replaces them and the file is
        /// written and uploaded unless the hash is already in clashesSet. Example: 5000 bytes of
        /// PerLayer that compress to 60 are posted inline as PerLayerCmp. If they compress to 400,
        /// they are posted by hash.
        /// </summary>
        private void postClashes(CancellationToken cancellationToken, ShareClashes shareClashes)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (shareClashes.format == (int)ShareClashFormat.PerLayer)
                    {
                        var cl = shareClashes.storage;
                        shareClashes.storage = Utils.Compress(cl).ToArray();
                        shareClashes.format = (int)ShareClashFormat.PerLayerCmp;
                    }

                    byte[] shareClashesStorage = shareClashes.storage;
                    if (shareClashesStorage != null && shareClashesStorage.Length > 100)
                    {
                        long hash = (long)Hash.Long(shareClashesStorage);
                        shareClashes.hash = hash;
                        shareClashes.storage = null;

                        if (!clashesSet.Contains(hash))
                        {
                            string folder = ShareLocalFolder();
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }
                            string fileName = hash.ToString();
                            string filePath = ShareLocalFilePath(fileName);
                            File.WriteAllBytes(filePath, shareClashesStorage);

                            var task = Web.UploadProjectStorageAsync(cancellationToken, SceneBuilder.Instance.project, filePath, ShareCloudFilePath(fileName));
                            var resultInfo = await task;
                            if (!resultInfo.IsOk)
                            {
                                return;
                            }
                        }
                    }
                    await AsyncUtil.SynchronizationContextUI;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return;
                    }

                    // A null storage here means the hashed path succeeded, so the hash is
                    // remembered for reuse.
                    if (shareClashes.storage == null && !clashesSet.Contains(shareClashes.hash))
                    {
                        clashesSet.Add(shareClashes.hash);
                    }
                    setMasterClashes(shareClashes);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        public void TryMasterPostResetClashes()
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }
            if (postClashesCancellationTokenSource != null)
            {
                postClashesCancellationTokenSource.Cancel();
                postClashesCancellationTokenSource = null;
            }
            // Posts a default ShareClashes carrying no clash data, after cancelling any clash
            // upload still running.
            setMasterClashes(new ShareClashes());
        }

        /// <summary>
        /// Order matters. LinkPreset goes out first, so slaves load heads before handling the rest.
        /// A fresh share folder name, hashed from a new GUID, goes in the same batch as the
        /// settings and clipping, so slaves switch folders before any later hashed payload. The
        /// full visual state follows. With Color set, both visual operations and selection are
        /// posted.
        /// </summary>
        public void PostAllProps()
        {
            OnHeadsLoadedChanged();

            shareFolder = Hash.Long(Guid.NewGuid().ToString("N"), 0ul).ToString();
            Dictionary<int, Obj> props = new Dictionary<int, Obj>();
            props.Add((int)SceneKeys.ShareFolder, new Obj(shareFolder));
            onFovChanged(props, SettingsService.Instance.CurrentSettings.FOV);
            onVisibilityDistanceChanged(props, SettingsService.Instance.CurrentSettings.VisibilityDistance);
            onCameraHeightChanged(props, SettingsService.Instance.CurrentSettings.CameraHeight);
            onClippingChanged(props, SceneBuilder.Instance?.Clipping ?? false);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);

            if (SceneSheet.Instance.IsVisible())
            {
                var ss = SceneSheet.Instance;
                OnSheetPortChanged(ss.currentSheetDoc.UUID, ss.sheetPort.Id, ss.GetSheetContainer().position);
            }
            else
            {
                OnSheetPortChanged(null, null, default(Vector3));
            }

            SceneBuilder.ChangedVisualState changed = new SceneBuilder.ChangedVisualState()
            {
                Selection = true,
                Color = true,
                LastInteracted = true
            };
            TryMasterPostVisualState(changed);
        }
        /// <summary>
        /// Cancels every pending post and clears all master properties so slaves stop receiving
        /// this session's state.
        /// </summary>
        public void Close()
        {
            if (postVOCancellationTokenSource != null)
            {
                postVOCancellationTokenSource.Cancel();
                postVOCancellationTokenSource = null;
            }
            if (postSelectionCancellationTokenSource != null)
            {
                postSelectionCancellationTokenSource.Cancel();
                postSelectionCancellationTokenSource = null;
            }
            if (postClashesCancellationTokenSource != null)
            {
                postClashesCancellationTokenSource.Cancel();
                postClashesCancellationTokenSource = null;
            }
            THIS.LocalEvvirelPlayer.ClearMasterProperties();
        }

    }

    /// <summary>
    /// Applies the master's properties on a slave. Simple values are applied at once. Visual
    /// operations, selection and clashes are prepared on background tasks, downloading hashed
    /// payloads first, and then applied one at a time through the queue. A LinkPreset holds back
    /// every later property until heads have been loaded.
    /// </summary>
    private class SlaveState : CommonState
    {
        /// <summary>
        /// Hashes already downloaded to the local share folder. Later references to the same hash
        /// read the file instead of downloading again.
        /// </summary>
        private Dictionary<long, ShareSelection> selectionMap = new Dictionary<long, ShareSelection>();
        private HashSet<long> clashesSet = new HashSet<long>();
        /// <summary>
        /// Last sheet position received. updateSheetPort uses it when it switches sheets.
        /// </summary>
        private Vector3 SheetPortPosition;

        /// <summary>
        /// One pending tree-model job. Only the field that matches its type is filled.
        /// </summary>
        private class QueueItem
        {
            public enum Type
            {
                HeadsLoaded,
                VO,
                Selection,
                Clashes,
            }
            public Type type;
            public Obj HeadsLoadedObj;
            public List<SceneBuilder.VisualOperation> VO;
            public SceneBuilder.SmartSelection Selection;
            public ShareClashes Clashes;
        }
        /// <summary>
        /// Holds at most one item per type, because postApplayVisualOps removes an older item of
        /// the same type before adding.
        /// </summary>
        private List<QueueItem> queue = new List<QueueItem>();

        public SlaveState(NetworkClient THIS) : base(THIS)
        {
        }
        private void updateFOV(Obj obj)
        {
            SettingsService.Instance.CurrentSettings.FOV = obj.asFloat.val;
        }
        private void updateVisibilityDistance(Obj obj)
        {
            SettingsService.Instance.CurrentSettings.VisibilityDistance = obj.asFloat.val;
        }
        private void updateCameraHeight(Obj obj)
        {
            SettingsService.Instance.CurrentSettings.CameraHeight = obj.asFloat.val;
        }

        private void updateShowObjectInfo(Obj obj)
        {
            if (SceneBuilder.Instance?.TreeModel != null)
            {
                var lst = new List<Project.Props5.EntityID>();
                var bytes = obj.asBytes;
                // Null bytes are ignored. Otherwise the first restored entity becomes last
                // interacted, or none if nothing resolved.
                if (bytes != null)
                {
                    var smrk = SelectionStorageItemLIIL.Deserialize(bytes);
                    SceneBuilder.Instance.TreeModel.Restore(smrk, lst);
                    if (lst.Count > 0)
                    {
                        SceneBuilder.Instance.TreeModel.SetLastInteracted(lst[0]);
                    }
                    else
                    {
                        SceneBuilder.Instance.TreeModel.SetLastInteracted(null);
                    }
                }
            }
        }

        private void updateClipping(Obj obj)
        {
            if (SceneBuilder.Instance != null)
            {
                try
                {
                    // Malformed data is swallowed and leaves the current clipping unchanged. The
                    // clipping is applied silently.
                    ObjFloats data = ObjFloats.Deserialize(obj.asBytes);
                    List<float> f = data.val;
                    updateClipping(f, true);
                    DisableScreenshot.Call();
                }
                catch { }
            }
        }

        private void updateClipping(List<float> f, bool silent)
        {
            // Counts of 7 set a plane and gizmo, and 15 set a three-plane box. An empty or null
            // list disables clipping, and any other count does nothing. Example: a 15-float list
            // reads normal, d1 and d2 for each plane at offsets 0, 5 and 10.
            if (f != null && f.Count > 0)
            {
                if (f.Count == 7)
                {
                    //plane
                    SceneBuilder.Instance.SetClippingPlane(new Vector3(f[0], f[1], f[2]), f[3], silent);
                    SectionPlaneModel.Instance.ChangeCutGizmoPosition(new Vector3(f[4], f[5], f[6]));
                }

                if (f.Count == 15)
                {
                    //box
                    int k = 0;
                    Vector3 n0 = new Vector3(f[k], f[k + 1], f[k + 2]);
                    float d01 = f[k + 3];
                    float d02 = f[k + 4];
                    k += 5;
                    Vector3 n1 = new Vector3(f[k], f[k + 1], f[k + 2]);
                    float d11 = f[k + 3];
                    float d12 = f[k + 4];
                    k += 5;
                    Vector3 n2 = new Vector3(f[k], f[k + 1], f[k + 2]);
                    float d21 = f[k + 3];
                    float d22 = f[k + 4];
                    SectionBoxModel.Instance.SetSectionBox(n0, d01, d02, n1, d11, d12, n2, d21, d22, silent);
                }
            }
            else
            {
                SceneBuilder.Instance.DisableClipping(silent);
            }
        }

        private void updateSheetPort(Obj obj)
        {
            try
            {
                SheetPort data = SheetPort.Deserialize(obj.asBytes);
                string sheetId = data.SheetId;
                string portId = data.PortId;
                // Uses the position from the last SheetPortPosition property, which the master
                // posts before SheetPort.
                Vector3 pos = SheetPortPosition;
                SceneSheet.Instance.SetSheetFromCameraShare(sheetId, portId, pos);
            }
            catch { }
        }

        private void updateSheetPortPosition(Obj obj)
        {
            try
            {
                ObjFloats data = ObjFloats.Deserialize(obj.asBytes);
                List<float> f = data.val;
                Vector3 position = new Vector3(f[0], f[1], f[2]);
                SheetPortPosition = position;
                SceneSheet.Instance.PositionSheet(position);
            }
            catch { }
        }

        /// <summary>
        /// Decodes inline storage, decompressing it first when the format says Compressed.
        /// </summary>
        private void prepareSelection(ShareSelection selection)
        {
            if (selection?.storage != null)
            {
                byte[] bytes = selection.storage;
                if (selection.format == (int)ShareFormat.Compressed)
                {
                    bytes = Utils.Decompress(new MemoryStream(bytes));
                }
                selection.smartSelectionCondition = SmartSelectionCondition.Deserialize(bytes);
            }
        }

        /// <summary>
        /// The file named by the hash holds the master's compressed bytes, and the selection's
        /// format is still Compressed, so prepareSelection decompresses them.
        /// </summary>
        private void loadSelectionFromFile(ShareSelection selection)
        {
            string fileName = selection.hash.ToString();
            string filePath = ShareLocalFilePath(fileName);
            selection.storage = File.ReadAllBytes(filePath);
            prepareSelection(selection);
        }

        /// <summary>
        /// Hashed selections are read from their file once downloads finish. Their storage and
        /// condition are then cleared and the entry is recorded in selectionMap, so later copies
        /// through Set carry only the hash. The decoded condition is returned either way. Inline
        /// selections return what prepareSelection already decoded.
        /// </summary>
        private SmartSelectionCondition loadSelectionAfterDownload(ShareSelection selection)
        {
            SmartSelectionCondition selectionStorage = selection.smartSelectionCondition;
            if (selection.smartSelectionCondition == null && selection.hash != 0)
            {
                loadSelectionFromFile(selection);
                selectionStorage = selection.smartSelectionCondition;
                selection.storage = null;
                selection.smartSelectionCondition = null;
                if (!selectionMap.ContainsKey(selection.hash))
                {
                    selectionMap.Add(selection.hash, selection);
                }
            }
            return selectionStorage;
        }

        /// <summary>
        /// Inline storage is decoded at once. A known hash copies the map entry and reads the local
        /// file at once. An unknown hash adds a download of the cloud file to the local path. Null
        /// selections and zero hashes add nothing.
        /// </summary>
        private void prepareSelection(CancellationToken cancellationToken, ShareSelection selection, List<Task<ResultInfo>> tasks)
        {
            if (selection != null)
            {
                if (selection.storage != null)
                {
                    this.prepareSelection(selection);
                }
                else if (selection.hash != 0)
                {
                    if (selectionMap.ContainsKey(selection.hash))
                    {
                        selection.Set(selectionMap[selection.hash]);
                        loadSelectionFromFile(selection);
                    }
                    else
                    {
                        string fileName = selection.hash.ToString();
                        string filePath = ShareLocalFilePath(fileName);
                        var task = Web.DownloadProjectStorageAsync(cancellationToken, SceneBuilder.Instance.project, ShareCloudFilePath(fileName), filePath);
                        tasks.Add(task);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in the background. Any cancelled or failed download abandons the whole update.
        /// Operations without a selection are not applied. Back on the UI context, the last applied
        /// selection is appended as a final Op.None operation, so replacing visual operations keeps
        /// that selection.
        /// </summary>
        private void doUpdateVO(CancellationToken prepareCancellationToken, Obj obj)
        {
            Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task<ResultInfo>>();

                    byte[] bytes = obj.asBytes;
                    var vops = ShareVisualOperations.Deserialize(bytes);
                    foreach (var vop in vops.items)
                    {
                        prepareSelection(prepareCancellationToken, vop.selection, tasks);
                    }

                    if (tasks.Count > 0)
                    {
                        var resultInfos = await Task.WhenAll<ResultInfo>(tasks);
                        if (prepareCancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        foreach (var ri in resultInfos)
                        {
                            if (!ri.IsOk)
                            {
                                return;
                            }
                        }
                    }

                    var list = new List<SceneBuilder.VisualOperation>();
                    foreach (var it in vops.items)
                    {
                        var selection = it.selection;
                        if (selection != null)
                        {
                            var smartSelectionCondition = loadSelectionAfterDownload(selection);
                            var cond = new vim.SearchProto.VisualOperation()
                            {
                                op = it.op,
                                color = it.color,
                                selection = smartSelectionCondition
                            };
                            list.Add(new SceneBuilder.VisualOperation(cond));
                        }
                    }
                    await AsyncUtil.SynchronizationContextUI;
                    //последней операцией принудительно устанавливаем последний selection
                    if (this.lastSelection != null)
                    {
                        var vo = SceneBuilder.VisualOperation.CreateNone(this.lastSelection);
                        list.Add(vo);
                    }

                    postApplayVisualOps(prepareCancellationToken, new QueueItem() { type = QueueItem.Type.VO, VO = list });
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        /// <summary>
        /// Written only on the UI context. doUpdateVO reads it there to re-apply the latest
        /// selection.
        /// </summary>
        private SceneBuilder.SmartSelection lastSelection;
        /// <summary>
        /// Same download flow as doUpdateVO for one selection. A null condition after loading posts
        /// nothing.
        /// </summary>
        private void doUpdateSelection(CancellationToken prepareCancellationToken, Obj obj)
        {
            Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task<ResultInfo>>();

                    byte[] bytes = obj.asBytes;
                    ShareSelection selection = ShareSelection.Deserialize(bytes);
                    this.prepareSelection(prepareCancellationToken, selection, tasks);

                    if (tasks.Count > 0)
                    {
                        var resultInfos = await Task.WhenAll<ResultInfo>(tasks);
                        if (prepareCancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        foreach (var ri in resultInfos)
                        {
                            if (!ri.IsOk)
                            {
                                return;
                            }
                        }
                    }
                    var smartSelectionCondition = loadSelectionAfterDownload(selection);
                    if (smartSelectionCondition != null)
                    {
                        SceneBuilder.SmartSelection vo = new SceneBuilder.SmartSelection(smartSelectionCondition);
                        await AsyncUtil.SynchronizationContextUI;
                        this.lastSelection = vo;
                        postApplayVisualOps(prepareCancellationToken, new QueueItem() { type = QueueItem.Type.Selection, Selection = vo });
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        /// <summary>
        /// Hashed payloads are downloaded unless the hash is already in clashesSet, then read from
        /// the local file. PerLayerCmp is decompressed back to PerLayer, so the queue only sees
        /// None, Flat or PerLayer.
        /// </summary>
        private void doUpdateClashes(CancellationToken prepareCancellationToken, Obj obj)
        {
            Task.Run(async () =>
            {
                try
                {
                    byte[] bytes = obj.asBytes;
                    var shareClashes = ShareClashes.Deserialize(bytes);
                    if (shareClashes.storage == null && shareClashes.format != (int)ShareClashFormat.None && shareClashes.hash != 0)
                    {
                        string fileName = shareClashes.hash.ToString();
                        string filePath = ShareLocalFilePath(fileName);
                        if (!clashesSet.Contains(shareClashes.hash))
                        {
                            var task = Web.DownloadProjectStorageAsync(prepareCancellationToken, SceneBuilder.Instance.project, ShareCloudFilePath(fileName), filePath);
                            var resultInfo = await task;
                            if (!resultInfo.IsOk)
                            {
                                return;
                            }
                            clashesSet.Add(shareClashes.hash);
                        }
                        shareClashes.storage = File.ReadAllBytes(filePath);
                        filePath = null;
                    }

                    if (shareClashes.storage != null && shareClashes.format == (int)ShareClashFormat.PerLayerCmp)
                    {
                        //decompress 
                        shareClashes.storage = Utils.Decompress(new MemoryStream(shareClashes.storage));
                        shareClashes.format = (int)ShareClashFormat.PerLayer;
                    }

                    await AsyncUtil.SynchronizationContextUI;
                    postApplayVisualOps(prepareCancellationToken, new QueueItem() { type = QueueItem.Type.Clashes, Clashes = shareClashes });
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            });
        }

        /// <summary>
        /// Drops items whose preparation was superseded or closed while they were downloading.
        /// </summary>
        private void postApplayVisualOps(CancellationToken prepareCancellationToken, QueueItem item)
        {
            if (prepareCancellationToken.IsCancellationRequested)
            {
                return;
            }
            postApplayVisualOps(item);
        }
        /// <summary>
        /// A newer item replaces a queued item of the same type. If the running job has the same
        /// type, cancellation is requested. Example: selection A is applying when selection B
        /// arrives, so A is asked to stop and B waits in the queue.
        /// </summary>
        private void postApplayVisualOps(QueueItem item)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Slave)
            {
                return;
            }
            if (SceneBuilder.Instance?.TreeModel == null)
            {
                return;
            }
            if (updateVisualOps != null && updateVisualOps.type == item.type && updateVisualOpsCancelToken != null)
            {
                SceneBuilder.Instance.TreeModel.RequestCancel(updateVisualOpsCancelToken);
                updateVisualOpsCancelToken = null;
            }
            int i = queue.FindIndex((it) =>
            {
                return it.type == item.type;
            });
            if (i >= 0)
            {
                queue.RemoveAt(i);
            }
            queue.Add(item);
            postApplayVisualOps();
        }

        private SceneBuilder.TreeModelCancelToken updateVisualOpsCancelToken = null;
        private QueueItem updateVisualOps = null;
        /// <summary>
        /// updateVisualOps non-null marks a job as running, and only one runs at a time.
        /// HeadsLoaded runs without marking busy and resumes the queue through afterHeadsLoaded. A
        /// None clash format resets clashes at once. Other items are enqueued as tree-model
        /// operations, and the queue continues when their task completes.
        /// </summary>
        private async void postApplayVisualOps()
        {
            if (queue.Count > 0 && updateVisualOps == null)
            {
                QueueItem item = queue[0];
                queue.RemoveAt(0);
                if (item.type == QueueItem.Type.HeadsLoaded)
                {
                    doHeadsLoaded(item.HeadsLoadedObj);
                }
                else if (item.type == QueueItem.Type.Clashes && item.Clashes.format == (int)ShareClashFormat.None)
                {
                    SceneBuilder.Instance.TreeModel.ResetClashes();
                    doPostApplayVisualOps();
                }
                else
                {
                    updateVisualOpsCancelToken = new SceneBuilder.TreeModelCancelToken();
                    updateVisualOps = item;
                    await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation($"TrySlaveSet{item.type}", (cancelToken) =>
                    {
                        Task<SceneBuilder.TreeModelResult> task = null;
                        switch (item.type)
                        {
                            case QueueItem.Type.VO:
                                {
                                    task = SceneBuilder.Instance.TreeModel.SetVisualOperationsAsync(item.VO, cancelToken);
                                    break;
                                }
                            case QueueItem.Type.Selection:
                                {
                                    task = SceneBuilder.Instance.TreeModel.SetIsSelectedAsync(item.Selection, cancelToken);
                                    break;
                                }
                            case QueueItem.Type.Clashes:
                                {
                                    switch (item.Clashes.format)
                                    {
                                        case (int)ShareClashFormat.Flat:
                                            task = taskClashes(item.Clashes, cancelToken);
                                            break;
                                        case (int)ShareClashFormat.PerLayer:
                                            task = taskRClashes(item.Clashes, cancelToken);
                                            break;
                                    }
                                    break;
                                }
                        }
                        // No task means nothing to apply, and the continuation is skipped. In that
                        // case updateVisualOps is cleared directly so the queue keeps going.
                        if (task == null)
                        {
                            task = Task.FromResult(SceneBuilder.TreeModelResult.OK);
                            doPostApplayVisualOps();
                        }
                        else
                        {
                            task.ContinueWith((t) =>
                            {
                                doPostApplayVisualOps();
                            });
                        }
                        return task;
                    }, updateVisualOpsCancelToken);
                }
            }
        }


        /// <summary>
        /// Rebuilds a marker from the Flat storage. Exceptions are logged and return null, which
        /// the caller treats as nothing to apply.
        /// </summary>
        private Task<SceneBuilder.TreeModelResult> taskClashes(ShareClashes shareClashes, SceneBuilder.TreeModelCancelToken token)
        {
            Task<SceneBuilder.TreeModelResult> task = null;
            try
            {
                SMarker.Clash st = SMarker.ClashStorage.Deserialize(shareClashes.storage).GetClash();
                var m = new vim.Marker(new vim.SMarker() { clash = st, t_clash = DateTime.UtcNow }, false);
                // Any non-negative index counts as a single clash, and -1 takes the "all clashes"
                // path.
                if (shareClashes.clashIndex >= 0)
                {
                    // The single-clash path reads the first entry, which matches the master
                    // sending exactly one UI clash whenever the index is non-negative.
                    var cl = shareClashes.clashesV50[0];
                    var clash = new SceneBuilder.ClashSingleV50()
                    {
                        index = shareClashes.clashIndex,
                        IsRedFirst = cl.IsRedFirst,
                        IsRedSecond = cl.IsRedSecond
                    };
                    task = SceneBuilder.Instance.TreeModel.ApplyClashOneAsync(m, clash, shareClashes.refIsOpague, token);
                }
                else
                {
                    List<SceneBuilder.ClashV50> ui_clashes = new List<SceneBuilder.ClashV50>();
                    foreach (var it in shareClashes.clashesV50)
                    {
                        ui_clashes.Add(new SceneBuilder.ClashV50() { IsRedFirst = it.IsRedFirst, IsRedSecond = it.IsRedSecond });
                    }
                    task = SceneBuilder.Instance.TreeModel.ApplyClashAllAsync(m, ui_clashes, shareClashes.refIsOpague, token);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return task;
        }

        /// <summary>
        /// Applies per-layer clashes. Deserialization errors are logged and return null.
        /// </summary>
        private Task<SceneBuilder.TreeModelResult> taskRClashes(ShareClashes shareClashes, SceneBuilder.TreeModelCancelToken token)
        {
            Task<SceneBuilder.TreeModelResult> task = null;
            try
            {
                var clashes = ShareClashes.ClashesV70.Deserialize(shareClashes.storage);
                return SceneBuilder.Instance.TreeModel.ApplyShareClashesAsync(clashes.items, token);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return task;
        }

        /// <summary>
        /// Always clears the running markers on the UI context, even when the user is no longer
        /// slave. It starts the next queued item only while still slave with a tree model.
        /// </summary>
        private async void doPostApplayVisualOps()
        {
            await AsyncUtil.SynchronizationContextUI;
            updateVisualOps = null;
            updateVisualOpsCancelToken = null;
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Slave)
            {
                return;
            }
            if (SceneBuilder.Instance?.TreeModel == null)
            {
                return;
            }
            if (queue.Count > 0)
            {
                postApplayVisualOps();
            }
        }

        private void doHeadsLoaded(Obj obj)
        {
            // Rebuilds selected heads from the preset: all heads at once, or the path entities of
            // each loaded head. A scene reload is needed only when heads must be unloaded or
            // first-batch heads loaded, and afterHeadsLoaded then runs as its callback. Null bytes
            // skip straight to afterHeadsLoaded.
            if (obj.asBytes != null)
            {
                LinkPreset linkPreset = new LinkPreset(string.Empty);
                linkPreset.storage = obj.asBytes;
                var TreeModel = SceneBuilder.Instance.TreeModel;
                TreeModel.ClearSelectedHeads();
                if (TreeModel.LinkPreset_IsAllHeadsLoaded(linkPreset))
                {
                    TreeModel.SetSelectedHeads();
                }
                else
                {
                    var linkPresetHeads = TreeModel.LinkPreset_GetHeadLoaded(linkPreset);
                    foreach (var it in linkPresetHeads)
                    {
                        var entities = TreeModel.GetPath(it);
                        foreach (var entity in entities)
                        {
                            TreeModel.SetIsSelectedHead(entity, true);
                        }
                    }
                }
                TreeModel.GetUnloadLoadHeads(out var unloadHeadRequestIDs,
                                                        out var loadHeadRequestIDs_first,
                                                        out var loadHeadRequestIDs_second);
                if (unloadHeadRequestIDs.Count > 0 || loadHeadRequestIDs_first.Count > 0)
                {
                    Scene3DHelper.Reload3dScene(true, afterHeadsLoaded);
                    return;
                }
            }
            afterHeadsLoaded();
        }


        /// <summary>
        /// One source per prepared kind. A new incoming property cancels the previous preparation
        /// of the same kind.
        /// </summary>
        private CancellationTokenSource prepareVOCancellationTokenSource;
        private CancellationTokenSource prepareSelectionCancellationTokenSource;
        private CancellationTokenSource prepareClashesCancellationTokenSource;
        private void updateVO(Obj obj)
        {
            if (prepareVOCancellationTokenSource != null)
            {
                prepareVOCancellationTokenSource.Cancel();
            }
            prepareVOCancellationTokenSource = new CancellationTokenSource();
            doUpdateVO(prepareVOCancellationTokenSource.Token, obj);
        }
        private void updateSelection(Obj obj)
        {
            if (prepareSelectionCancellationTokenSource != null)
            {
                prepareSelectionCancellationTokenSource.Cancel();
            }
            prepareSelectionCancellationTokenSource = new CancellationTokenSource();
            doUpdateSelection(prepareSelectionCancellationTokenSource.Token, obj);
        }

        private void updateClashes(Obj obj)
        {
            if (prepareClashesCancellationTokenSource != null)
            {
                prepareClashesCancellationTokenSource.Cancel();
            }
            prepareClashesCancellationTokenSource = new CancellationTokenSource();
            doUpdateClashes(prepareClashesCancellationTokenSource.Token, obj);
        }


        private void onUpdateMasterProps(Dictionary<int, Obj> properties)
        {
            // ShareFolder is taken before the other keys, so hashed payloads in the same batch
            // resolve under the new folder.
            if (properties.ContainsKey((int)SceneKeys.ShareFolder))
            {
                shareFolder = properties[(int)SceneKeys.ShareFolder].asString;
            }

            foreach (var key in properties.Keys)
            {
                // Keys not listed here, including ShareFolder and LinkPreset, are skipped.
                switch (key)
                {
                    case (int)SceneKeys.FOV:
                        {
                            updateFOV(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.VisibilityDistance:
                        {
                            updateVisibilityDistance(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.CameraHeight:
                        {
                            updateCameraHeight(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.ShowObjectInfo:
                        {
                            updateShowObjectInfo(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.Clipping:
                        {
                            updateClipping(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.SheetPort:
                        {
                            updateSheetPort(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.SheetPortPosition:
                        {
                            updateSheetPortPosition(properties[key]);
                            break;
                        }

                    case (int)SceneKeys.VisualOperations:
                        {
                            updateVO(properties[key]);
                            break;
                        }
                    case (int)SceneKeys.Selection:
                        {
                            updateSelection(properties[key]);
                            break;
                        }
                    case (int)SceneKeys.ClashesShare:
                        {
                            updateClashes(properties[key]);
                            break;
                        }
                }
            }
        }

        private bool closed = false;
        private void afterHeadsLoaded()
        {
            if (closed)
            {
                return;
            }

            // queueProps is nulled before draining, so OnUpdateMasterProps applies each batch. If
            // a drained batch holds another LinkPreset, a new hold starts, and the remaining
            // batches are queued behind it in their order.
            Queue<Dictionary<int, Obj>> todoQueueProps = queueProps;
            queueProps = null;
            if (todoQueueProps != null)
            {
                while (todoQueueProps.Count > 0)
                {
                    Dictionary<int, Obj> prop = todoQueueProps.Dequeue();
                    OnUpdateMasterProps(prop);
                }
            }
            doPostApplayVisualOps();
        }

        private Queue<Dictionary<int, Obj>> queueProps = null;
        /// <summary>
        /// While heads are loading, whole batches wait in queueProps. A LinkPreset is removed from
        /// the caller's dictionary and applied first, with the rest of its batch queued behind it.
        /// Example: {ShareFolder, FOV, LinkPreset} loads heads first, then applies {ShareFolder,
        /// FOV}.
        /// </summary>
        public void OnUpdateMasterProps(Dictionary<int, Obj> properties)
        {
            if (queueProps != null)
            {
                queueProps.Enqueue(properties);
                return;
            }

            if (properties.ContainsKey((int)SceneKeys.LinkPreset))
            {
                queueProps = new Queue<Dictionary<int, Obj>>();
                Obj value = properties[(int)SceneKeys.LinkPreset];
                properties.Remove((int)SceneKeys.LinkPreset);
                if (properties.Count > 0)
                {
                    queueProps.Enqueue(properties);
                }

                postApplayVisualOps(CancellationToken.None, new QueueItem() { type = QueueItem.Type.HeadsLoaded, HeadsLoadedObj = value });
                return;
            }


            onUpdateMasterProps(properties);
        }
        /// <summary>
        /// closed stops a pending afterHeadsLoaded callback. Preparations are cancelled, the queue
        /// is emptied and cancellation of the running tree-model job is requested.
        /// </summary>
        public void Close()
        {
            closed = true;
            if (prepareVOCancellationTokenSource != null)
            {
                prepareVOCancellationTokenSource.Cancel();
                prepareVOCancellationTokenSource = null;
            }
            if (prepareSelectionCancellationTokenSource != null)
            {
                prepareSelectionCancellationTokenSource.Cancel();
                prepareSelectionCancellationTokenSource = null;
            }
            if (prepareClashesCancellationTokenSource != null)
            {
                prepareClashesCancellationTokenSource.Cancel();
                prepareClashesCancellationTokenSource = null;
            }
            queue.Clear();
            if (updateVisualOpsCancelToken != null)
            {
                SceneBuilder.Instance?.TreeModel?.RequestCancel(updateVisualOpsCancelToken);
                updateVisualOpsCancelToken = null;
            }
        }

    }

    /// <summary>
    /// Snapshot of the user's own view, taken on entering Slave from Free and restored on returning
    /// to Free.
    /// </summary>
    private class FreeState : CommonState
    {
        private float fov;
        private float dist;
        private float cameraHeight;
        private bool clipping;
        private bool isClippingCube;
        private SceneBuilder.ClippingBox clippingBox = new SceneBuilder.ClippingBox();
        private Plane clippingPlane;
        private Vector3 clippingPoint;
        private SheetPort sheetPort = new SheetPort();
        private Vector3 sheetPortPosition;

        public FreeState(NetworkClient THIS) : base(THIS)
        {
        }
        public void Save()
        {
            fov = SettingsService.Instance.CurrentSettings.FOV;
            dist = SettingsService.Instance.CurrentSettings.VisibilityDistance;
            cameraHeight = SettingsService.Instance.CurrentSettings.CameraHeight;
            // Clipping counts as on only when section clipping is also active. Otherwise Restore
            // disables clipping.
            clipping = SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping;
            isClippingCube = SceneBuilder.Instance.IsClippingCube;
            if (clipping)
            {
                if (isClippingCube)
                {
                    // Cloned so later box edits made while slave do not change the snapshot.
                    clippingBox = SceneBuilder.Instance.clippingBox.Clone();
                }
                else
                {
                    clippingPlane = SceneBuilder.Instance.ClippingPlane;
                    clippingPoint = SectionPlaneModel.Instance.GetCutGizmoPosition();
                }
            }
            if (SceneSheet.Instance.IsVisible())
            {
                sheetPort.SheetId = SceneSheet.Instance.currentSheetDoc.UUID;
                sheetPort.PortId = SceneSheet.Instance.sheetPort.Id;
                sheetPortPosition = SceneSheet.Instance.GetSheetContainer().position;
            }
            else
            {
                // A null SheetId records that no sheet was shown. Restore passes it along with the
                // old position.
                sheetPort.SheetId = null;
            }
        }
        public void Restore()
        {
            // Unlike slave updates, which pass silent true, restoring passes false for clipping.
            SettingsService.Instance.CurrentSettings.FOV = fov;
            SettingsService.Instance.CurrentSettings.VisibilityDistance = dist;
            SettingsService.Instance.CurrentSettings.CameraHeight = cameraHeight;
            if (clipping)
            {
                if (isClippingCube)
                {
                    SectionBoxModel.Instance.SetSectionBox(
                        clippingBox.planes[0].n, clippingBox.planes[0].d1, clippingBox.planes[0].d2,
                        clippingBox.planes[1].n, clippingBox.planes[1].d1, clippingBox.planes[1].d2,
                        clippingBox.planes[2].n, clippingBox.planes[2].d1, clippingBox.planes[2].d2, false);
                }
                else
                {
                    SceneBuilder.Instance.SetClippingPlane(clippingPlane.normal, clippingPlane.distance, false);
                    SectionPlaneModel.Instance.ChangeCutGizmoPosition(clippingPoint);
                }
            }
            else
            {
                SceneBuilder.Instance.DisableClipping(false);
            }
            SceneSheet.Instance.SetSheetFromCameraShare(sheetPort.SheetId, sheetPort.PortId, sheetPortPosition);
        }

    }

    /// <summary>
    /// Deferred operation paired with the project loaded when it arrived. op holds a
    /// ProjectOperation or a LicenseOperation.
    /// </summary>
    private struct BuzyItem
    {
        public Project prj;
        public object op;
    }
    private List<BuzyItem> buzyItems = new List<BuzyItem>();
    public NetworkClient(NetworkControl control)
    {
        // The do-not-disturb property is set in the local player's custom properties when the
        // global config asks for it.
        if (Utils.GlobalConfig.IsDoNotDisturbMode)
        {
            LocalEvvirelPlayer.CustomProperties[(int)Props.PropIds.DoNotDisturbMode] = new Obj((int)Props.DoNotDisturbMode.Skip);
        }
        // Room-ready and scene event handlers are attached once per client.
        OnRoomReadyEstablished += onRoomReadyEstablished;
        cameraShareSubscribeEvents();
    }
}
