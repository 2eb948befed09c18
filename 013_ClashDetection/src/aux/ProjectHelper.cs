/*
 * Static helpers that UI forms call around the loaded project. Dialog methods gather defaults from
 * LoadedProject and PlayerPrefs, open a native dialog or popup, and pass the answer to
 * ProjectOpener, ViewerMaster or VisualTabModelImpl. Popup callbacks first assign a new model and
 * then call ApplyChanges. Path and file-name helpers share two regexes that are built lazily and
 * cached in static fields. Image helpers put content previews into TextureCache, either by reading
 * a local stream at once or by requesting a source and getting the texture through a callback.
 * Full-cache loading first resolves a stored link preset, then starts the load.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine;
using System.IO;
using amazon.lib;
using DorviLin;
using ralveto;
using static ralveto.Utils;
using vim;
using project;
using project.settings;
using clashes;
using ClashDetection;
using static NativeDialogs;
using LevelsCustomizationPopup = ui5.LevelsCustomizationPopup;
using Web = amazon.lib.Web;
using ProjectParams = ralveto.ProjectParams;
using Debug = UnityEngine.Debug;

namespace aux
{
    /// <summary>
    ///     Здесь собраны методы, которыми можно воспользоваться в различных формах.
    ///     Методы здесь должны быть максимально автономными.
    /// </summary>
    public static class ProjectHelper
    {
        /// <summary>
        /// Cache for the invalid-file-name regex; it is built on first use by
        /// ContainsABadFileNameCharacter and reused after that.
        /// </summary>
        private static Regex _containsABadFileNameCharacter;
        
        public static void ShowSaveAsDialog()
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            // Runs only when the user confirms the Save As message. It passes the chosen name as
            // the first argument and no path, whereas ShowExportToDialog passes a path and no
            // name.
            Action<string> okDid = name =>
            {
                Statistics.AddStat(StatActionType.DuplicateFromSaveAs);
                var context = new CommonSkipContext();
                Singleton<ProjectOpener>.Instance.Dublicate(name, null, false, true, context);
            };
            // The suggested name is the project title with " - " and the localized copy suffix
            // appended.
            var copy = " - " + UserText.copySuffix;
            Singleton<ProjectSaveAsMessage>.Instance.Show(project.Title + copy, okDid, null);
        }

        public static void ShowExportToIFCDialog()
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            // Clamping keeps a stale or edited preference inside the two filters the dialog offers
            // (0 or 1).
            var filterIndex = (uint) Mathf.Clamp(PlayerPrefs.GetInt("ExportToIFCFilterIndex", 0), 0, 1);
            ShowSaveIfcDialog(
                (approved, path, index) =>
                {
                    // The chosen filter index is stored before the approval check, so it is
                    // remembered even when the dialog is cancelled.
                    PlayerPrefs.SetInt("ExportToIFCFilterIndex", (int) index);
                    
                    if (!approved)
                        return;

                    if (string.IsNullOrEmpty(path))
                        return;

                    // Filter index 0 selects IFC 2x3 COBie, and any other index selects IFC 4.
                    var ifcType = index == 0 ? ArgsExportIFC.IFCType.IFC_2x3_COBIE : ArgsExportIFC.IFCType.IFC_4;
                    Singleton<ProjectOpener>.Instance.ExportToIFC(path, ifcType);
                }, project.Title.Trim(), filterIndex, UserText.GetLocalizedString("Export to IFC"));
        }

        public static void ShowExportToExeDialog()
        {
             ShowExportToDialog(false);
        }
        
        public static void ShowExportToAppDialog()
        {
            ShowExportToDialog(true);
        }

        private static void ShowExportToDialog(bool toApp)
        {
            // Shared answer handler for both export variants. It does nothing on cancel or an
            // empty path. Otherwise it records the statistic and duplicates the project to the
            // chosen path, forwarding toApp and the dialog's issues flag.
            Action<bool, string, bool> approve = (approved, path, exportIssues) =>
            {
                if (!approved)
                    return;

                if (string.IsNullOrEmpty(path))
                    return;

                Statistics.AddStat(StatActionType.DuplicateToAppOrExe);
                var context = new CommonSkipContext();
                Singleton<ProjectOpener>.Instance.Dublicate(null, path, toApp, exportIssues, context);
            };
            
            // The two variants differ only in filter and extension: "*.app.zip" with "app.zip", or
            // "*.zip" with "zip".
            if (toApp)
            {
                NativeDialogs.ShowExportToExeDialog(approve, LoadedProject.Instance.Title, "Archive Files|*.app.zip||", "app.zip");
                return;
            }
            NativeDialogs.ShowExportToExeDialog(approve, LoadedProject.Instance.Title, "Archive Files|*.zip||", "zip");
        }

        public static void ShowImportNewSourceDialog()
        {
            // Importing is refused with an error message while the host database is locked.
            if (ViewerMaster.Instance.IsLockHostDB)
            {
                MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
                return;
            }
            
            var pointCloudParameters = PointCloud.GetFilterString();
            var pointCloudFormats = PointCloud.GetTypes();

            // The "All import files" entry joins the fixed model extensions with the point-cloud
            // filter string, so point-cloud files show up under it too.
            var filters = new Dictionary<string, string>
            {
                {"All import files", "*.ifc;*.fbx;*.obj;*.rvm;*.12dXML;" + pointCloudParameters},
                {"FBX (*.fbx)", "*.fbx"},
                {"IFC (*.ifc)", "*.ifc"},
                {"OBJ (*.obj)", "*.obj"},
                {"RVM (*.rvm)", "*.rvm"},
                {"12d (*.12dXML)", "*.12dXML"}
            };
            // The separate PointCloud entry is added only when PointCloud reports some formats.
            // Its key starts with "PointCloud (", so it cannot clash with the fixed keys in
            // Dictionary.Add.
            if (!(string.IsNullOrEmpty(pointCloudFormats)))
            {
                filters.Add(("PointCloud (" + pointCloudFormats + ")"), pointCloudParameters);
            }

            OpenSelectFileDialog((approved, paths) =>
            {
                // Nothing is imported if the user cancels or returns no paths.
                if (!approved || paths == null || paths.Length == 0)
                    return;

                ViewerMaster.Instance.ActivateImport(paths);
            }, filters, true);
        }
        
        /// <summary>
        /// Returns the value unchanged when it has no invalid path characters, and otherwise
        /// deletes every such character. For a null value, IsValidPath returns false and Replace
        /// throws, so the catch logs the error and the result is an empty string.
        /// </summary>
        public static string AdaptForPath(string value)
        {
            if (IsValidPath(value))
                return value;

            try
            {
                return ContainsABadCharacter.Replace(value, string.Empty);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
                return string.Empty;
            }
        }
        
        /// <param name="replace">if null then replacement for bad characters is empty string.</param>
        public static string AdaptForFileName(string value, string replace = null)
        {
            if (IsValidFileName(value))
                return value;

            try
            {
                return ContainsABadFileNameCharacter.Replace(value,
                    replace == null ? string.Empty : replace);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
                return string.Empty;
            }
        }

        private static Regex ContainsABadFileNameCharacter
        {
            get
            {
                // Lazy initialization: the first call builds the regex and later calls return the
                // cached instance.
                if (_containsABadFileNameCharacter != null)
                    return _containsABadFileNameCharacter;

                var invalids = Path.GetInvalidFileNameChars();
                // Builds a character class from every invalid file-name character of the current
                // platform, escaped with Regex.Escape. The set therefore differs between Windows
                // and other systems.
                _containsABadFileNameCharacter = new Regex("[" + Regex.Escape(new string(invalids)) + "]");

                return _containsABadFileNameCharacter;
            }
        }
        
        public static bool IsValidFileName(string value)
        {
            try
            {
                // Any single invalid character makes the name invalid. Exceptions, such as those
                // thrown for a null value, also count as invalid.
                if (ContainsABadFileNameCharacter.IsMatch(value))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Regex containsABadCharacter;
        /// <summary>
        /// Same lazy caching as ContainsABadFileNameCharacter, but built from
        /// Path.GetInvalidPathChars. That set is smaller, so separators such as '/' are allowed
        /// here.
        /// </summary>
        private static Regex ContainsABadCharacter
        {
            get
            {
                if (containsABadCharacter != null)
                    return containsABadCharacter;

                containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]", RegexOptions.None);
                return containsABadCharacter;
            }
        }

        public static bool IsValidPath(string value)
        {
            try
            {
                // A null value makes IsMatch throw, and the catch below then returns false.
                if (ContainsABadCharacter.IsMatch(value))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a relative folder path from every segment of doc.path except the last, which
        /// holds the document name (see Name). Each segment has invalid characters turned into '_'
        /// and is trimmed before Path.Combine. For example, ["Site", " A/B ", "Model"] becomes
        /// "Site" joined with "A_B" using the platform separator. A path with a single segment
        /// gives an empty string.
        /// </summary>
        public static string GetPathWithoutName_ForExport(this Project.Document doc)
        {
            if (doc.path == null || doc.path.Count == 0)
                return string.Empty;

            var res = string.Empty;
            for (int i = 0; i < doc.path.Count - 1; i++)
            {
                var replaceInvalidCharsInFileOrFolderName = ReplaceInvalidCharsInFileOrFolderName(doc.path[i]);
                replaceInvalidCharsInFileOrFolderName = replaceInvalidCharsInFileOrFolderName.Trim();
                // Path.Combine with an empty first argument returns the second unchanged, so the
                // first segment needs no special case.
                res = Path.Combine(res, replaceInvalidCharsInFileOrFolderName);
            }
            return res;
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' one for one, so the length is
        /// preserved: "x:y" on Windows becomes "x_y".
        /// </summary>
        public static string ReplaceInvalidCharsInFileOrFolderName(string fileOrFolderName)
        {

            var result = fileOrFolderName;
            foreach (var invalidFileNameChar in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidFileNameChar.ToString(), "_");
            }
            return result;
        }

        /// <summary>
        /// The last segment of doc.path is the document's name; an empty or null path gives an
        /// empty string.
        /// </summary>
        public static string Name(this Project.Document doc)
        {
            if (doc.path == null || doc.path.Count == 0)
                return string.Empty;

            return doc.path[doc.path.Count - 1];
        }

        /// <summary>
        /// Cache key built from the project Id, the file name and a suffix that keeps preview and
        /// full-image entries apart. For example, a local project "C:\p" with filename "a.png" and
        /// small set gives "C:\p_a.png_PreviewStream_".
        /// </summary>
        public static string GetIdForCache(Project project, string filename, bool small)
        {
            return Id(project) + "_" + filename + (small ? "_PreviewStream_" : "_ImageStream_");
        }
        
        /// <summary>
        /// Asynchronous variant. It asks RevisionControl for the content's Preview or Image source,
        /// and setPreview later receives either the downloaded texture or null. Small images use
        /// Point filtering and large ones use Trilinear. Downloaded textures are requested with
        /// makeNoLongerReadable set.
        /// </summary>
        public static void CreateImage(this Project.IContent content, bool small, Action<Texture> setPreview)
        {
            if (content == null || setPreview == null)
                return;
            
            try
            {
                Action<ResultInfo, string> isAvailable = (result, source) =>
                {
                    if (!string.IsNullOrEmpty(source))
                    {
                        RequestToDownloadImage(source, true, small ? FilterMode.Point : FilterMode.Trilinear, 
                            setPreview);
                    }
                    else
                    {
                        // No source for this content, so the caller still gets an answer: null.
                        setPreview(null);
                    }
                };
                amazon.lib.RevisionControl.Prj4_RequestContent(content, 
                    small ? Project.ContentSubtype.Preview : Project.ContentSubtype.Image,
                    isAvailable);
            }
            catch (Exception e)
            {
                // Only exceptions thrown before the request returns are caught here. The caller is
                // still answered with null.
                Debug.LogException(e);
                setPreview?.Invoke(null);
            }
        }
        
        /// <summary>
        /// Synchronous variant that reads the locally stored file. The texture is created once per
        /// cache key and reused through TextureCache.Use on later calls. A missing local path or a
        /// null stream gives null.
        /// </summary>
        public static Texture CreateImage(Project.IContent content, bool small)
        {
            if (content == null)
                return null;

            try
            {
                var filename = content.LocalPath(small ? Project.ContentSubtype.Preview : Project.ContentSubtype.Image);
                if (string.IsNullOrEmpty(filename))
                    return null;

                var id = GetIdForCache(content.project, filename, small);
                if (!TextureCache.Contains(id))
                {
                    // The whole stream is loaded into a byte array sized by stream.Length. It is
                    // added to the cache with Point filtering and the lock flag set, and the using
                    // block disposes the stream afterwards.
                    using (var stream = content.GetStream(small ? Project.ContentSubtype.Preview : Project.ContentSubtype.Image))
                    {
                        if (stream == null)
                        {
                            Debug.LogWarning("stream is null, id: " + id + ", filename: " + filename);
                            return null;
                        }

                        var lockTexture = true;
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        TextureCache.Add(id, bytes, FilterMode.Point, lockTexture);
                    }
                }

                return TextureCache.Use(id);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        public static Texture CreatePreview (Project.IContent content)
        {
            return CreateImage(content, true);
        }

        /// <summary>
        /// The three overloads differ only in the callback type (texture with bytes, texture only,
        /// or bytes only). All of them forward to TextureCache.Request.
        /// </summary>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, 
            Action<Texture, byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer)
        {
            TextureCache.Request (url, makeNoLongerReadable, filterMode, answer);
        }
        
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode,  
            Action<byte[]> answer)
        {
            TextureCache.Request (url, makeNoLongerReadable, filterMode, answer);
        }

        public static bool Match(this Project project, string projectId, bool doesCheckIdBeforeDetaching = false)
        {
            if (project == null || string.IsNullOrEmpty(projectId))
                return false;

            projectId = ToACanonicalForm(projectId);
            var pathOrUUID = Id(project);
            var path = project.ProjectPath;
            // Cloud projects have no pre-detach bucket name. The empty string here can never equal
            // projectId, because an empty projectId already returned false.
            var pathOrUUIDBeforeDetaching = project.IsLocal
                ? project.Params.bucketNameBeforeDetaching
                : string.Empty;
            return String.Compare(pathOrUUID, projectId, true) == 0 ||
                   String.Compare(path, projectId, true) == 0 ||
                   (doesCheckIdBeforeDetaching && String.Compare(pathOrUUIDBeforeDetaching, projectId, true) == 0);
        }

        /// <summary>
        /// A local project is identified by its file path, and a cloud project by its bucket name;
        /// a null project gives an empty string.
        /// </summary>
        public static string Id(this Project project)
        {
            if (project == null)
                return string.Empty;
            if (project.IsLocal)
            {
                return project.ProjectPath;
            }
            return project.Params.bucketName;
        }

        public static bool IsV5Project(this amazon.lib.RevisionControl.ProjectItem projectItem)
        {
            if (projectItem == null)
                return false;
            
            // The cloud version is used only for a valid cloud item; in every other case the
            // cached version is used.
            var version = projectItem.IsCloud && projectItem.IsValidCloud ? projectItem.CloudVersion : projectItem.CacheVersion;
            // The versions are compared as strings, character by character, and not as numbers.
            // Any result at or above ProjectParams.ClassVersion counts as V5.
            return string.Compare(version, ProjectParams.ClassVersion) >= 0;
        }

        public static bool IsLinkedModelConfigured(Project.Props5.EntityIdNamed linkedModel)
        {
            var linkedGridsModelState = CDStateHelper.GetModelState(linkedModel);
            // Configured means the model reference is neither unset nor an empty id. A configured
            // model may still not be loaded.
            return linkedGridsModelState != CDStateHelper.ModelIdState.NOT_SET && linkedGridsModelState != CDStateHelper.ModelIdState.ID_EMPTY;
        }
        
        public static bool IsLinkedModelLoaded(Project.Props5.EntityIdNamed linkedModel)
        {
            var modelState = CDStateHelper.GetModelState(linkedModel);
            // Loaded also covers the all-models selection, not just one model that exists and is
            // loaded.
            return modelState == CDStateHelper.ModelIdState.EXISTS_LOADED || modelState == CDStateHelper.ModelIdState.ID_ALL_MODELS;
        }

        public static void ShowProjectLevelsCustomizationPopup()
        {
            // The popup opens with the current level settings: the tagging mode derived from
            // IsUseLevelAbovePoint, the ordered linked models and the selected level model.
            var tagging = VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : WayOfLevelTaggingEnum.UseTheLevelOfTheArtifact;
            var levelModels = ProjectManager.Instance.OrderedLinkedModels;
            var levelModel = VisualTabModelImpl.Instance.Level.LinkIdNamed;

            Action<Project.Props5.EntityIdNamed, WayOfLevelTaggingEnum> onOk =
                (Project.Props5.EntityIdNamed descriptor, WayOfLevelTaggingEnum tagging1) =>
                {
                    var level = new LevelModel
                    {
                        LinkIdNamed = descriptor,
                        IsUseLevelAbovePoint = tagging1 == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact
                    };
                    // The new model is assigned through SilentLevel and only then applied;
                    // ApplyChanges has to come after the assignment to pick it up.
                    VisualTabModelImpl.Instance.SilentLevel = level;
                    VisualTabModelImpl.Instance.ApplyChanges();
                };
            
            LevelsCustomizationPopup.Instance.Show(tagging, levelModels, levelModel, onOk);
        }
        
        public static void ShowProjectGridsCustomizationPopup()
        {
            var gridModels = ProjectManager.Instance.OrderedLinkedModels;
            // The proximity mode is shown only when linked models exist and the stored flag is
            // set; in every other case the popup starts with closest-intersection tagging.
            var tagging = gridModels != null && VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity ? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity : WayOfGridTaggingEnum.StoreTheClosestGridIntersection;
            var within = VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections;
            var linkIds = VisualTabModelImpl.Instance.Grids.LinkIdNameds;

            Action<List<Project.Props5.EntityIdNamed>, WayOfGridTaggingEnum, float> onOk =
                (List<Project.Props5.EntityIdNamed> descriptors, WayOfGridTaggingEnum tagging1, float within1) =>
                {
                    var gridModel = new GridModels
                    {
                        LinkIdNameds = descriptors,
                        IsStoreGridIntersectionsInProximity = tagging1 == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity,
                        ProximityOfGridIntersections = within1
                    };
                    // The same order as for levels: assign through SilentGrids, then ApplyChanges.
                    VisualTabModelImpl.Instance.SilentGrids = gridModel;
                    VisualTabModelImpl.Instance.ApplyChanges();
                };
            
            GridsCustomizationPopup.Instance.Show(tagging, within, gridModels, linkIds, onOk);
        }

        public static void ShowProjectEvvirelZonePopup(Action<EvvirelZonePickerPopup.Result> callback = null)
        {
            // Without the required rights, and for non-local projects, an information message is
            // shown first. The zone picker opens only from the message's OK action, which is
            // passed as its callback.
            if (!ClashTestsRightsHelper.IsEvvirelPlusEnabledOrLocalProject())
            {
                var message = string.Format(UserText.IssueLocationTagging_NoEvvirelPlusCaption, string.Empty, ClashTestsRightsHelper.NormeraPlusRed);
                MessageBoxPopup.Instance.ShowInformation(message, UserText.OK, ShowEvvirelZone);
                return;
            }

            ShowEvvirelZone();
            
            // Local function, so both branches open the picker with the same code.
            void ShowEvvirelZone()
            {
                var curSet = VisualTabModelImpl.Instance.Zones.SearchSetRef;
                EvvirelZonePickerPopup.Instance.Open(curSet, (result) =>
                {
                    // A cancelled result leaves the zone settings untouched. The caller's callback
                    // still gets the result in both cases.
                    if (!result.IsCanceled) {
                        var zoneModel = new ZonesModel() {SearchSetRef = result.SetRef};
                        VisualTabModelImpl.Instance.Zones = zoneModel;
                        VisualTabModelImpl.Instance.ApplyChanges();
                    }

                    callback?.Invoke(result);
                });
            }
        }

        /// <summary>
        /// UUID of the last track of the loaded project.
        /// </summary>
        public static string LastVideoPreviewId
        {
            get
            {
                var project = LoadedProject.Instance;
                if(project == null)
                    return string.Empty;

                try
                {
                    // The last element of the track list counts as the latest track. An empty list
                    // or any exception gives an empty string.
                    var tracks = project.GetTracks();
                    if (tracks.Count > 0)
                        return tracks[tracks.Count - 1].UUID;
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Last video preview texture.
        /// !!! Note: This texture must NOT destroy !!!
        /// </summary>
        public static Texture LastVideoPreview
        {
            get
            {
                try
                {
                    var id = LastVideoPreviewId;
                    if (string.IsNullOrEmpty(id))
                        return null;

                    var project = LoadedProject.Instance;
                    if (project == null)
                        return null;

                    // A missing track or a track without a body gives null.
                    var track = project.Prj4_GetTrack(id);
                    if (track == null || track.Body == null)
                        return null;

                    Action<Texture> setTexture = (texture) =>
                    {
                        LastVideoPreviewInternal = texture;
                    };
                    // The returned value is whatever LastVideoPreviewInternal holds once
                    // CreateImage returns. If the image callback runs later, this call returns the
                    // previous texture, and OnLastPreviewWasChanged delivers the new one.
                    CreateImage(track.Body, true, setTexture);
                    return LastVideoPreviewInternal;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    return null;
                }
            }
        }

        private static Texture _lastVideoPreview;
        public static event Action<Texture> OnLastPreviewWasChanged;
        private static Texture LastVideoPreviewInternal 
        {
            get { return _lastVideoPreview; }
            // The event is raised only when the stored texture actually changes, so assigning the
            // same texture twice notifies once.
            set
            {
                if (_lastVideoPreview == value)
                    return;
                _lastVideoPreview = value;
                
                OnLastPreviewWasChanged?.Invoke(_lastVideoPreview);
            }
        }
        
        /// <summary>
        /// Offline, or for a non-cloud reference, the file path is returned as a file URI;
        /// otherwise the cloud bucket name is returned.
        /// </summary>
        public static string Uri(this ProjectReference reference)
        {
            if (reference == null)
                return string.Empty;

            if(!Web.LastConnected || !reference.IsCloudProject())
                return ToUri(reference.FilePath);
            
            return reference.BucketName;
        }

        public static bool UriToTheCloud(string uri)
        {
            return !Regex.Match(uri, @"(http|https|file):(\\|/)*", RegexOptions.None).Success;
        }
        
        public static bool UriToTheWebSolidProject(string uri)
        {
            return !Regex.Match(uri, @"(http|https):(\\|/)*", RegexOptions.None).Success;
        }

        public static bool IsUri(this string path)
        {
            // Unanchored match: a scheme anywhere in the string makes it count as a URI.
            return Regex.Match(path, @"(http|https|file):(\\|/)*", RegexOptions.None).Success;
        }

        public static string ToUri(this string path)
        {
            if (IsUri(path))
                return path;
            return $"file://{path}";
        }
        
        public static string ToACanonicalForm(string uri)
        {
            return Regex.Replace(uri, @"file://", string.Empty);
        }

        /// <summary>
        /// Multi-line debug description of a project item, with the literal "null" for a null item.
        /// </summary>
        public static string ToString2(this amazon.lib.RevisionControl.ProjectItem project)
        {
            if (project == null)
                return "null";
            
            return $"project Id: {project.Id}\n Title: {project.Title}\n FilePath: {project.Reference.FilePath}\n " + 
                   $"IsCloud: {project.IsCloud}\n HasCache: {project.HasCache}\n SmallPreviewLink: {project.SmallPreviewLink}";
        }

        public static void SyncLoadedProject()
        {
            Singleton<ProjectOpener>.Instance.SyncLoadedProject();
        }
        
        /// <summary>
        /// A null reference does nothing. Otherwise the statistic is recorded and the full-cache
        /// load starts with the title and an optional link preset, where null means none.
        /// </summary>
        public static void LoadFullCache(ProjectReference reference, string title, LinkPreset loadLinks = null)
        {
            if (reference == null)
                return;

            Statistics.AddStat(StatActionType.DuplicateToFullCashe);
            var context = new CommonSkipContext();
            Singleton<ProjectOpener>.Instance.LoadFullCache(title, reference, loadLinks);
        }

        public static void LoadFullCache(Project project)
        {
            // Null and local projects are skipped; only cloud projects get a full cache.
            if(project?.IsLocal ?? true)
                return;

            RequestSelectedLoadLinks(project.Params.uuid, (resInfo, loadLinks) =>
            {
                // The preset answer may arrive after the project was disposed, and in that case
                // nothing is loaded.
                if (project.IsDisposed) 
                    return;
                
                var reference = project.GetProjectReference();
                var title = project.Title;
                // The result info is not checked, so a failed preset request gives a null preset
                // and the load starts without one.
                LoadFullCache(reference, title, loadLinks);
            });
        }

        public static void RequestSelectedLoadLinks(string projectUUID, Action<ResultInfo, LinkPreset> answer)
        {
            // The preset guid remembered for this project is read from WorkingFolderDB. With none
            // stored, the answer is Ok with a null preset, given at once and without a request.
            var preset_guid = WorkingFolderDB.ReadFullCacheLinkPreset(projectUUID);
            if (string.IsNullOrEmpty(preset_guid))
            {
                answer(ResultInfo.Ok, null);
                return;
            }

            amazon.lib.RevisionControl.RequestLinkPresets(projectUUID, (resInfo, listPresets) => {
                // A failed request or a missing list is passed on to the caller together with a
                // null preset.
                if (!resInfo.IsOk || listPresets == null)
                {
                    answer(resInfo, null);
                    return;
                }

                LinkPreset selectedPreset = null;
                // The first preset whose guid equals the stored one is chosen. If none matches,
                // the answer carries the request's result with a null preset.
                foreach( var preset in listPresets)
                {
                    if (preset.guid == preset_guid)
                    {
                        selectedPreset = preset;
                        break;
                    }
                }

                answer(resInfo, selectedPreset);
            });
        }
    }
}
