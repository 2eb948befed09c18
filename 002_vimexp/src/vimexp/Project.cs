/*
 * Runs one export of a CAD model into a project revision, and converts older CAD documents into
 * the newer layout. OpenProject opens the project folder, selects the revision and, for 3D
 * exports, sets up a shared node storage, a link merger and the root CAD node entity. The caller
 * then calls CreateScenePart once per linked model; each call gets a SceneStorageDesc that either
 * owns its own entity, node data and mesh storages or is an empty placeholder. Close or CloseAsync
 * must be called once at the end: it either commits every scene in parallel and writes links, CAD
 * parts, viewpoints and sheets, or drops all storages when cancellation was requested, and then
 * disposes the project. The nested CadsConverter4To5 rebuilds scene property storages for old CAD
 * documents in a target project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using System.IO;
using amazon.lib;
using static ralveto.Utils;
using ralveto.db;
using vim;
using Data = vim.SSheetImport;
using ralveto;
using System.Threading;
using vim.Vimexp2;
using NodesStorage = vimexp.EntityStorage;

namespace vimexp //-V3064
{
        /// <summary>
        /// Essentially represent an Export process/context lifetime. Should be instantiated via OpenProject static method.
        /// After use, *must* be disposed.
        /// </summary>
        public class Project : ralveto.Project
        {
            /// <summary>
            /// Shared node storage under the branch's ".cad" folder, set by CreateNodesStorage. It
            /// stays null when OpenProject skips the 3D setup, and commit then goes straight to
            /// viewpoints and sheets.
            /// </summary>
            protected NodesStorage nodesStorage;

            /// <summary>
            /// Present means the scene has its own storages to commit. Hidden means
            /// CommitSingleCadPart returns null, so the part is not saved at all. Skipped means a
            /// CAD part is still saved with its uuid and path but without a properties location.
            /// </summary>
            public enum LinkExportStatus
            {
                Present,
                Hidden,
                Skipped
            }

            /// <summary>
            /// Contains all relevant information needed to further process/commit an export.
            /// </summary>
            public class SceneStorageDesc
            {
                /// <summary>
                /// These three storages are only created by the public constructor; on descriptors
                /// from CreateEmpty they remain null, so callers must check Empty before using
                /// them.
                /// </summary>
                public EntityStorage EntityStorage { get; }
                public NodeDataStorage NodeDataStorage { get; }
                public vim.Vimexp2.Saver MeshStorage { get; }

                /// <summary>
                /// Path relative to the branch folder, as returned by getCloudScenePath;
                /// CreateCadPartPropertiesLocation uses it as the part's sub-folder.
                /// </summary>
                public string LocalFolder { get; }
                /// <summary>
                /// node, bindData and ExternalUuid are set after construction by SetNodeData.
                /// </summary>
                public VimedTreeNode node { get; private set; }
                public PermanentInstanceCadPartId bindData { get; private set; }
                public string ExternalUuid { get; private set; }
                /// <summary>
                /// True only for descriptors made by CreateEmpty; commit progress and the drop path
                /// count and filter scenes by this flag.
                /// </summary>
                public bool Empty { get; private set; }
                public LinkExportStatus Status { get; private set; }

                /// <summary>
                /// Used only by CreateEmpty, so placeholders carry no storages and no folder.
                /// </summary>
                private SceneStorageDesc() { }

                /// <param name="branchFolderPath">Working directory.</param>
                /// <param name="sceneId">Used to generate correct sub-directory in working dir.</param>
                /// <param name="linkSourceFileName">Must be file name, NOT full path.</param>
                public SceneStorageDesc(string branchFolderPath, string sceneId, string linkSourceFileName)
                {
                    // generate real sub-folder name from scene id
                    var localPath = Project.getCloudScenePath(sceneId);
                    // The folder must exist before the three storages below are created inside it.
                    var absFolder = Path.Combine(branchFolderPath, localPath);
                    ralveto.Utils.EnsureDirectory(absFolder);

                    LocalFolder = localPath;
                    EntityStorage = EntityStorage.CreateInDirectory(absFolder);
                    // CreateScenePart passes the scene's display name here as the source file
                    // name.
                    EntityStorage.SetSourceFileName(linkSourceFileName);
                    NodeDataStorage = NodeDataStorage.CreateInDirectory(absFolder);
                    MeshStorage = vim.Vimexp2.Saver.CreateInDirectory(absFolder);
                    Status = LinkExportStatus.Present;
                    
                    // Logs a shortened form of the mesh storage path.
                    LogData();
                }

                private void LogData()
                {
                    var mespath_for_log = MeshStorage.FilePath.ToShortPath(2);
                    Log.Write($"mesh storage path = '{mespath_for_log}'");
                }

                /// <summary>
                /// Hidden wins over skipping: CreateEmpty(true) gives Hidden, CreateEmpty(false)
                /// gives Skipped. Both have Empty set and no storages.
                /// </summary>
                public static SceneStorageDesc CreateEmpty(bool hidden) => new SceneStorageDesc()
                {
                    Empty = true,
                    Status = hidden ? LinkExportStatus.Hidden : LinkExportStatus.Skipped
                };

                /// <summary>
                /// Serializes the phase and stores it with its id in this scene's entity storage;
                /// only valid on a non-empty descriptor.
                /// </summary>
                public void AddPhase(int id, PhaseDef phase)
                {
                    this.EntityStorage.AddPhase(new PhaseDesc() { id = id, value = PhaseDef.SerializeToBytes(phase) });
                }

                /// <summary>
                /// CreateScenePart calls this for empty and full descriptors alike, so
                /// CommitSingleCadPart can always read node and ExternalUuid.
                /// </summary>
                public void SetNodeData(VimedTreeNode node, ulong evvirelId, string externalUuid)
                {
                    this.node = node;
                    // Binds the merger's evvirel id to the node's unique_id, cast to long.
                    this.bindData = PermanentInstanceCadPartId.Create(evvirelId, (long)node.unique_id);
                    this.ExternalUuid = externalUuid;
                }
            }

            /// <summary>
            /// Result of CommitSingleCadPart, consumed by SaveDocumentAndPartContents;
            /// CadPartPropertiesLocation stays null for skipped parts.
            /// </summary>
            private class CadPartStoreDescription
            {
                public CadPartLocation CadPartPropertiesLocation { get; set; }
                public string ExternalUuid { get; set; }
                public string Path { get; set; }
            }

            /// <summary>
            /// Cancelled by the progress listener or at close when cancellation is already
            /// requested; its token decides between commit and drop.
            /// </summary>
            private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

            /// <summary>
            /// Every descriptor returned by CreateScenePart, in creation order; all of them are
            /// committed or dropped at close.
            /// </summary>
            private List<SceneStorageDesc> Scenes { get; } = new List<SceneStorageDesc>();

            /// <summary>
            /// Reports a progress increment and an optional label; the label is the scene name at
            /// the start of each scene commit.
            /// </summary>
            public event Action<float, string> OnProgress;

            public ProgressSettings progressSettings { get; private set; }

            /// <summary>
            /// Writes entities into nodesStorage; CreateScenePart starts one entity per scene part
            /// on it.
            /// </summary>
            public EntityExport nodesEntities { get; private set; }
            /// <summary>
            /// Assigns the evvirel id for each new scene node through UpdateLink.
            /// </summary>
            private ILinkMerger _linkMerger;
            public IPlansExporter planesExp;
            /// <summary>
            /// When false, every scene part gets an empty descriptor, so no geometry storages are
            /// created.
            /// </summary>
            private bool _is3dProcessed;
            /// <summary>
            /// Previous export's model data from the merge parameters; matched by EvvirelId to
            /// decide whether a model can be skipped.
            /// </summary>
            private IReadOnlyList<ModelPersistentData> _prevVersionModelPersistentDataList;

            /// <summary>
            /// Private so that instances come only from OpenProject.
            /// </summary>
            private Project(string path) : base(path)
            {}

            /// <summary>
            /// Creates the child list on first use, then appends.
            /// </summary>
            static void AddChild(VimedTreeNode parent, VimedTreeNode newChild)
            {
                var childs = parent.childs ?? (parent.childs = new List<VimedTreeNode>());
                childs.Add(newChild);
            }

            /// <summary>
            /// World transform applied to root scene nodes; null when the export context has no
            /// model base points.
            /// </summary>
            Transform_d CurrentPositioningTransform { get; set; }

            //-V3072 (mutable reference types as parameters)
            VimedTreeNode CreateInstanceScenePart(string sceneId, string modelSourcePath, Transform_d transform, VimedTreeNode parent, string displayName, bool hidden)
            {
                var node = new VimedTreeNode();

                //-V3095 (possible nullability issue)
                if (parent == null)
                {
                    LinkLoc.roots.Add(node);
                }

                node.source_id = sceneId;
                node.source_name = modelSourcePath;
                node.transform = transform;
                node.display_name = displayName;
                node.invisible = hidden;
                // A root has no parent, so CurrentPositioningTransform serves as its frame.
                var parentAbsTransform = parent?.worldTransform ?? CurrentPositioningTransform;
                node.worldTransform = Transform_d.RelToAbs(parentAbsTransform, transform);

                if (parent != null)
                {
                    AddChild(parent, node);
                }

                return node;
            }

            [Obsolete("SceneId as EvvirelId is no more supported")]
            public static ulong GetEvvirelIdFromSceneId(string sceneId)
            {
                if (!ulong.TryParse(sceneId, out var evvirelId))
                {
                    evvirelId = Hash.Long(sceneId);
                }

                return evvirelId;
            }

            /// <summary>
            /// Evvirel id of the current CAD document, written on the root node properties.
            /// </summary>
            public ulong CadSceneEvvirelId => Cad.GetEvvirelId(CurrentDocumentUUID);

            //-V3072 (mutable reference types as parameters)
            void GetModelExportMetadataFromPrevVersion(IReadOnlyList<ModelProperty> modelProperties, out long lastExportDateTicks, out string lastExportedAuthor, out string lastExportEvvirelVersion)
            {
                lastExportDateTicks =
                    modelProperties
                    .FirstOrDefault(item => item.EntityAttributeDefinitionId == EntityAttributes.GetStaticId(EntityAttributes.EvvirelExportTimeStampAttrib)).NumericValue;
                lastExportedAuthor =
                    modelProperties
                    .FirstOrDefault(item => item.EntityAttributeDefinitionId == EntityAttributes.GetStaticId(EntityAttributes.EvvirelExportAuthorAttrib)).StringValue;
                lastExportEvvirelVersion =
                    modelProperties
                    .FirstOrDefault(item => item.EntityAttributeDefinitionId == EntityAttributes.GetStaticId(EntityAttributes.EvvirelExportVersionAttrib)).StringValue;
            }

            //-V3072 (mutable reference types as parameters)
            void GetModelExportMetadata(
                out long lastExportDateTicks,
                out string lastExportedAuthor, 
                out string lastExportEvvirelVersion)
            {
                // For exported models the metadata is the current revision's creation time in
                // ticks, its author and the product's web version.
                lastExportDateTicks = currentProjectRev.created.Ticks;
                lastExportedAuthor = currentProjectRev.author;
                lastExportEvvirelVersion = ralveto.Utils.ProductVerWeb;
            }

            public SceneStorageDesc CreateScenePart(
                //-V3072 (mutable reference types as parameters)
                string sceneId, string modelSourcePath, VimedTreeNode parent, Transform_d transform,
                string displayName, CadModelMergeData modelTag,
                Action<int> fillProps, bool hidden = false,
                IModelExportCanBeSkipped mpDataProvider = null,
                string evvirelSceneId = null,
                VimedTreeNode.IfcGuidAttribs iga = VimedTreeNode.IfcGuidAttribs.Default,
                VimedTreeNode.IfcGuidFormat igf = VimedTreeNode.IfcGuidFormat.Default)
            {
                // The order matters: the node must exist before the link merger can give it an
                // evvirel id, and the entity is started before fillProps so the callback receives
                // its id.
                var node = CreateInstanceScenePart(sceneId, modelSourcePath, transform, parent, displayName, hidden);
                _linkMerger.UpdateLink(modelTag, node, out var evvirelId);

                node.ifcGuidAttrib = (int)iga;
                node.ifcGuidFormat = (int)igf;

                // Without an explicit id, the evvirel id's decimal string is used, for example
                // 1234 becomes "1234".
                evvirelSceneId = evvirelSceneId ?? evvirelId.ToString();

                var entityId = nodesEntities.StartEntity();
                
                fillProps?.Invoke(entityId);
                var skip = false;
                long lastExportDateTicks;
                string lastExportedAuthor, lastExportEvvirelVersion;
                ModelPersistentData modelData;
                // Skipping needs both a provider and the previous list, a previous model with the
                // same EvvirelId, and the provider's approval of it.
                if (mpDataProvider != null && _prevVersionModelPersistentDataList != null)
                {
                    modelData = _prevVersionModelPersistentDataList.FirstOrDefault(item => item.EvvirelId == evvirelId);
                    skip = modelData != null && mpDataProvider.CanBeSkipped(modelData);
                }
                else
                {
                    modelData = null;
                }

                if (skip)
                {
                    GetModelExportMetadataFromPrevVersion(modelData.ModelProperties,
                        out lastExportDateTicks,
                        out lastExportedAuthor,
                        out lastExportEvvirelVersion);
                }
                else
                {
                    GetModelExportMetadata(out lastExportDateTicks,
                        out lastExportedAuthor,
                        out lastExportEvvirelVersion);
                }

                // Common properties go on the entity for every part, including hidden and skipped
                // ones.
                nodesEntities.AddModelNodeCommonProperties(entityId, evvirelId, evvirelSceneId, node, lastExportDateTicks, lastExportedAuthor, lastExportEvvirelVersion);

                // Applied after the metadata choice, so a part skipped only because 3D is off
                // still records the current revision's metadata.
                skip = skip || !_is3dProcessed;

                // Hidden parts get a Hidden placeholder, skipped parts a Skipped one, and only the
                // rest get real storages in a folder derived from sceneId.
                var desc = hidden || skip ? SceneStorageDesc.CreateEmpty(hidden) :
                        new SceneStorageDesc(CurrentBranchFolderPath(), sceneId, displayName);
                desc.SetNodeData(node, evvirelId, evvirelSceneId);

                // Registering here makes Close commit or drop this scene.
                Scenes.Add(desc);

                return desc;
            }

            /// <summary>
            /// Writes two document contents: a link location that carries only the coordinate
            /// system, and a list holding the nodes storage item. That item is set by
            /// CreateCadLinksItemLocation, so this must run after the nodes storage is committed.
            /// </summary>
            void SaveCadLinks()
            {
                var linkLoc = new LinkLocation() { coordinate_system = data.linkLoc.coordinate_system };
                data.InsertDocContent(DocumentContentType.link, LinkLocation.SerializeToBytes(linkLoc));
                var vimedsLocation = new VimedsLocation() { list = new List<ItemLocation>() { data.linkLoc.item } };
                data.InsertDocContent(DocumentContentType.property, VimedsLocation.SerializeToBytes(vimedsLocation));
            }

            /// <summary>
            /// Runs in one committing transaction: links first, then one CAD part per description,
            /// each with its source path as a single-element path list.
            /// </summary>
            ResultInfo SaveDocumentAndPartContents(IEnumerable<CadPartStoreDescription> cadPartDescs) =>
                try_transaction_commit((dbc) =>
                {
                    SaveCadLinks();
                    
                    foreach (var cadPart in cadPartDescs)
                        Prj5_AddCadPart(cadPart.ExternalUuid, //-V3095
                            new List<string> { cadPart.Path },
                            cadPart.CadPartPropertiesLocation,
                            null, null, null, null, null, null, null);

                    return ResultInfo.Ok;
                });

            //-V3072 (mutable reference types as parameters)
            static void CopySheetDataFromExistingSheet(HostApp.Id hostAppId, Data s, Sheet existingSheet)
            {
                s.userViewports = existingSheet.sheet?.userViewports;
                if (HostApp.IsPluginSupportSheetCoordinates(hostAppId))
                {
                    s.viewPorts.ForEach(svp => svp.creationType = SViewPort.CreationType.Export);
                }
                else
                {
                    var eos = existingSheet.sheet;
                    if (eos != null)
                    {
                        s.viewPorts = eos.viewPorts;
                        s.outline = eos.outline;
                        s.sceneBindUniqueId = eos.sceneBindUniqueId;
                        s.instance_cad_part_id = eos.instance_cad_part_id;
                        s.rel_to_abs = eos.rel_to_abs;
                    }
                }
            }

            /// <summary>
            /// Does nothing without a plans exporter. Viewpoints are saved first, then sheets; each
            /// block runs only when its data is present.
            /// </summary>
            void SaveViewpointsAndSheets()
            {
                if (planesExp == null) return;

                // The project title is the first path level for items that have no owning source.
                string defaultSourceId = Title;

                if (planesExp.Viewpoints5?.viewpoints != null)
                {
                    using (new LogStopwatch("Saving views to project"))
                    {
                        var items = planesExp.Viewpoints5.viewpoints;
                        var cadId = PermanentInstanceCadPartId.GetCadId(CurrentDocumentUUID);
                        // Every viewpoint is stamped with this document's CAD id and gets an
                        // identity transform when it has none.
                        items.ForEach(item => 
                        { 
                            item.cad_id = cadId;
                            item.rel_to_abs = item.rel_to_abs ?? Transform_d.CreateIdentity();
                        });

                        AddCadViewPoints5(items, vp =>
                        {
                            // Path example: owningSourceId "C:/m/A.rvt", path ["Level 1"], name
                            // "North" gives ["A", "Level 1", "North"].
                            string sourceFile = !string.IsNullOrEmpty(vp.owningSourceId) ?
                                Path.GetFileNameWithoutExtension(vp.owningSourceId) : defaultSourceId;
                            var path = new List<string> { sourceFile };

                            // Complement list with existing folder levels (filtered by sourceId)
                            if (vp.path != null) path.AddRange(vp.path);

                            // Append actual VP name (the last element of the path array is always VP name)
                            path.Add(vp.name);

                            return path;
                        });

                        // The home viewpoint is looked up after adding; if it is not found, a null
                        // uuid is passed on.
                        var doc = GetViewPoint(planesExp.Viewpoints5.homeGuid);
                        var homeUuid = doc?.UUID;
                        HomeViewPointSet(homeUuid);
                    }
                }

                // Sheets need both the item list and the folder that holds their image files.
                if (planesExp.Sheets?.Items != null &&
                    !string.IsNullOrEmpty(planesExp.ImageOptionsFilePath))
                {
                    using var guard = new LogStopwatch("Saving sheets to project");

                    Log.Write($"{planesExp.Sheets.Items.Count} items from path: '{planesExp.ImageOptionsFilePath}'");

                    int savedItems = 0;

                    var hostAppId = CurrentDocHostAppId;

                    foreach (Data s in planesExp.Sheets.Items)
                    {
                        // The image file name comes from the temporary file when there is one,
                        // otherwise it is generated from the sheet, category and extension.
                        var image = string.IsNullOrEmpty(s.TempFilePath) ?
                            SViewPoints.getSheetImageFileName(s, planesExp.SheetCategoryName, planesExp.SheetExt) : Path.GetFileName(s.TempFilePath);

                        string sourceFile = s.GetFolderName(defaultSourceId);

                        //проверка на существующий sheet
                        var existingSheet = GetSheet(s.guid);
                        // An existing sheet's stored path wins; otherwise the path is source,
                        // folders, number, for example dir ["A","B"] and number "S1" give [source,
                        // "A", "B", "S1"], and no dir gives [source, "S1"].
                        var path = new List<string>();
                        if (existingSheet?.path != null)
                        {
                            path = existingSheet.path;
                        }
                        else
                        {
                            if (s.dir == null)
                                path = new List<string>(2) { sourceFile, s.number };
                            else
                            {
                                path.Add(sourceFile);
                                path.AddRange(s.dir);
                                path.Add(s.number);
                            }
                        }

                        // A found sheet whose UUID differs from the sheet guid drops any stored
                        // path in favour of [source, number].
                        if (existingSheet != null && existingSheet.UUID != s.guid)
                            path = new List<string>(2) { sourceFile, s.number };

                        bool isPointerSheet = false;
                        if (existingSheet != null)
                        {
                            // A sheet stored as a CDE link keeps its binding but gets no image
                            // files.
                            isPointerSheet = existingSheet.Body.IsCDELink(ContentSubtype.Sheet);
                            CopySheetDataFromExistingSheet(hostAppId, s, existingSheet);
                        }

                        // Добавляем записи из Sheet
                        s.cad_id = PermanentInstanceCadPartId.GetCadId(CurrentDocumentUUID);
                        s.cad_creator = (int)hostAppId;
                        string imageFileName = null;
                        string thumbFileName = null;
                        string metaFileName = null;

                        // Image and thumbnail must both exist or the sheet is skipped with a
                        // warning and not counted; the meta file is only set for non-svg images
                        // and its existence is not checked.
                        if ( !isPointerSheet &&
                            !planesExp.IsSheetBindingOnly)
                        {
                            imageFileName = Path.Combine(planesExp.ImageOptionsFilePath, image);
                            if (!File.Exists(imageFileName))
                            {
                                Log.Write("file not found : '{0}'",imageFileName);
                                Log.Warning("Sheet '" + image + "' not exported.");
                                continue;
                            }

                            thumbFileName = Path.Combine(planesExp.ImageOptionsFilePath, SheetContent.GetThumbnailFileName(image));
                            if (!File.Exists(thumbFileName))
                            {
                                Log.Write("thumb file not found : '{0}'",thumbFileName);
                                Log.Warning("Sheet '" + image + "' not exported.");
                                continue;
                            }
                            
                            if(DocumentContentSubType.svg != Sheet.SubType(imageFileName))
                                metaFileName = Path.Combine(planesExp.ImageOptionsFilePath, SheetContent.GetMetaFileName(image));
                        }

                        // File names stay null for pointer sheets and binding-only exports.
                        AddSheet(s, path, imageFileName, thumbFileName, metaFileName);
                        ++savedItems;
                    }

                    guard.ExtInfo = $"({savedItems} saved)";
                }
            }
         

            protected string CurrentDocumentUUID => data.CurrentDocumentUUID;
            protected HostApp.Id CurrentDocHostAppId => data.CurrentDocHostAppId;

            /// <summary>
            /// Builds the location record for one scene part and renames its entity storage, node
            /// data and mesh files after the hash of the entity storage item, so all three files
            /// share one base name in the part's folder.
            /// </summary>
            CadPartLocation CreateCadPartPropertiesLocation(SceneStorageDesc sceneStorageDesc)
            {
                var cadPartStorageSubFolder = sceneStorageDesc.LocalFolder;
                var branchFolderPath = CurrentBranchFolderPath();

                // Starts an empty location for the part's sub-folder; the entity storage item is
                // added next.
                var cadPartLocation = CadPartLocation.CreateEmpty(cadPartStorageSubFolder, 0);
                var temp = Path.GetFileName(sceneStorageDesc.EntityStorage.FilePath);
                // The item is built for the entity storage file relative to the branch folder,
                // without cloud use.
                var file_item_location = Path.Combine(cadPartStorageSubFolder, temp).LocalItemLocation(
                    branchFolderPath, prefix:null, use_cloud:false);
                // Only the bare file name is kept in the item.
                file_item_location.file_name = Path.GetFileName(file_item_location.file_name);
                file_item_location.cloud_flags = 1;
                cadPartLocation.items.Add(file_item_location);
                // The hash recorded on that item becomes the shared base name of the part's files.
                var cloudFileHash = cadPartLocation.items[0].hash.ToString();
                var vimexpDbFolder = Path.GetDirectoryName(Path.Combine(branchFolderPath, cadPartStorageSubFolder));
                // The entity storage file takes the hash as its name too, so the scene processor (028)
                // finds the vimexp beside it under the same base name.
                var propsName = cloudFileHash.ChangeExtension(EntityStorage.FileExtension);
                // After the move, the item's file name is updated so the location points at the
                // renamed file.
                Path.Combine(branchFolderPath, cadPartStorageSubFolder, temp).TryMove(Path.Combine(vimexpDbFolder, propsName), true, branchFolderPath);
                file_item_location.file_name = propsName;

                var scenePropertiesDbStorageName = sceneStorageDesc.NodeDataStorage.FilePath;
                // Node data and mesh files are moved only when they exist; with hash "abc" they
                // become "abc.db_vimexp" and "abc.vimexp".
                if (File.Exists(scenePropertiesDbStorageName))
                {
                    var newPath = Path.Combine(vimexpDbFolder, cloudFileHash.ChangeExtension("db_vimexp"));
                    scenePropertiesDbStorageName.TryMove(newPath, true, branchFolderPath);
                }

                var meshStorageName = sceneStorageDesc.MeshStorage.FilePath;
                if (File.Exists(meshStorageName))
                {
                    var newPath = Path.Combine(vimexpDbFolder, cloudFileHash.ChangeExtension("vimexp"));
                    meshStorageName.TryMove(newPath, true, branchFolderPath);
                }

                return cadPartLocation;
            }

            /// <summary>
            /// Points the CAD link item at the committed nodes storage file in ".cad".
            /// </summary>
            void CreateCadLinksItemLocation()
            {
                data.linkLoc.item = CreateScenePropertiesItemLocation(CurrentBranchFolderPath(), nodesStorage.FilePath);
            }

            public static ItemLocation CreateScenePropertiesItemLocation(string projectBranchFolderPath, string scenePropertiesDbPath)
            {
                var name = Path.GetFileName(scenePropertiesDbPath);
                var itemLocation = Path.Combine(".cad", name).LocalItemLocation(
                    projectBranchFolderPath, prefix: null, use_cloud: false);
                itemLocation.cloud_flags = 1;
                return itemLocation;
            }

            NodesStorage CreateNodesStorage()
            {
                return nodesStorage = CreateScenePropertiesStorage(CurrentBranchFolderPath());
            }

            /// <summary>
            /// Ensures the ".cad" folder, with a trailing separator, and creates a node storage in
            /// it with NeedGenerateCommonProperties turned off.
            /// </summary>
            public static NodesStorage CreateScenePropertiesStorage(string projectBranchFolderPath)
            {
                var cadFolder = Path.Combine(projectBranchFolderPath, ".cad");
                var path = cadFolder + Path.DirectorySeparatorChar;
                path.EnsureDirectory();

                var scenePropertiesStorage = NodesStorage.CreateInDirectory(path);
                scenePropertiesStorage.NeedGenerateCommonProperties = false;

                return scenePropertiesStorage;
            }

            /// <summary>
            /// Closes the open entity and disposes the storage before its file is referenced; the
            /// link location is only set when not cancelled.
            /// </summary>
            async Task CommitNodesStorageAsync(CancellationToken token)
            {
                nodesStorage.DoneEntity();

                await nodesStorage.DisposeAsync(token).ConfigureAwait(false);

                // it is necessary to allow commit mechanism starts from the beginning again 
                if (token.IsCancellationRequested) return;

                CreateCadLinksItemLocation();
            }

            /// <summary>
            /// Hidden scenes give null, skipped scenes a description without location. Present
            /// scenes close meshes, close or fix-and-close the entity storage, fix and close node
            /// data, and only then build the location, since that step moves the closed files. Null
            /// is also returned when meshes fail or the token is cancelled.
            /// </summary>
            async Task<CadPartStoreDescription> CommitSingleCadPart(SceneStorageDesc sceneStorageDesc,
                float progress_step,
                CancellationToken token)
            {
                if (sceneStorageDesc.Status == LinkExportStatus.Hidden) return null;

                var cadPartDescLocal = new CadPartStoreDescription()
                {
                    ExternalUuid = sceneStorageDesc.ExternalUuid,
                    Path = sceneStorageDesc.node.source_name
                };

                if (sceneStorageDesc.Status == LinkExportStatus.Skipped) return cadPartDescLocal;

                var displayName = sceneStorageDesc.node.display_name;
                using (LogStopwatch.New($"commit scene '{displayName}'"))
                {
                    // Результат в кэше, дальше идет работа с файлом
                    OnProgress?.Invoke(0f, "'" + displayName + "'");

                    // The mesh result is checked only after the other storages are closed, so
                    // those are released even when meshes fail.
                    var resMeshes = sceneStorageDesc.MeshStorage.Close(token.IsCancellationRequested);
                    // Ids are fixed only when the export asked for it and meshes succeeded.
                    var needFixRightId = NeedFixRightId && resMeshes.IsOk;
                    Dictionary<int, int> old2newIds = null;
                    if (needFixRightId && !token.IsCancellationRequested)
                    {
                        old2newIds = await sceneStorageDesc.EntityStorage.
                            FixRightIdsAndDisposeAsync(token).ConfigureAwait(false);
                        // Reports 90% of this scene's share of tm_fix_right here and 10% after
                        // FixDB; with step 0.25 and tm_fix_right 0.4 that is 0.09, then 0.01.
                        OnProgress?.Invoke(progress_step * 0.9f * progressSettings.tm_fix_right, null);
                    }
                    else
                    {
                        await sceneStorageDesc.EntityStorage.DisposeAsync(token).ConfigureAwait(false);
                    }

                    if (needFixRightId && !token.IsCancellationRequested)
                    {
                        // FixDB reads the entity storage file by path, so that storage must be
                        // disposed first; it uses the id mapping returned above.
                        sceneStorageDesc.NodeDataStorage.FixDB(sceneStorageDesc.EntityStorage.FilePath, old2newIds);
                        OnProgress?.Invoke(progress_step * 0.1f * progressSettings.tm_fix_right, null);
                    }

                    sceneStorageDesc.NodeDataStorage.Dispose(token.IsCancellationRequested);
                    
                    // if we cannot produce the meshes, cancel the whole originating CAD part/Model
                    if (!resMeshes.IsOk)
                    {
                        Log.Write($"No meshes ({resMeshes})");
                        return null;
                    }

                    if (token.IsCancellationRequested) return null;

                    cadPartDescLocal.CadPartPropertiesLocation = CreateCadPartPropertiesLocation(sceneStorageDesc);
                }

                return cadPartDescLocal;
            }

            /// <summary>
            /// Copied from the export context by OpenProject.
            /// </summary>
            bool NeedFixRightId { get; set; }

            /// <summary>
            /// Commits the nodes storage, then all scenes concurrently, then links and CAD parts in
            /// one transaction, then viewpoints and sheets. A cancellation found after the scenes
            /// finish returns Ok without saving anything.
            /// </summary>
            async Task<ResultInfo> CommitExportContentAsync(CancellationToken token)
            {
                if (nodesStorage != null)
                {
                    await CommitNodesStorageAsync(token).ConfigureAwait(false);

                    // Only scenes with data share the progress; 5 scenes with 2 non-empty give a
                    // step of 0.5, and none give 1.
                    int prec = Scenes.Count(sceneStorageDesc => !sceneStorageDesc.Empty);
                    float progress_step = prec > 0 ? 1.0f / prec : 1f;

                    Log.Write($"{Scenes.Count} total scenes, {prec} has data");

                    var tasks = new List<Task<CadPartStoreDescription>>(Scenes.Count);
                    foreach (var sceneStorageDesc in Scenes)
                    {
                        tasks.Add(CommitSingleCadPart(sceneStorageDesc, progress_step, token));
                    }

                    var cadPartDescs = await Task.WhenAll(tasks).ConfigureAwait(false);
                    if (token.IsCancellationRequested) return ResultInfo.Ok;

                    // Hidden scenes and failed or cancelled commits return null and are left out
                    // of the saved parts.
                    var saveRes = SaveDocumentAndPartContents(cadPartDescs.Where(item => item != null));
                    if (!saveRes.IsOk) return saveRes;

                    OnProgress?.Invoke(progressSettings.tm_commit, null);
                }

                if (token.IsCancellationRequested) return ResultInfo.Ok;

                // Runs even when nodesStorage is null, so drawing-only exports still save
                // viewpoints and sheets.
                SaveViewpointsAndSheets();

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Cancels the nodes storage and every non-empty scene's storages; empty descriptors
            /// are skipped because their storages are null.
            /// </summary>
            async Task<ResultInfo> DropExportContentAsync()
            {
                if (nodesStorage != null)
                {
                    await nodesStorage.CancelDisposeAsync().ConfigureAwait(false);
                }

                foreach (var sceneStorageDesc in Scenes.Where(sceneStorageDesc => !sceneStorageDesc.Empty))
                {
                    await sceneStorageDesc.EntityStorage.CancelDisposeAsync().ConfigureAwait(false);
                    sceneStorageDesc.NodeDataStorage.Dispose(true);
                    sceneStorageDesc.MeshStorage.Close(true);
                }

                return ResultInfo.Ok;
            }

            public static Project OpenProject(ExportContext exportContext, Func<EntityStorage, EntityExport> nodesExportCreator,
                ILinkMergerFactory linkMergerFactory = null)
            {
                Project result = null;

                var ea = exportContext.ExportArgs;

                // Resets the storage bookkeeping whose instance count CloseImplAsync checks at the
                // end.
                EntityStorage.Reset();

                try
                {
                    result = new Project(ProjectReference.MakeFilePath(ea.project_folder_name));
                    result.openFolderStorage(null, false);
                    result.Prj4_SelectRevisonById(ea.project_revision_id);
                    result.CurrentDocId = ea.document_cad_id;

                    // Не работаем с чертежами
                    if (!result.data.CurrentCadHasHierarchy || ea.export_params.model3d)
                    {
                        result._is3dProcessed = ea.export_params.model3d;

                        if (linkMergerFactory == null)
                        {
                            Log.Write("No Link Merger Factory specified, creating Default one");
                            linkMergerFactory = new DefaultLinkMergerFactory();
                        }

                        // The merger factory receives the merge parameters, which also supply the
                        // previous version's model data below.
                        result._linkMerger = linkMergerFactory.CreateLinkMerger(ea.scene_merge_params);
                        result._prevVersionModelPersistentDataList = ea.scene_merge_params?.modelPersistentData;

                        var nodesStorage = result.CreateNodesStorage();

                        // The creator may return a custom export for the storage; a null creator
                        // or result falls back to the default EntityExport.
                        var nee = nodesExportCreator?.Invoke(nodesStorage);
                        if (nee == null)
                            nee = new EntityExport(nodesStorage);

                        // The CAD root entity is started before any scene part entity is started.
                        var cadRootNodeId = nee.StartEntity();
                        var evvirelId = result.CadSceneEvvirelId;
                        var cad_creator = result.CurrentDocHostAppId;
                        nee.AddCadRootNodeProperties(cadRootNodeId, exportContext.CadModelName,
                            exportContext.CadModelFilePath, exportContext.AuthoringToolName,
                            result.currentProjectRev.created,
                            result.currentProjectRev.author, evvirelId, cad_creator);

                        result.nodesEntities = nee;
                        result.NeedFixRightId = exportContext.needFixRightId;

                        result.CurrentPositioningTransform =
                            exportContext.modelBasePoints == null ? null : 
                            ralveto.Utils.GetModelAbsoluteLocation(exportContext.modelBasePoints, exportContext.ExportArgs.export_params.positioning_type);
                    }

                    // Progress settings are created for every export, including those without 3D
                    // setup.
                    result.progressSettings = ProgressSettings.Create(ea.export_params, exportContext.needFixRightId);
                }
                catch (Exception x)
                {
                    // Any failure logs, disposes the partly built project and returns null, so
                    // callers must check the result.
                    Log.Write("Project open error: {0}", x);
                    result?.Dispose();
                    result = null;
                }

                return result;
            }

            public void WritePreview(Stream stream)
            {
                // Stores the stream as the project's JPEG thumbnail.
                Prj4_UpdateTrumb(stream, "image/jpeg");
            }

            void updateSceneDesc()
            {
                // Reuses the stored scene description when one exists, or starts a new one, then
                // sets project location use on it.
                var sceneDesc = Prj4_GetSceneDesc()?.Data ?? new SceneDescContent();

                sceneDesc.apply_project_location = true;

                Prj4_UpdateSceneDesc(sceneDesc);
            }

            /// <summary>
            /// Finalize whole export process and dispose all resources allocated by the export context.
            /// </summary>
            [Obsolete("Use overload without bool parameters")]
            public async Task<ResultInfo> CloseAsync(bool cancel, bool export3d, ProgressAsyncInterface asyncProgress)
            {
                // The cancel and export3d arguments are ignored; cancellation comes only from
                // asyncProgress.
                return await CloseImplAsync(asyncProgress).ConfigureAwait(false);
            }

            [Obsolete("Use overload without bool parameters")]
            public ResultInfo Close(bool cancel, bool export3d, ProgressAsyncInterface asyncProgress = null)
            {
                // Blocks the calling thread on the asynchronous close; the bool arguments are
                // ignored here too.
                return CloseImplAsync(asyncProgress).Result;
            }

            /// <summary>
            /// Finalize whole export process and dispose all resources allocated by the export context.
            /// </summary>
            public async Task<ResultInfo> CloseAsync(ProgressAsyncInterface asyncProgress)
            {
                return await CloseImplAsync(asyncProgress).ConfigureAwait(false);
            }

            public ResultInfo Close(ProgressAsyncInterface asyncProgress = null)
            {
                // Blocks the calling thread until the close finishes.
                return CloseImplAsync(asyncProgress).Result;
            }

            private async Task<ResultInfo> CloseImplAsync(ProgressAsyncInterface asyncProgress)
            {
                // Starts as a Custom result so the stopwatch log, which prints res when it ends,
                // shows a non-Ok value if no path assigns it.
                var res = new ResultInfo(Result.Custom, null);
                LogStopwatch sw = null;
                using (sw = new LogStopwatch("Project.Close", () => sw.ExtInfo = res.ToString()))
                {
                    void OnCancelRequest() => _cancellationTokenSource.Cancel();

                    if (asyncProgress != null)
                    {
                        // The listener cancels the token during commit; it is removed again before
                        // disposal.
                        asyncProgress.AddCancelRequestListener(OnCancelRequest);
                    }

                    if (asyncProgress?.isCancelRequest() == true)
                    {
                        _cancellationTokenSource.Cancel();
                    }

                    var token = _cancellationTokenSource.Token;

                    // The choice between drop and commit is made once; cancellation that arrives
                    // later is handled inside the commit by early Ok returns.
                    if (token.IsCancellationRequested) //-V3022 False positive
                    {
                        res = await DropExportContentAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        res = await CommitExportContentAsync(token).ConfigureAwait(false);
                    }

                    //-V3022 False positive
                    //-V3084 False positive
                    if (!token.IsCancellationRequested && res.IsOk)
                    {

                        updateSceneDesc();
                    }

                    if (asyncProgress != null)
                    {
                        asyncProgress.RemCancelRequestListener(OnCancelRequest);
                    }

                    // A non-zero count means some entity storage was not disposed; it is only
                    // logged.
                    if (EntityStorage.DbgNumInstances != 0)
                    {
                        Log.Warning($"Forgot to call EntityStorage.Dispose ({EntityStorage.DbgNumInstances})");
                    }

                    // Both the commit and the drop path end here, so the project cannot be used
                    // after Close.
                    Dispose();
                }

                return res;
            }

            /// <summary>
            /// Converts each old CAD document that has a link into a new scene properties storage
            /// in the target project's ".cad" folder and registers it with Prj5_AddConverted425Cad.
            /// Documents are converted concurrently and the first failure in document order is
            /// returned.
            /// </summary>
            public class CadsConverter4To5 : ralveto.Project.ICad425Converter
            {
                enum AuthoringTool { Revit, Navisworks, Other };
                private ralveto.Project _v5Project;
                private CancellationToken _token;

                /// <summary>
                /// Timestamp and author come from the target project's current revision, so Setup
                /// must run first.
                /// </summary>
                private DateTime ConversionTimeStamp => _v5Project.currentProjectRev.created;
                private string ConversionAuthor => _v5Project.currentProjectRev.author;

                public void Setup(ralveto.Project v5Project)
                {
                    _v5Project = v5Project;
                }

                /// <summary>
                /// Stores the target project and token, then converts every CAD document of the
                /// source project.
                /// </summary>
                public async Task<ResultInfo> ConvertAsync(ralveto.Project v4Project, ralveto.Project v5Project, CancellationToken token)
                {
                    Setup(v5Project);
                    _token = token;
                    return await RunAsync(v4Project);
                }

                /// <summary>
                /// Clears cad_model_id and writes the node as one entity, using unique_id as both
                /// evvirel id and scene id string. A child-less copy is made by serializing with
                /// childs removed, and childs are restored afterwards. The caller must close the
                /// entity with DoneEntity.
                /// </summary>
                void StoreLink(EntityExport scenePropsExport, VimedTreeNode node)
                {
                    node.cad_model_id = null;

                    var nodeId = scenePropsExport.StartEntity();
                    var evvirelId = node.unique_id;

                    var childs = node.childs;
                    node.childs = null;
                    var nodeWithoutChilds = VimedTreeNode.Deserialize(VimedTreeNode.SerializeToBytes(node));
                    node.childs = childs;

                    scenePropsExport.AddModelNodeCommonProperties(nodeId, evvirelId, evvirelId.ToString(), nodeWithoutChilds,
                        ConversionTimeStamp.Ticks, ConversionAuthor, ralveto.Utils.ProductVerWeb);

                    string displayName = node.display_name;
                    Log.Write($"Store converted link \"{displayName}\", uniqueId = {evvirelId}");
                }

                /// <summary>
                /// The container's transform is converted to the CAD frame and kept as its world
                /// transform, while the container is stored with identity. Its entity is closed
                /// before the children, each of which gets its converted transform made relative to
                /// the container and is stored as its own entity.
                /// </summary>
                void ConvertRevitLinkLocation(LinkLocation linkLocation, EntityExport scenePropsExport)
                {
                    var containerNode = linkLocation.root;
                    var containerNodeWorldTransfrom = containerNode.transform.ConvertViewerToCadCS();
                    containerNode.transform = Transform_d.CreateIdentity();
                    StoreLink(scenePropsExport, containerNode);

                    scenePropsExport.DoneEntity();

                    foreach (var child in containerNode.childs)
                    {
                        child.transform = Transform_d.AbsToRel(containerNodeWorldTransfrom, child.transform.ConvertViewerToCadCS());
                        StoreLink(scenePropsExport, child);
                        scenePropsExport.DoneEntity();
                    }
                }

                /// <summary>
                /// When the root is the Navisworks root node, only its children are traversed and
                /// the root itself is not stored. Each entered node starts an entity and each leave
                /// closes one, so entity nesting follows the tree.
                /// </summary>
                void ConvertNavisworksLinkLocation(LinkLocation linkLocation, EntityExport scenePropsExport)
                {
                    var ttrav = linkLocation.root.source_id == VimedTreeNode.NavisRootNodeId ? //-V3095 //-V3310
                         new VimedTreeNodeTraverser(linkLocation.root.childs) :
                         new VimedTreeNodeTraverser(linkLocation.root);

                    ttrav.OnNodeEnter += (VimedTreeNode node) =>
                    {
                        StoreLink(scenePropsExport, node);
                        return true;
                    };
                    ttrav.OnNodeLeave += () => { scenePropsExport.DoneEntity(); };

                    ttrav.Traverse();
                }

                /// <summary>
                /// Children are cleared so only the root is stored; with base points present its
                /// transform is reset to identity.
                /// </summary>
                void ConvertSingleLinkLocation(LinkLocation linkLocation, EntityExport scenePropsExport)
                {
                    var node = linkLocation.root;
                    node.childs.Clear();

                    if (linkLocation.base_points != null)
                    {
                        node.transform = Transform_d.CreateIdentity();
                    }
                    StoreLink(scenePropsExport, node);

                    scenePropsExport.DoneEntity();
                }

                /// <summary>
                /// Uses the first path element: "model.rvt" gives Revit, an extension starting with
                /// ".nw" such as ".nwd" gives Navisworks, and anything else Other. Both checks are
                /// case-sensitive.
                /// </summary>
                AuthoringTool DetermineAuthoringTool(Cad v4Cad)
                {
                    if (v4Cad.path[0].EndsWith("rvt"))
                    {
                        return AuthoringTool.Revit;                        
                    }
                    if (Path.GetExtension(v4Cad.path[0]).StartsWith(".nw"))
                    {
                        return AuthoringTool.Navisworks;
                    }

                    return AuthoringTool.Other;
                }

                HostApp.Id GetHostAppId(AuthoringTool authoringTool)
                {
                    switch (authoringTool)
                    {
                        case AuthoringTool.Revit: return HostApp.Id.Revit;
                        case AuthoringTool.Navisworks: return HostApp.Id.Navisworks;
                        default: return HostApp.Id.Unknown;
                    }
                }

                /// <summary>
                /// Writes the root CAD node with positionings when base points exist, then the link
                /// tree for the detected tool, then closes the root entity. The storage is disposed
                /// before its file is referenced and the converted CAD is added to the target
                /// project.
                /// </summary>
                public async Task<ResultInfo> CreateV5CadDataAsync(Cad v4Cad, CancellationToken token)
                {
                    var cad_creator = DetermineAuthoringTool(v4Cad);

                    CreateScenePropertiesStorage(out var scenePropsStorage,
                        out var scenePropsExport);

                    var evvirelId = Cad.GetEvvirelId(v4Cad.UUID);
                    var cad_creator_id = GetHostAppId(cad_creator);
                    var cadRootNodeId = scenePropsExport.StartEntity();
                    scenePropsExport.AddCadRootNodeProperties(cadRootNodeId, v4Cad.GetModelName(), v4Cad.path[0], 
                        null, ConversionTimeStamp,
                        ConversionAuthor, evvirelId, cad_creator_id);
                    if (v4Cad.link.base_points != null)
                        scenePropsExport.SavePositioningsToDb(v4Cad.link.base_points.GetAvailablePositionings());

                    if (cad_creator == AuthoringTool.Revit)
                    {
                        ConvertRevitLinkLocation(v4Cad.link, scenePropsExport);
                    }
                    else if (cad_creator == AuthoringTool.Navisworks)
                    {
                        ConvertNavisworksLinkLocation(v4Cad.link, scenePropsExport);
                    }
                    else
                    {
                        ConvertSingleLinkLocation(v4Cad.link, scenePropsExport);
                    }

                    // Closes the root entity started at the beginning of this method.
                    scenePropsExport.DoneEntity();

                    var pathLoc = new PathLocation()
                    {
                        items = v4Cad.path, desc = v4Cad.desc ?? new ObjectDescripData(),
                        tags = v4Cad.tags
                    };
                    // Records the host app id as its integer value in the path description.
                    pathLoc.desc.SetDesc("HostAppId", ((int)cad_creator_id).ToString());

                    await scenePropsStorage.DisposeAsync(token);

                    var scenePropsReference = CreateScenePropertiesItemLocation(_v5Project.CurrentBranchFolderPath(),
                        scenePropsStorage.FilePath);

                    var res = _v5Project.Prj5_AddConverted425Cad(pathLoc, scenePropsReference);

                    return res;
                }

                /// <summary>
                /// Only documents with a link are converted; all conversions run at once on the
                /// shared token.
                /// </summary>
                async Task<ResultInfo> RunAsync(ralveto.Project v4Project)
                {
                    var cads = GetCadsV4(v4Project);

                    var tasks = new List<Task<ResultInfo>>();
                    foreach (var cad in cads)
                    {
                        if (cad.link != null)
                        {
                            tasks.Add(CreateV5CadDataAsync(cad, _token));
                        }
                    }

                    var res = await Task.WhenAll(tasks);

                    // FindIndex gives -1 when every result is Ok; otherwise the first failing
                    // result is returned.
                    var fail = Array.FindIndex(res, item => !item.IsOk);

                    return fail == -1 ? ResultInfo.Ok : res[fail];
                }

                void CreateScenePropertiesStorage(out EntityStorage scenePropsStorage,
                    out EntityExport scenePropsExport)
                {
                    scenePropsStorage = Project.CreateScenePropertiesStorage(_v5Project.CurrentBranchFolderPath());
                    scenePropsExport = new EntityExport(scenePropsStorage);
                }

                /// <summary>
                /// Reads inside a rollback transaction, so nothing is written; a null query result
                /// gives an empty list.
                /// </summary>
                static IEnumerable<Cad> GetCadsV4(ralveto.Project v4Project)
                {
                    var cadsV4 = new List<Cad>();
                    v4Project.try_transaction_rollback((dbc) =>
                    {
                        var vims = v4Project.queryDocuments(DocumentType.cad, DocumentContentType.path);
                        if (vims == null)
                            return ResultInfo.Ok;

                        foreach (var vim in vims)
                        {
                            var cadV4 = CreateCadV4(v4Project, vim);
                            if (cadV4 != null)
                                cadsV4.Add(cadV4);
                        }

                        return ResultInfo.Ok;
                    });

                    return cadsV4;
                }

                /// <summary>
                /// Returns null for a response without a location; the link content is attached
                /// only when its location exists.
                /// </summary>
                static Cad CreateCadV4(ralveto.Project v4Project, Responce path_responce)
                {
                    if ((path_responce?.location) == null)
                        return null;

                    var cadV4 = new Cad(v4Project, path_responce);

                    var link_responce = v4Project.queryDocumentContent(cadV4.id, DocumentContentType.link);
                    if (link_responce?.location != null)
                        cadV4.link_responce = link_responce;

                    return cadV4;
                }
            }

            /// <summary>
            /// Input to OpenProject describing the model being exported.
            /// </summary>
            public class ExportContext
            {
                /// <summary>
                /// The name, file path and authoring tool name are written on the CAD root node.
                /// </summary>
                public string CadModelName;
                public string CadModelFilePath;
                public string AuthoringToolName;
                public ExportArgs ExportArgs;
                public vimexp.SceneDesc SceneDesc;
                public SiteLocation SiteLocation;
                /// <summary>
                /// When null, root scene nodes have no positioning transform.
                /// </summary>
                public ModelBasePoints modelBasePoints;
                /// <summary>
                /// Enables right-id fixing during scene commit and is passed to the progress
                /// settings.
                /// </summary>
                public bool needFixRightId;
            }
        }
}
