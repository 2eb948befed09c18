/*
 * Converts Sheet4-family objects into the current sheet, viewport and sheet-location types, and
 * helps store a new PDF or DWF sheet as a database document. It also stores and loads viewpoint
 * bodies and imports CAD viewpoints as document parts. GetDocumentPathContentAndSheetData and
 * GetBodyContentAndLocation produce the document, content rows and serialized locations that
 * TryAddSheetToDataBase inserts in one transaction. Viewpoint bodies are saved as a format-1
 * ViewPointLocation that wraps serialized SViewPoint5 bytes. TrySaveToFile may move larger
 * payloads into a hash-named file under the ".view" folder, and loading reads either the inline
 * storage or that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using System.Linq;
using amazon.lib;
using ralveto.db;
using vim;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        #region -- Sheet --

        public sealed partial class Sheet : DocumentPart
        {
            /// <summary>
            /// Body kinds of a sheet: UNKNOWN is 0 and the rest follow as 1, 2 and 3.
            /// TryCreateThumbAndSheetFiles casts a DocumentContentSubType to this enum by its
            /// underlying number, so reordering or inserting members changes what that cast yields.
            /// </summary>
            public enum BodyTypeEnum
            {
                UNKNOWN = 0,
                Tiles,
                PDF,
                DWF
            }

            /// <summary>
            /// These three mappers translate enum values one to one by name. Any value without a
            /// case throws ArgumentOutOfRangeException, which aborts whatever conversion called
            /// them.
            /// </summary>
            internal static Sheet.BodyTypeEnum ToBodyType(Sheet4.BodyTypeEnum body4) { switch (body4) { case Sheet4.BodyTypeEnum.UNKNOWN: return Sheet.BodyTypeEnum.UNKNOWN; case Sheet4.BodyTypeEnum.Tiles: return Sheet.BodyTypeEnum.Tiles; case Sheet4.BodyTypeEnum.PDF: return Sheet.BodyTypeEnum.PDF; case Sheet4.BodyTypeEnum.DWF: return Sheet.BodyTypeEnum.DWF; default: throw new ArgumentOutOfRangeException("body4", body4, null); } }
            internal static SViewPort.CreationType ToCreationType(SViewPort4.CreationType creationType4) { switch (creationType4) { case SViewPort4.CreationType.Unknown: return SViewPort.CreationType.Unknown; case SViewPort4.CreationType.Export: return SViewPort.CreationType.Export; case SViewPort4.CreationType.Manual: return SViewPort.CreationType.Manual; default: throw new ArgumentOutOfRangeException("creationType4", creationType4, null); } }
            internal static SheetLink.SymbolType ToSymbolType(SheetLink4.SymbolType symbolType4) { switch (symbolType4) { case SheetLink4.SymbolType.Callout: return SheetLink.SymbolType.Callout; case SheetLink4.SymbolType.ElevationMarker: return SheetLink.SymbolType.ElevationMarker; case SheetLink4.SymbolType.RectangleArea: return SheetLink.SymbolType.RectangleArea; case SheetLink4.SymbolType.Level: return SheetLink.SymbolType.Level; default: throw new ArgumentOutOfRangeException("symbolType4", symbolType4, null); } }

            /// <summary>
            /// Builds a new SViewPort for each viewport of the sheet held in
            /// context.sheet4.body.sheet. Creation types and each link's symbol go through the
            /// mappers above, while geometry, ranges and phase fields are assigned as they are. One
            /// unmappable enum value throws, and then no list is returned.
            /// </summary>
            internal static List<SViewPort> ToViewPorts(List<SViewPort4> sViewPorts4, ref Sheet.ConversionContext context) { return context.sheet4.body.sheet.viewPorts.Select(x => new SViewPort { creationType = Project.Sheet.ToCreationType(x.creationType), Id = x.Id, cropBox = x.cropBox, cropBoxScale = x.cropBoxScale, detailNumber = x.detailNumber, links = x.links.Select(sheetLink => new SheetLink { sheetNumber = sheetLink.sheetNumber, detailNumber = sheetLink.detailNumber, lines = sheetLink.lines, symbol = Project.Sheet.ToSymbolType(sheetLink.symbol) }).ToList(), viewRange = x.viewRange, farClipping = x.farClipping, ActivePhaseName = x.ActivePhaseName, ActivePhaseFilter = x.ActivePhaseFilter, userViewRange = x.userViewRange, boxMin = x.boxMin, boxMax = x.boxMax }).ToList(); }
            /// <summary>
            /// Builds the SSheet from ssheet4's identity and outline fields. Its viewports and
            /// rel_to_abs transform come from the context's Sheet4 and its Project.
            /// </summary>
            internal static SSheet ToSSheet(SSheet4 ssheet4, ref Sheet.ConversionContext context)
            {
                SceneDesc sceneDesc = context.project4.Prj4_GetSceneDesc(null);
                // The transform is built from the Sheet4's transform and handed to
                // ApplyProjectLocationAsFarOffset before it is stored as rel_to_abs. Keep that
                // call ahead of the object initializer that reads transform_d.
                Transform_d transform_d = new Transform_d(context.sheet4.transform);
                sceneDesc.Data.ApplyProjectLocationAsFarOffset(transform_d, false);
                return new SSheet(null, 0)
                {
                    name = ssheet4.name,
                    number = ssheet4.number,
                    id = ssheet4.id,
                    guid = ssheet4.guid,
                    viewPorts = ToViewPorts(context.sheet4.body.sheet.viewPorts, ref context),
                    desc = ssheet4.desc,
                    outline = ssheet4.outline,
                    titleBlocksExtents = ssheet4.titleBlocksExtents,
                    sceneBindUniqueId = ssheet4.sceneBind,
                    rel_to_abs = transform_d,
                    TempFilePath = ssheet4.TempFilePath,
                    IsChecked = ssheet4.IsChecked
                };
            }

            /// <summary>
            /// Converts a SheetContent4 body into a SheetLocation. The item list is presized to the
            /// source count, and the SSheet is converted only when body4.sheet is present;
            /// otherwise sheet stays null.
            /// </summary>
            internal static SheetLocation ToSheetLocation(SheetContent4 body4, ref Sheet.ConversionContext context)
            {
                SheetLocation sheetLocation = new SheetLocation
                {
                    items = new List<ItemLocation>(body4.location.items.Count),
                    page_num = body4.location.page_num,
                    rotation = body4.location.rotation,
                    sheet = body4.sheet != null ? ToSSheet(body4.sheet, ref context) : null
                };
                for (int i = 0; i < body4.location.items.Count; i++)
                {
                    ItemLocation itemLocation = body4.location.items[i];
                    // Only the file-name part of the resolved local path is kept. If the path
                    // cannot be resolved for this index, file_name becomes null.
                    string fullPath = body4.FullLocalPathByIndex(i, null);
                    // cloud_flags & -3 clears the bit with value 2 and keeps the other bits, so 3
                    // becomes 1 and 6 becomes 4. The nested assignment also writes the cleared
                    // value back into the source item, so body4 is modified as well.
                    ItemLocation item = new ItemLocation
                    {
                        cde_file_id = itemLocation.cde_file_id,
                        cde_provider = itemLocation.cde_provider,
                        file_name = ((fullPath != null) ? Path.GetFileName(fullPath) : null),
                        cloud_flags = (itemLocation.cloud_flags = (itemLocation.cloud_flags & -3))
                    };
                    sheetLocation.items.Add(item);
                }
                return sheetLocation;
            }

            /// <summary>
            /// Carries the Sheet4 being converted and the Project it came from. It is passed by ref
            /// through the converters so that each one reads the same pair.
            /// </summary>
            internal struct ConversionContext
            {
                public Sheet4 sheet4;

                public Project project4;
            }
        }

        #endregion

        #region -- Add Sheet --

        /// <summary>
        /// Small static steps for creating a new sheet document. Their outputs feed one another,
        /// ending in TryAddSheetToDataBase.
        /// </summary>
        private static class AddSheetHelper
        {
            /// <summary>
            /// Resolves the target path for this subtype inside the current revision's branch
            /// folder. It copies the source file there only when no file exists yet, so an existing
            /// target is never overwritten. The directory is ensured first because File.Copy does
            /// not create it.
            /// </summary>
            internal static void CopyIfMissing(SheetContent sheetContent, ContentSubtype contentSubtype, string sourceFileName, ref AddSheetHelper.CopyContext context) { string targetPath = sheetContent.FullLocalPath(contentSubtype, context.projectRev.branch_folder); if (!File.Exists(targetPath)) { Utils.EnsureDirectory(targetPath); File.Copy(sourceFileName, targetPath); } }

            /// <summary>
            /// Holds the ProjectRev whose branch_folder decides where copied files land.
            /// </summary>
            internal struct CopyContext
            {
                public ProjectRev projectRev;
            }
            /// <summary>
            /// The new document gets two separate random GUIDs in "N" form (32 hex digits, no
            /// hyphens): one as the internal uuid and one as external_uuid. The external_uuid later
            /// names the SSheet and keys the documents cache.
            /// </summary>
            public static db.Document GetNewDefaultDocument(int currentProjectRevId)
            {
                return new db.Document
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    external_uuid = Guid.NewGuid().ToString("N"),
                    type = DocumentType.sheet,
                    created_project_revision_id = currentProjectRevId
                };
            }

            /// <summary>
            /// Creates the path content row for the given revision. Its document_id is filled only
            /// after the document is inserted.
            /// </summary>
            public static DocumentContent GetNewDefaultDocumentContent(int currentProjectRevId)
            {
                return new DocumentContent
                {
                    project_revision_id = currentProjectRevId,
                    type = DocumentContentType.path
                };
            }

            /// <summary>
            /// The sheet name is the last element of path, so path must be non-empty or Last
            /// throws. A revision is applied only when it is non-empty; null or "" leaves the
            /// SSheet without one.
            /// </summary>
            public static SSheet GetSSheet(List<string> path, db.Document doc, string revision)
            {
                SSheet ssheet = SSheet.Create(path.Last<string>(), doc.external_uuid);
                if (!string.IsNullOrEmpty(revision))
                {
                    ssheet.SetRevision(revision);
                }
                return ssheet;
            }

            /// <summary>
            /// Reserves empty item slots for the sheet's files: 3 when a meta file exists and 2
            /// otherwise. For example, hasMeta false gives 2 empty ItemLocation entries. fts is set
            /// to true.
            /// </summary>
            public static SheetLocation GetSheetLocation(int pageNumber, int rotation, SSheet ssheet, bool hasMeta)
            {
                return new SheetLocation
                {
                    items = ItemLocation.CreateEmptyList(hasMeta ? 3 : 2),
                    page_num = pageNumber,
                    rotation = rotation,
                    sheet = ssheet,
                    fts = true
                };
            }

            /// <summary>
            /// Creates the body content row tagged with the sheet sub type for the given revision.
            /// </summary>
            public static DocumentContent GetBodyDocumentContent(int currentProjectRevId, DocumentContentSubType subType)
            {
                return new DocumentContent
                {
                    project_revision_id = currentProjectRevId,
                    type = DocumentContentType.body,
                    sub_type = subType
                };
            }

            /// <summary>
            /// False when path is null or empty, when the current revision is the main one, or when
            /// the sub type is neither sheet_pdf nor sheet_dwf. Short-circuiting means project is
            /// only touched after path has passed its checks.
            /// </summary>
            public static bool ValidateCommonArguments(Project project, List<string> path, DocumentContentSubType subType)
            {
                return path != null && path.Count != 0 && !project.CurrentProjectRevIsMain() && (subType == DocumentContentSubType.sheet_pdf || subType == DocumentContentSubType.sheet_dwf);
            }

            /// <summary>
            /// Inserts the document and both content rows in one transaction, then reads them back
            /// to build the Sheet. The sheet is added to the documents cache only when it was
            /// built.
            /// </summary>
            public static Sheet TryAddSheetToDataBase(Project project, db.Document doc, DocumentContent pathContent, byte[] pathContentLocation, DocumentContent bodyContent, byte[] bodyContentLocation)
            {
                Sheet sheet = null;
                project.try_transaction_commit(delegate (SQLiteConnection dbc)
                {
                    // The document is inserted first so that doc.id is assigned before the content
                    // rows reference it through document_id.
                    dbc.Insert(doc, (string)null);
                    pathContent.document_id = doc.id;
                    // Each content row is stored with its own fresh "N"-format GUID and its
                    // serialized location bytes.
                    Project.Insert(dbc, pathContent, Guid.NewGuid().ToString("N"), pathContentLocation);
                    bodyContent.document_id = doc.id;
                    Project.Insert(dbc, bodyContent, Guid.NewGuid().ToString("N"), bodyContentLocation);

                    Responce pathResponce, bodyResponce;
                    // The Sheet is built from the rows as queried back inside the same
                    // transaction, not from the objects passed in.
                    pathResponce = project.queryDocumentContent(doc.id, DocumentContentType.path, null);
                    bodyResponce = project.queryDocumentContent(doc.id, DocumentContentType.body, null);
                    sheet = new Sheet(project, pathResponce, bodyResponce);
                    return ResultInfo.Ok;
                });
                if (sheet != null)
                {
                    project.documentsCacheAdd(doc.external_uuid, sheet,true);
                }
                return sheet;
            }

            /// <summary>
            /// Pairs the body content row for projectRev with the serialized SheetLocation that
            /// becomes its location bytes.
            /// </summary>
            public static void GetBodyContentAndLocation(ProjectRev projectRev, DocumentContentSubType subType, SheetLocation sheetLocation, out DocumentContent bodyContent, out byte[] bodyContentLocation)
            {
                bodyContent = GetBodyDocumentContent(projectRev.id, subType);
                bodyContentLocation = SheetLocation.SerializeToBytes(sheetLocation);
            }

            /// <summary>
            /// Copies the thumbnail, sheet file and optional meta file into the paths derived from
            /// sheetLocation for this revision. Any exception is logged and yields false. Files
            /// copied before the failure stay in place.
            /// </summary>
            public static bool TryCreateThumbAndSheetFiles(Project project, ProjectRev projectRev, DocumentContentSubType subType, SheetLocation sheetLocation, string thumbPath, string sheetPath, string metaPath)
            {
                AddSheetHelper.CopyContext context;
                context.projectRev = projectRev;
                // The meta file is copied only when its path is given and the file exists, whereas
                // the thumbnail and sheet paths are only checked for null.
                bool copyMeta = metaPath != null && File.Exists(metaPath);
                // The cast converts the sub type by its underlying number, so it depends on the
                // numeric values of DocumentContentSubType matching BodyTypeEnum.
                SheetContent sheetContent = new SheetContent(project, (Sheet.BodyTypeEnum) subType);
                sheetContent.setLocation(sheetLocation);
                try
                {
                    if (thumbPath != null)
                    {
                        AddSheetHelper.CopyIfMissing(sheetContent, ContentSubtype.Preview, thumbPath, ref context);
                    }
                    if (sheetPath != null)
                    {
                        AddSheetHelper.CopyIfMissing(sheetContent, ContentSubtype.Sheet, sheetPath, ref context);
                    }
                    if (copyMeta)
                    {
                        AddSheetHelper.CopyIfMissing(sheetContent, ContentSubtype.Meta, metaPath, ref context);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("TryCreateThumbAndSheetFiles", ex);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds all the data for a new sheet except the body row. The document is created
            /// first because GetSSheet takes the SSheet's GUID from doc.external_uuid. The path
            /// list becomes both the serialized PathLocation and the source of the sheet name.
            /// </summary>
            public static void GetDocumentPathContentAndSheetData(List<string> path, string revision, int pageNumber, int rotation, int currentProjectRevId, bool hasMeta, out db.Document doc, out DocumentContent pathContent, out byte[] pathContentLocation, out SheetLocation sheetLocation)
            {
                doc = GetNewDefaultDocument(currentProjectRevId);
                pathContent = GetNewDefaultDocumentContent(currentProjectRevId);
                PathLocation pathLocation;
                pathLocation = new PathLocation
                {
                    items = path
                };
                pathContentLocation = PathLocation.SerializeToBytes(pathLocation);
                SSheet ssheet = GetSSheet(path, doc, revision);
                sheetLocation = GetSheetLocation(pageNumber, rotation, ssheet, hasMeta);
            }
        }

        #endregion

        #region -- Viewpoint --

        /// <summary>
        /// Viewpoint body content whose files live under the ".view" subfolder. Its item list comes
        /// from a deserialized format-1 ViewPointLocation.
        /// </summary>
        public class ViewPointContent : Content
        {
            /// <summary>
            /// Subfolder name for viewpoint files. localPath uses the same literal, so both must
            /// change together.
            /// </summary>
            public const string sub_folder = ".view";

            /// <summary>
            /// Null until a responce carrying a format-1 location is assigned. While it is null,
            /// Pathes returns 0 and every index lookup fails.
            /// </summary>
            private ViewPointLocation location;

            public ViewPointLocation Location
            {
                get
                {
                    return this.location;
                }
            }

            /// <summary>
            /// Returns the item at indx, or logs and returns null when indx is outside 0..count-1.
            /// For example, indx 2 with two items is rejected.
            /// </summary>
            private ItemLocation getPart(int indx)
            {
                int pathCount = this.Pathes();
                ItemLocation result;
                if (indx < 0 || indx >= pathCount)
                {
                    Log.Write("ViewPointContent.getPart : indx {0} not in range [0,{1}]", new object[]
                    {
                        indx,
                        pathCount
                    });
                    result = null;
                }
                else
                {
                    result = this.location.items[indx];
                }
                return result;
            }

            /// <summary>
            /// Counts the items, treating a missing location or item list as zero.
            /// </summary>
            public override int Pathes()
            {
                int result;
                if (this.location == null || this.location.items == null)
                {
                    result = 0;
                }
                else
                {
                    result = this.location.items.Count;
                }
                return result;
            }

            /// <summary>
            /// Prefixes the relative name with ".view" before the base class resolves it, so "123"
            /// becomes ".view/123" under the branch folder. A null name stays null.
            /// </summary>
            protected override string localPath(string path, string branchFolder = null)
            {
                return (path == null) ? null : base.localPath(Path.Combine(".view", path), branchFolder);
            }

            /// <summary>
            /// Null when the index is out of range. Otherwise it is the item's file name placed
            /// under ".view".
            /// </summary>
            public override string LocalPathByIndex(int indx, string branchFolder = null)
            {
                ItemLocation part = this.getPart(indx);
                return (part == null) ? null : this.localPath(part.file_name, branchFolder);
            }

            public override string FullLocalPathByIndex(int indx, string branchFolder = null)
            {
                return base.fullLocalPath(this.LocalPathByIndex(indx, branchFolder));
            }

            public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
            {
                return base.isLocalExist(this.FullLocalPathByIndex(indx, branchFolder));
            }

            public override Stream GetStreamByIndex(int indx, string branchFolder = null)
            {
                return base.getStream(this.FullLocalPathByIndex(indx, branchFolder));
            }

            /// <summary>
            /// The cloud path is the local relative path resolved without a branch folder.
            /// </summary>
            public override string CloudPathByIndex(int indx)
            {
                return this.LocalPathByIndex(indx, null);
            }

            public override ItemLocation GetLocation(int indx)
            {
                return this.getPart(indx);
            }

            /// <summary>
            /// An index counts as empty when it is out of range or its item has no file name.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                ItemLocation location = this.GetLocation(indx);
                return location == null || string.IsNullOrEmpty(location.file_name);
            }

            /// <summary>
            /// Replaces one item and persists the whole serialized location. Out-of-range indexes
            /// return false without touching the database.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                int pathCount = this.Pathes();
                bool result;
                if (indx < 0 || indx >= pathCount)
                {
                    result = false;
                }
                else
                {
                    // The in-memory item is replaced before the transaction runs and stays
                    // replaced even if the commit fails.
                    this.location.items[indx]=location;
                    // The responce getter reserializes location, so the row receives the item list
                    // that includes the new entry.
                    result = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                    {
                        Responce responce = this.responce;
                        // Part content and document content are stored in different tables. The
                        // row is looked up by content_id in the matching one.
                        if (isPart)
                        {
                            DocumentPartContent documentPartContent = dbc.Find<DocumentPartContent>(content_id, null);
                            Project.Update(dbc, documentPartContent, responce.location);
                        }
                        else
                        {
                            DocumentContent documentContent = dbc.Find<DocumentContent>(content_id, null);
                            Project.Update(dbc,documentContent, responce.location);
                        }
                        return ResultInfo.Ok;
                    }).IsOk;
                }
                return result;
            }

            /// <summary>
            /// Compares this location with serialized bytes. Null bytes are compared as a null
            /// location, and bytes that fail to deserialize are logged and count as not equal.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                ViewPointLocation viewPointLocation = null;
                if (otherLocation != null)
                {
                    try
                    {
                        viewPointLocation = ViewPointLocation.Deserialize(otherLocation);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                }
                return ViewPointLocation.IsLocalEquals(this.location, viewPointLocation);
            }

            /// <summary>
            /// The total comes from the location's own FilesSize, and is 0 when no location is
            /// loaded.
            /// </summary>
            public override long FilesSize
            {
                get
                {
                    return (this.location == null) ? 0L : this.location.FilesSize;
                }
            }

            /// <summary>
            /// Each read reserializes the current location into the base responce. Edits to
            /// location are therefore reflected in what gets saved, but only while location is
            /// non-null.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    Responce result = base.responce;
                    if (this.location != null)
                    {
                        result.location = ViewPointLocation.SerializeToBytes(this.location);
                    }
                    return result;
                }
                // The base responce is always stored. The location is replaced only when the new
                // bytes deserialize to format 1; null bytes or another format keep the previous
                // location.
                set
                {
                    base.responce = value;
                    if (value.location != null)
                    {
                        ViewPointLocation viewPointLocation = ViewPointLocation.Deserialize(value.location);
                        if (viewPointLocation.format == 1)
                        {
                            this.location = viewPointLocation;
                        }
                    }
                }
            }

            /// <summary>
            /// For payloads over 512 bytes, this may move the inline storage into a file under
            /// ".view" and return a location that only points to it. If the bytes stay inline or
            /// anything throws, the input bytes are returned unchanged. For example, a 400-byte
            /// location is returned as it is.
            /// </summary>
            public static byte[] TrySaveToFile(Project project, byte[] location)
            {
                byte[] result = location;
                try
                {
                    if (location.Length > 512)
                    {
                        bool saveToFile = true;
                        // The file is skipped only when the runtime is neither Unknown nor Unity,
                        // the project is not local and a local storage path is configured. In
                        // every other case a large payload is written to a file.
                        if (HostApp.runtime != HostApp.Runtime.Unknown && HostApp.runtime != HostApp.Runtime.Unity)
                        {
                            if (!project.IsLocal && project.Params.GetLocalStoragePath() != null)
                            {
                                saveToFile = false;
                            }
                        }
                        if (saveToFile)
                        {
                            ViewPointLocation viewPointLocation = ViewPointLocation.Deserialize(location);
                            // The file name is the decimal text of Hash.Long over the storage
                            // bytes, which is the same value recorded in the item's hash.
                            string name = Hash.Long(viewPointLocation.storage, 0UL).ToString();
                            // The location is rebuilt with exactly one item describing the file,
                            // with its size and hash and cloud_flags set to 1.
                            viewPointLocation.items = new List<ItemLocation>(1);
                            ItemLocation part = new ItemLocation
                            {
                                file_name = name,
                                cloud_flags = 1,
                                size = viewPointLocation.storage.Length,
                                hash = Hash.Long(viewPointLocation.storage, 0UL)
                            };
                            viewPointLocation.items.Add(part);
                            // A temporary content is created only to resolve the file path for
                            // index 0 in the current branch folder. File.WriteAllBytes overwrites
                            // any file already at that path.
                            ViewPointContent viewPointContent = new ViewPointContent(project);
                            viewPointContent.location = viewPointLocation;
                            string filePath = viewPointContent.FullLocalPathByIndex(0, project.currentProjectRev.branch_folder);
                            Utils.EnsureDirectory(filePath);
                            File.WriteAllBytes(filePath, viewPointLocation.storage);
                            // Storage is cleared so that the returned bytes hold only the file
                            // reference. Readers then have to load the file at index 0.
                            viewPointLocation.storage = null;
                            result = ViewPointLocation.SerializeToBytes(viewPointLocation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and result still holds the original bytes.
                    Log.Write(ex.ToString());
                }
                return result;
            }

            /// <summary>
            /// Assigning through the responce property also loads location when the bytes are
            /// format 1.
            /// </summary>
            public ViewPointContent(Project project, Responce responce)
                : this(project)
            {
                this.responce = responce;
            }

            public ViewPointContent(Project project)
                : base(project)
            {
            }
        }

        /// <summary>
        /// A document part whose body is a ViewPointContent. It supports saving, reloading after
        /// sync and reading the SViewPoint5 payload, but it does not support revision selection or
        /// restore.
        /// </summary>
        public class ViewPoint : DocumentPart
        {
            /// <summary>
            /// Description key under which CadViewpointsAdder records a view's item position in the
            /// path location.
            /// </summary>
            public const string ViewOrderDescKEY = "ViewOrder";

            /// <summary>
            /// Hides the base body with a typed ViewPointContent. It stays null when the
            /// two-argument constructor is used.
            /// </summary>
            public new ViewPointContent body { get; protected set; }

            public override IContent Body
            {
                get { return body; }
            }

            /// <summary>
            /// Refuses to save on the main revision. Otherwise it saves changed base fields inside
            /// one transaction and reports whether that transaction succeeded.
            /// </summary>
            public override bool SaveChanges()
            {
                DocumentChange.Field changed = DocumentChange.Field.None;
                if (project.CurrentProjectRevIsMain()) return false;
                var res = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                {
                    if (base.IsChanged())
                    {
                        if (!base.SaveChanges()) return new ResultInfo(Result.SQLError, null, null);
                    }
                    return ResultInfo.Ok;
                });
                if (changed != DocumentChange.Field.None)
                    project.documentsCacheChange(UUID, this, changed, true);
                return res.IsOk;
            }

            /// <summary>
            /// Saves base changes plus a new body built from sViewPoint5 in one transaction. On the
            /// main revision it returns WrongParameters without opening a transaction.
            /// </summary>
            public ResultInfo SaveChanges(SViewPoint5 sViewPoint5)
            {
                DocumentChange.Field changed;
                if (project.CurrentProjectRevIsMain()) return new ResultInfo(Result.WrongParameters, null, null);
                changed = DocumentChange.Field.None;
                ResultInfo res = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                {
                    if (base.IsChanged())
                    {
                        if (!base.SaveChanges()) return new ResultInfo(Result.SQLError, null, null);
                    }

                    // The SViewPoint5 bytes are wrapped as format 1, the only format the
                    // ViewPointContent setter accepts. TrySaveToFile may then replace the inline
                    // bytes with a file reference.
                    byte[] vp = vim.ViewPointLocation.SerializeToBytes(new vim.ViewPointLocation { format = 1, storage = vim.SViewPoint5.SerializeToBytes(sViewPoint5) });
                    vp = ViewPointContent.TrySaveToFile(project, vp);

                    // The body responce is copied, given the new location and written to the part
                    // or document content table. The in-memory body is updated only after that
                    // write succeeds.
                    Responce rBody = body_responce;
                    rBody.location = vp;
                    if (IsPart)
                    {
                        if (saveChangesDocumentPartContent(DocumentContentType.body, rBody) == null) return new ResultInfo(Result.SQLError, null, null);
                    }
                    else
                    {
                        if (saveChangesDocumentContent(DocumentContentType.body, rBody) == null) return new ResultInfo(Result.SQLError, null, null);
                    }

                    // changed is set only on the success path. The cache notification after the
                    // transaction therefore fires only when the body was written.
                    changed = DocumentChange.Field.Body;
                    body_responce = rBody;

                    return ResultInfo.Ok;
                });
                if (changed != DocumentChange.Field.None)
                {
                    project.documentsCacheChange(UUID, this, changed, true);
                }
                return res;
            }

            /// <summary>
            /// Adds the body's revision id to the base list when a body exists.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                List<int> result = base.getContentRevisionIds();
                if (Body != null)
                {
                    result.Add(Body.revision_id);
                }
                return result;
            }

            /// <summary>
            /// Revision selection is not offered for viewpoints: this always returns null, and
            /// RestoreRevision always returns false.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return null;
            }

            public override bool RestoreRevision(ProjectRev revision)
            {
                return false;
            }

            /// <summary>
            /// Reloads the path and body rows after a sync and compares their bytes with what is
            /// held in memory. Path and body changes are collected into one flag set and reported
            /// to the cache once. For example, if both differ, the cache gets Path | Body.
            /// </summary>
            public override void UpdateAfterSynk()
            {
                project.try_transaction_rollback(delegate (SQLiteConnection dbc)
                {
                    // The rows are queried by part_id for parts and by document id otherwise, in
                    // the same way for both path and body.
                    Responce rPath = null;
                    if (IsPart)
                        rPath = project.queryDocumentPartContent(part_id, DocumentContentType.path, null);
                    else
                        rPath = project.queryDocumentContent(id, DocumentContentType.path, null);

                    // A missing path row or path location means the viewpoint no longer exists, so
                    // it is dropped from the cache and no further comparison is done.
                    if (rPath == null || rPath.location == null)
                    {
                        project.documentsCacheRemove(external_uuid, this, true);
                        return ResultInfo.Ok;
                    }
                    DocumentChange.Field changed = DocumentChange.Field.None;
                    // Byte-wise comparison of location blobs. Only a real difference replaces
                    // responce and sets the Path flag.
                    if (!Utils.IsEquals(rPath.location, responce.location))
                    {
                        changed |= DocumentChange.Field.Path;
                        responce.isPart = this.IsPart;
                        responce = rPath;
                    }

                    Responce rBody = null;
                    if (IsPart)
                        rBody = project.queryDocumentPartContent(part_id, DocumentContentType.body, null);
                    else
                        rBody = project.queryDocumentContent(id, DocumentContentType.body, null);

                    // A missing body row leaves the current body untouched and adds no flag.
                    if (rBody != null)
                    {
                        if (!Utils.IsEquals(rBody.location, body_responce.location))
                        {
                            changed |= DocumentChange.Field.Body;
                            body_responce = rBody;
                        }
                    }
                    if (changed != DocumentChange.Field.None)
                        project.documentsCacheChange(UUID, this, changed, true);

                    return ResultInfo.Ok;
                });
            }

            /// <summary>
            /// Only the body's files count, and the size is 0 without a body.
            /// </summary>
            public override long FilesSize
            {
                get
                {
                    long result = (long)0;
                    result += ((body != null) ? body.FilesSize : (long)0);
                    return result;
                }
            }

            /// <summary>
            /// Reads and writes go straight through to body.responce, so body must be set. Writing
            /// it also reloads the body location through the ViewPointContent setter.
            /// </summary>
            public Responce body_responce
            {
                get
                {
                    return body.responce;
                }
                set
                {
                    body.responce = value;
                }
            }

            /// <summary>
            /// The only constructor that creates a body. The other two leave body null, so
            /// LoadRawData5 returns null for them.
            /// </summary>
            public ViewPoint(Project project, Responce responce, Responce responce_body)
                : this(project)
            {
                this.responce = responce;
                body = new ViewPointContent(project, responce_body);
            }

            public ViewPoint(Project project, Responce responce)
                : this(project)
            {
                this.responce = responce;
            }

            public ViewPoint(Project project)
                : base(project)
            {
            }

            /// <summary>
            /// Returns the SViewPoint5 from the inline storage, or else from the file at index 0
            /// resolved without a branch folder. A missing body gives null, and any read or parse
            /// error is logged and also gives null.
            /// </summary>
            public SViewPoint5 LoadRawData5()
            {
                SViewPoint5 result = null;
                if (body == null) return result;

                try
                {
                    // If body.Location is null, this throws, and the catch below turns that into a
                    // null result.
                    byte[] storage = body.Location.storage;
                    if (storage == null)
                    {
                        var path = body.FullLocalPathByIndex(0, null);
                        storage = File.ReadAllBytes(path);
                    }
                    if (storage != null)
                        result = SViewPoint5.Deserialize(storage);
                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                }

                return result;
            }

            // Download body and parse as SViewPoint5

            public async System.Threading.Tasks.Task<(ResultInfo result, SViewPoint5 vp)> LoadRawData5Async(Func<IContent, int, System.Threading.Tasks.Task<ResultInfo>> download)
            {
                // Unlike LoadRawData5, this reports every failure as a ResultInfo: an empty body
                // gives UnexpectedError, a download failure is passed back unchanged, a file read
                // failure gives IOError and a parse failure gives UnexpectedError.
                if (body?.Location == null) return (new ResultInfo(Result.UnexpectedError, "Body is empty", null), null);

                byte[] storage = body.Location.storage;
                if (storage == null)
                {
                    // download is called only when the storage is not inline and the file for
                    // index 0 is missing locally. The file is then read whether or not a download
                    // happened.
                    if (!body.IsLocalExistByIndex(0)) //try download
                    {
                        var resDownload = await download.Invoke(body, 0);
                        if (!resDownload.IsOk) return (resDownload, null);
                    }
                    try
                    {
                        var path = body.FullLocalPathByIndex(0);
                        storage = File.ReadAllBytes(path);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.ToString());
                        return (new ResultInfo(Result.IOError, exc.Message, exc), null);
                    }
                }

                try
                {
                    var body5 = SViewPoint5.Deserialize(storage);
                    return (ResultInfo.Ok, body5);
                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    return (new ResultInfo(Result.UnexpectedError, exc.Message, exc), null);
                }
            }
        }

        private partial class CadViewpointsAdder
        {
            /// <summary>
            /// The project, its current revision id and its current CAD document id are captured
            /// once at construction. Every Process call on this instance uses those values.
            /// </summary>
            private readonly Project prj;
            private readonly int currentPrjRevisionId;
            private readonly int currentCadDocumentId;

            /// <summary>
            /// Existing view-part path rows keyed by part_external_uuid. The map is built once in
            /// the constructor and is not updated by Process.
            /// </summary>
            private readonly Dictionary<string, Responce> partsPathResponces;

            /// <summary>
            /// Builds a dictionary from items, where a later item with the same key overwrites an
            /// earlier one. For example, two items with key "a" leave only the second.
            /// </summary>
            private static Dictionary<TKey, TValue> ConvertToDictionary<TKey, TValue>(IEnumerable<TValue> items, Func<TValue, TKey> keyFunc)
            {
                var res = new Dictionary<TKey, TValue>();
                foreach (var item in items)
                {
                    var key = keyFunc.Invoke(item);
                    res[key] = item;
                }
                return res;
            }

            /// <summary>
            /// Snapshot of the project state that Process relies on: revision id, current document
            /// id and the existing view parts.
            /// </summary>
            public CadViewpointsAdder(Project prj)
            {
                this.prj = prj;
                this.currentPrjRevisionId = prj.currentProjectRev.id;
                this.currentCadDocumentId = prj.data.CurrentDocumentId;
                this.partsPathResponces = ConvertToDictionary(
                        prj.queryDocumentParts(DocumentPartType.view, DocumentContentType.path, null),
                        item => item.part_external_uuid);
            }

            /// <summary>
            /// Inside one transaction, this finds or creates the view part for view.guid under the
            /// current CAD document. It then inserts a new path row and a new body row for the
            /// current revision. A null view, an empty guid or an empty path makes the delegate
            /// return UnexpectedError before anything is inserted.
            /// </summary>
            public void Process(List<string> path, SViewPoint5Import view)
            {
                prj.try_transaction_commit(dbc =>
                {
                    var res = new ResultInfo(Result.UnexpectedError, null, null);
                    if (view == null || string.IsNullOrEmpty(view.guid)) return res;
                    if (path == null || path.Count == 0) return res;

                    int partId;
                    Responce responce_path;
                    partsPathResponces.TryGetValue(view.guid, out responce_path);

                    // An existing part is reused only when its row belongs to the current CAD
                    // document. For example, a guid already used under another document gets a new
                    // part row.
                    if (responce_path != null && responce_path.id == currentCadDocumentId)
                    {
                        partId = responce_path.part_id;
                    }
                    else
                    {
                        var part = new db.DocumentPart
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            external_uuid = view.guid,
                            type = DocumentPartType.view,
                            document_id = currentCadDocumentId,
                            created_project_revision_id = currentPrjRevisionId
                        };
                        dbc.Insert(part, (string)null);
                        partId = part.id;
                    }

                    // A readable existing path location is kept as it is, so the path argument and
                    // item position are then not used. Unreadable bytes are logged and replaced.
                    PathLocation vplLocation = null;
                    if (responce_path != null && responce_path.location != null)
                    {
                        try
                        {
                            vplLocation = PathLocation.Deserialize(responce_path.location);
                        }
                        catch (Exception)
                        {
                            Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
                        }
                    }

                    // A fresh path location stores the given path and records view.itemPosition
                    // under the ViewOrder key.
                    if (vplLocation == null)
                    {
                        var pathLocationDesc = new ObjectDescripData
                        {
                            descriptions = new List<EntryStringString>()
                        };
                        pathLocationDesc.descriptions.Add(new EntryStringString { key = ViewPoint.ViewOrderDescKEY, value = view.itemPosition.ToString() });
                        vplLocation = new PathLocation
                        {
                            items = path,
                            desc = pathLocationDesc
                        };
                    }

                    // A new path row is inserted for this revision even when the part already
                    // existed. Earlier revisions keep their own rows.
                    var up = new DocumentPartContent
                    {
                        document_part_id = partId,
                        project_revision_id = currentPrjRevisionId,
                        type = DocumentContentType.path
                    };

                    Project.Insert(dbc, up, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(vplLocation));

                    var vp = new DocumentPartContent
                    {
                        document_part_id = partId,
                        project_revision_id = currentPrjRevisionId,
                        type = DocumentContentType.body
                    };

                    // The body is stored like ViewPoint.SaveChanges stores it: SViewPoint5 bytes
                    // wrapped as format 1, possibly moved to a file by TrySaveToFile.
                    var byteStorage = ViewPointLocation.SerializeToBytes(new ViewPointLocation { format = 1, storage = SViewPoint5.SerializeToBytes(view) });
                    byteStorage = ViewPointContent.TrySaveToFile(prj, byteStorage);
                    Project.Insert(dbc, vp, Guid.NewGuid().ToString("N"), byteStorage);

                    return ResultInfo.Ok;
                });
            }

            private partial class ViewpointData
            {
                public List<string> Path { get; private set; }
                public string Name { get; private set; }
            }
        }

        #endregion
    }
}
