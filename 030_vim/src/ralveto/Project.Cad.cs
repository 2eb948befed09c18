/*
 * Moves the files of imported contents from one branch folder to another, and defines the
 * file-backed content and CAD document types that the project uses. MoveContentFiles walks each
 * path index of every content in move_contents and builds the source and destination paths with
 * the content's own FullLocalPathByIndex. It moves files that are missing at the destination,
 * counts results for sheet contents, stops at the first error, and deletes the source branch
 * folder only when the whole move succeeded. CadContent holds a deserialized location list and
 * keeps it in step with the location bytes of its responce. Cad owns the property, user_property,
 * body and link contents. It reads and writes its unit/transform record in the Props5 attribute
 * database under an id hashed from its UUID, and keeps its import-local record in the ImportLocal
 * table keyed by document_id, where the row with document_id 0 is read and cleared by the Tmp
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using amazon.lib;

using vim;
using SQLite;

using VimedRPath = System.String;
using VimedFPath = System.String;
using ralveto.db;

namespace ralveto
{

    public partial class Project : IDisposable
    {
        protected partial class MoveImportToViewerLogic
        {
            /// <summary>
            /// Returns Ok without touching the disk when both revisions use the same branch folder.
            /// Otherwise it returns UnexpectedError when a path can't be built or a file is found
            /// in neither folder, and IOError when a move throws. The first error ends both loops,
            /// and the later folder delete is then skipped.
            /// </summary>
            private ResultInfo MoveContentFiles()
            {
                var result = ResultInfo.Ok;

                var branchFolderFrom = fromRevision.branch_folder;
                var branchFolderTo = toRevision.branch_folder;
                if (string.Equals(branchFolderFrom, branchFolderTo))
                    return result;

                // Counters for the summary log, keyed by content type and path index. Only sheet
                // contents are ever stored here; see the write-back at the end of the index loop.
                var log = new Dictionary<string, contentNumInfo>();
                using (var lsw = new Utils.LogStopwatch("move contents", null, true, false, 10))
                {
                    // move_num_pathes counts the paths of all contents, while move_num_pathes2 and
                    // move_num_sheets count only sheet contents; only the sheet totals are logged.
                    int move_num_pathes = 0, move_num_pathes2 = 0, move_num_sheets = 0;
                    foreach (var content in move_contents)
                    {
                        var num_pathes = content.Pathes();
                        move_num_pathes += num_pathes;
                        contentNumInfo info;
                        // This is an exact type comparison, so a subclass of SheetContent is not
                        // treated as a sheet and gets numeric keys.
                        var isSheet = content.GetType() == typeof(SheetContent);
                        if (isSheet) { ++move_num_sheets; move_num_pathes2 += num_pathes; }
                        var contentTypeName = content.GetType().Name;
                        Log.Write(Utils.GlobalConfig.LogFlag.Content, string.Format("moveImportToViewer: move content '{0}' [{1} pathes]", content, num_pathes));
                        for (int li = 0; li < num_pathes; li++)
                        {
                            // For sheets the index is cast to ContentSubtype, so the key carries
                            // the enum member's name. For other contents the key carries the
                            // number itself, e.g. index 2 of a CadContent gives "CadContent.2".
                            var key = isSheet
                                    ? contentTypeName + "." + (ContentSubtype)li
                                    : contentTypeName + "." + li;

                            // For a key not seen yet, TryGetValue leaves info at its default, so
                            // counting for that key starts from zero.
                            log.TryGetValue(key, out info);

                            // Empty slots and CDE links have no local file to move, so they are
                            // counted as skipped and their paths are never built.
                            if (content.IsEmpty(li))
                            {
                                ++info.skipped_empty;
                            }
                            else if (content.IsCDELinkByIndex(li))
                            {
                                ++info.skipped_cde;
                            }
                            else
                            {
                                // Source and destination differ only by the branch folder passed
                                // for the same index.
                                var fromLocPath = content.FullLocalPathByIndex(li, branchFolderFrom);
                                if (string.IsNullOrEmpty(fromLocPath))
                                {
                                    Log.Write("moveImportToViewer : from localPath == null");
                                    result = new ResultInfo(Result.UnexpectedError);
                                    // This break leaves only the index loop. The IsOk check after
                                    // that loop then leaves the content loop.
                                    break;
                                }
                                var toLocPath = content.FullLocalPathByIndex(li, branchFolderTo);
                                if (string.IsNullOrEmpty(toLocPath))
                                {
                                    Log.Write("moveImportToViewer : to localPath == null");
                                    result = new ResultInfo(Result.UnexpectedError);
                                    break;
                                }
                                var pathFrom = project.toRelPath(fromLocPath);
                                // There are four cases. Source and destination both missing is an
                                // error. Source missing but destination present counts as
                                // existing. Source present and destination missing is moved. Both
                                // present counts as existing.
                                if (!File.Exists(fromLocPath))
                                {
                                    if (!File.Exists(toLocPath))
                                    {
                                        Log.Write(string.Format("moveImportToViewer : [{0}] : can't find file : '{1}'", content, pathFrom));
                                        result = new ResultInfo(Result.UnexpectedError);
                                        break;
                                    }

                                    ++info.exists;
                                }
                                else
                                {
                                    Log.Write(Utils.GlobalConfig.LogFlag.Content, string.Format("  {0} : '\\{1}'", li, pathFrom));
                                    try
                                    {
                                        // An existing destination is never overwritten. The source
                                        // copy stays where it is and goes away only when the
                                        // source branch folder is deleted after a fully successful
                                        // move.
                                        if (!File.Exists(toLocPath))
                                        {
                                            Utils.TryMove(fromLocPath, toLocPath, project.Prj4_FolderPath() + @"\");

                                            ++info.moved;
                                        }
                                        else
                                            ++info.exists;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception from the move becomes an IOError that
                                        // carries the exception, and it stops the loop like the
                                        // other errors.
                                        Log.Write(ex.ToString());
                                        result = new ResultInfo(Result.IOError, null, ex);
                                        break;
                                    }
                                }
                            }

                            // Counts are stored back under the key only for sheets, so the counts
                            // for non-sheet contents are dropped after each index.
                            if (isSheet)
                                log[key] = info;
                        }

                        // Stops at the first content whose paths produced an error, so contents
                        // after it are not moved.
                        if (!result.IsOk)
                        {
                            break;
                        }
                    }
                    Log.Write(String.Format("total sheet contents: {0}, contents_pathes: {1}", move_num_sheets, move_num_pathes2));
                    foreach(var kvp in log)
                    {
                        // Entries whose four counters are all zero are left out of the summary.
                        if(kvp.Value.exists+kvp.Value.moved+kvp.Value.skipped_empty+kvp.Value.skipped_cde == 0)
                        {
                            continue;
                        }
                        Log.Write(string.Format("  '{0}' : {1}", kvp.Key, kvp.Value));
                    }
                }

                // The old branch folder is deleted recursively only when the move succeeded, so
                // files that were not moved are kept. Errors from the delete are only
                // logged, so the move result is not changed.
                try
                {
                    // The branch folder is a path relative to the project folder returned by
                    // Prj4_FolderPath.
                    var folderPath = Path.Combine(project.Prj4_FolderPath(), branchFolderFrom);
                    if (result.IsOk && Directory.Exists(folderPath))
                        Directory.Delete(folderPath, true);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("ERROR deleting branch folder : [{0}]", ex));
                }

                return result;
            }
        }

        #region Content

        /// <summary>
        /// Content whose paths come from a VimedsLocation list. Each path index maps to one
        /// ItemLocation, and that entry's file_name gives the relative path under an optional
        /// branch folder.
        /// </summary>
        public class CadContent : Content
        {
            /// <summary>
            /// Filled by the responce setter from the serialized location bytes. While it is null,
            /// the content has zero paths.
            /// </summary>
            private VimedsLocation location;
            /// <summary>
            /// Returns null for an index out of range. Otherwise it builds the relative path from
            /// the entry's file_name and the branch folder through localPath.
            /// </summary>
            public override VimedRPath LocalPathByIndex(int indx, VimedRPath branchFolder = null)
            {
                var loc = GetLocation(indx);
                if (loc == null)
                    return null;
                return localPath(loc.file_name, branchFolder);
            }
            /// <summary>
            /// The full path is derived from the relative path, so it inherits the null result for
            /// a bad index.
            /// </summary>
            public override VimedFPath FullLocalPathByIndex(int indx, VimedRPath branchFolder = null)
            {
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }
            public override bool IsLocalExistByIndex(int indx, VimedRPath branchFolder = null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }
            /// <summary>
            /// The cloud path is the same relative path built without any branch folder.
            /// </summary>
            public override string CloudPathByIndex(int indx)
            {
                return LocalPathByIndex(indx, null);
            }
            public override System.IO.Stream GetStreamByIndex(int indx, VimedRPath branchFolder = null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }
            /// <summary>
            /// Path indexes run from 0 to Pathes()-1. Every index-based member here is bounded by
            /// this count.
            /// </summary>
            public override int Pathes()
            {
                return location != null ? location.list.Count : 0;
            }
            /// <summary>
            /// Negative or too-large indexes give null rather than an exception. For example, with
            /// 3 entries, index 3 returns null.
            /// </summary>
            public override vim.ItemLocation GetLocation(int indx)
            {
                var pc = Pathes();
                if (indx < 0 || !(indx < pc))
                    return null;
                return location.list[indx];
            }

            /// <summary>
            /// An index out of range counts as empty, as does an entry with no file_name, so
            /// callers can skip it without a bounds check.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                var li = GetLocation(indx);
                return (li == null) ? true : string.IsNullOrEmpty(li.file_name);
            }
            /// <summary>
            /// Replaces one entry in the list, then saves the whole serialized location to the
            /// DocumentContent row of content_id in a committed transaction. Returns false for a
            /// bad index or when the transaction result is not Ok.
            /// </summary>
            public override bool UpdateLocation(int indx, vim.ItemLocation location)
            {
                var indxCount = Pathes();
                if (indx < 0 || indx >= indxCount)
                    return false;
                var before_name = this.location.list[indx].file_name;
                this.location.list[indx] = location;
                // type is set only inside the transaction delegate, so SIZE is the value logged
                // when the delegate does not reach that assignment.
                ralveto.db.DocumentContentType type = DocumentContentType.SIZE;
                var result = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                {
                    // The responce getter serializes the current list, which already holds the new
                    // entry, so the row gets the updated location bytes.
                    var dbr = responce;
                    var dr = dbc.Find<DocumentContent>(content_id, null);
                    type = dr.type;
                    Project.Update(dbc, dr, dbr.location);
                    return ResultInfo.Ok;
                });
                Log.Write(string.Format("DocContent.UpdateLoc '{0}':'{1}' {2}", type, indx, before_name));
                Log.Write(string.Format("                     '{0}' [{1}]", location.file_name, result));
                return result.res == Result.Ok;
            }
            /// <summary>
            /// Null input is compared as a null location. Bytes that fail to deserialize are logged
            /// and give false, not an exception.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                VimedsLocation other = null;
                if (otherLocation != null)
                    try
                    {
                        other = VimedsLocation.Deserialize(otherLocation);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                return VimedsLocation.IsLocalEquals(location, other);
            }
            public override long FilesSize
            {
                get { return (location != null) ? location.FilesSize : 0; }
            }

            #region Disallow

            /// <summary>
            /// The getter takes the base responce and, when a location is loaded, puts the
            /// serialized current list into its location bytes. The result therefore reflects any
            /// later UpdateLocation changes.
            /// </summary>
            public override ralveto.db.Responce responce
            {
                get
                {
                    ralveto.db.Responce dr = base.responce;
                    if (location != null)
                    {
                        dr.location = VimedsLocation.SerializeToBytes(location);
                    }
                    return dr;
                }
                // A responce with null location bytes keeps the location already loaded, so only
                // non-null bytes replace the list.
                set
                {
                    base.responce = value;
                    if (value.location != null)
                    {
                        location = VimedsLocation.Deserialize(value.location);
                    }
                }
            }
            /// <summary>
            /// The responce is assigned through the property setter so that the location list is
            /// deserialized during construction.
            /// </summary>
            public CadContent(Project project, ralveto.db.Responce responce)
                : this(project)
            { this.responce = responce; }

            public CadContent(Project project) : base(project)
            {
            }
            #endregion
        }
        #endregion

        public partial class Cad : Document
        {
            /// <summary>
            /// Content id of the link record. It is read and written only through link_responce.
            /// </summary>
            int link_id;
            /// <summary>
            /// Last unit transform read by TryGetTransformData. TryReadUnitTransform fills it
            /// through its out parameter.
            /// </summary>
            private vim.UnitTransform unitTransform;


            #region Touchstone

            [Obsolete("Always null in v5. Use `property` instead")]
            public CadContent body { get; private set; }

            #endregion

            public vim.ImportLocalLocation import_local { get; private set; }
            public CadContent property { get; private set; }
            public CadContent user_property { get; private set; }
            public vim.LinkLocation link { get; private set; }
            public vim.Transform_d matrix_d { get; private set; }
            public vim.Transform_d user_matrix_d { get; private set; }

            /// <summary>
            /// Both branches compose the same two matrices with RelToAbs and differ only in
            /// argument order: user_matrix_d comes first when bUserIsMaster is set, and matrix_d
            /// comes first otherwise.
            /// </summary>
            public vim.Transform_d CombinedMatrix => bUserIsMaster ? vim.Transform_d.RelToAbs(user_matrix_d, matrix_d) : vim.Transform_d.RelToAbs(matrix_d, user_matrix_d);

            /// <summary>
            /// Resets both the CAD and user matrices to identity, so CombinedMatrix starts as the
            /// identity as well.
            /// </summary>
            public void InitMatrices()
            {
                user_matrix_d = matrix_d = vim.Transform_d.CreateIdentity();
            }

            /// <summary>
            /// Holds the scale written by the last UpdateUserMatrix or TryGetTransformData call.
            /// </summary>
            public double UnitScale => unitScale;
            /// <summary>
            /// Caches the CAD matrix taken from the given transform and returns it. The user matrix
            /// is left unchanged.
            /// </summary>
            public vim.Transform_d UpdateCadMatrix(vim.UnitTransform unitTransform)
            {
                return matrix_d = unitTransform.GetCadMatrix();
            }
            /// <summary>
            /// Besides caching the user matrix, this refreshes unitScale through the out argument,
            /// which updates UnitScale.
            /// </summary>
            public vim.Transform_d UpdateUserMatrix(vim.UnitTransform unitTransform)
            {
                return user_matrix_d = unitTransform.GetUserMatrix(out unitScale, false);
            }

            [Obsolete("Always null in v5. Use `property` instead")]
            public override IContent Body { get { return body; } }


            public int LinkId { get { return link_id; } }


            /// <summary>
            /// A Cad with no property content, or with an empty first property path, counts as
            /// empty. The import-only loaders check this before opening the database.
            /// </summary>
            public bool IsEmpty { get { return this.property?.IsEmpty(0) ?? true; } }


            /// <summary>
            /// Vim's Document entity's uuid is 32 digit hex number, e.g. "59CF616F7CBC426EBFEBB982E6CD8731"
            /// </summary>
            /// <param name="cadUuid">Vim Document's uuid</param>
            public static ulong GetEvvirelId(string cadUuid)
            {
                // The "N" format accepts only 32 hex digits with no hyphens or braces, and throws
                // FormatException for anything else. The parsed Guid is then hashed by
                // vim.Hash.Long with a second argument of 0.
                var guid = System.Guid.ParseExact(cadUuid, "N");

                return vim.Hash.Long(guid, 0);
            }
            
            #region Remove

            /// <summary>
            /// Adds the revision ids of whichever of property, user_property and body are present
            /// to the ids collected by the base class.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                var ids = base.getContentRevisionIds();
                if (property != null)
                    ids.Add(property.revision_id);
                if (user_property != null)
                    ids.Add(user_property.revision_id);
                if (body != null)
                    ids.Add(body.revision_id);
                return ids;
            }

            #endregion

            #region Version

            /// <summary>
            /// For Cad documents, selecting a revision returns null and restoring one returns
            /// false, whatever revision is passed.
            /// </summary>
            public override IDocument SelectRevision(ralveto.db.ProjectRev revision)
            {
                return null;
            }
            public override bool RestoreRevision(ralveto.db.ProjectRev revision)
            {
                return false;
            }
            #endregion

            #region Size

            /// <summary>
            /// Sums the file sizes of the three contents, and a missing content adds 0.
            /// </summary>
            public override long FilesSize
            {
                get
                {
                    long ss = 0;
                    ss += this.property?.FilesSize ?? 0;
                    ss += this.user_property?.FilesSize ?? 0;
                    ss += this.body?.FilesSize ?? 0;
                    return ss;
                }
            }

            #endregion
            #region Responce

            /// <summary>
            /// Setting null drops the property content. A non-null value creates the content on
            /// first use and then loads the value into it.
            /// </summary>
            public ralveto.db.Responce property_responce
            {
                get { return this.property?.responce; }
                set
                {
                    if (value == null)
                    {
                        this.property = null;
                        return;
                    }
                    // These are two statements on one line. The responce assignment runs every
                    // time, not just when the content is newly created.
                    if (this.property == null) this.property = new CadContent(project); this.property.responce = value;
                }
            }

            /// <summary>
            /// Follows the same pattern as property_responce: null clears the content, and any
            /// other value creates it if needed and loads it.
            /// </summary>
            public ralveto.db.Responce user_property_responce
            {
                get { return this.user_property?.responce; }
                set
                {
                    if (value == null)
                    {
                        this.user_property = null;
                        return;
                    }
                    if (this.user_property == null) this.user_property = new CadContent(project); this.user_property.responce = value;
                }
            }


            /// <summary>
            /// Follows the same pattern for the obsolete body content.
            /// </summary>
            public ralveto.db.Responce body_responce
            {
                get { return body?.responce; }
                set
                {
                    if (value == null)
                    {
                        body = null;
                        return;
                    }
                    if (body == null) body = new CadContent(project); body.responce = value;
                }
            }

            /// <summary>
            /// Builds the link record from the document's responce by overriding content_id with
            /// link_id and the location bytes with the serialized link, or with null when there is
            /// no link.
            /// </summary>
            public ralveto.db.Responce link_responce
            {
                get
                {
                    ralveto.db.Responce dr = responce;
                    dr.content_id = link_id;
                    if (link != null)
                        dr.location = LinkLocation.SerializeToBytes(link);
                    else
                        dr.location = null;
                    return dr;
                }
                // The link is replaced only when the value carries location bytes, but link_id is
                // always taken from content_id.
                set
                {
                    if (value.location != null)
                    {
                        link = LinkLocation.Deserialize(value.location);
                    }
                    link_id = value.content_id;
                }
            }

            #endregion

            /// <summary>
            /// Returns false when there is no body. Otherwise every non-empty path that is missing
            /// locally must have bit value 2 set in cloud_flags. For example, cloud_flags 3 passes,
            /// because 3 &amp; 2 = 2, and cloud_flags 1 makes the result false.
            /// </summary>
            public bool IsCloudExist()
            {
                bool res = true;
                if (body != null)
                    for (int li = 0, num_pathes = body.Pathes(); li < num_pathes; li++)
                    {
                        if (!body.IsEmpty(li) && !body.IsLocalExistByIndex(li))
                        {
                            var loc = body.GetLocation(li);
                            if ((loc.cloud_flags & 2) == 0)
                            {
                                res = false;
                                break;
                            }
                        }
                    }
                else
                {
                    res = false;
                }
                return res;
            }

            /// <summary>
            /// Only a successful build changes the link. It then gets a one-element roots list and
            /// root set to the same node. A failed build leaves the link as it was.
            /// </summary>
            private static void LoadSceneHierarchyImpl(VimedTreeNodeHierarchyBuilder builder, vim.LinkLocation link)
            {
                vim.VimedTreeNode v;
                if (builder.TryBuild(out v))
                {
                    link.roots = new List<vim.VimedTreeNode>() { v };
                    link.root = v;
                }
            }

            /// <summary>
            /// Opens the database file read-only. It returns true both after loading and when the
            /// "Hierarhy" table is missing or has no columns. It returns false when the Props5
            /// connection can't be made or anything throws, and the exception is logged.
            /// </summary>
            public static bool prj5_LoadSceneHierarchy(string dbPath, vim.LinkLocation link, string projPathForLog = null)
            {
                using (new Utils.LogStopwatch("prj5_LoadSceneHierarchy '" + Utils.SafeMakeRelativePath(projPathForLog, dbPath) + "'", null, true, true, 10))
                {
                    try
                    {
                        using (var dbc = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                        {
                            var colInfo = dbc.GetTableInfo("Hierarhy");
                            if (colInfo == null || colInfo.Count == 0)
                            {
                                return true; // file is legit, but contains zero hierarchy information
                            }

                            Props5.DBConnection dbConn;
                            // The Props5 connection is built on top of the already open SQLite
                            // connection. Both are disposed by their using blocks.
                            var res = Props5.DBConnection.NewLite(dbc, out dbConn);
                            if (!res.IsOk)
                            {
                                return false;
                            }

                            using (dbConn)
                            {
                                LoadSceneHierarchyImpl(new VimedTreeNodeHierarchyBuilder(dbConn), link);
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                }

            }

            /// <summary>
            /// Loads this Cad's hierarchy into link from its own property database using
            /// MergeDataVtnHierBuilder. Open failures return silently, leaving link unchanged.
            /// </summary>
            public void LoadSceneHierarchyImportOnly()
            {
                if (IsEmpty)
                {
                    Log.Write("Skip LoadSceneHierarchyImportOnly as Cad is empty (has no properties file)");
                    return;
                }

                using (new Utils.LogStopwatch("LoadSceneHierarchyImportOnly"))
                {
                    var success = Props5.DBConnection.Open(this, null, true, out Props5.DBConnection dbConn);
                    if (!success.IsOk)
                    {
                        return;
                    }

                    using (dbConn)
                    {
                        LoadSceneHierarchyImpl(new MergeDataVtnHierBuilder(dbConn), link);
                    }
                }

            }

            /// <summary>
            /// Builds one ModelPersistentData for each model row read by
            /// GetModelPersistentProperties. Each model is flagged as present when its scene id is
            /// among the external uuids of the project's CAD parts in the viewer revision with the
            /// current revision number.
            /// </summary>
            public List<vim.ModelPersistentData> GetModelsPersistentDataImportOnly()
            {
                var modelPersistentProps = this.GetModelPersistentProperties();
                var project_rev = project.GetRevision(ProjectBranchType.viewer, project.currentProjectRev.number);
                var cadPartExternalUuids = new HashSet<string>(project.ExistingCadPartExternalUuids(this.id, project_rev));
                var data = new List<vim.ModelPersistentData>();
                var attribComparer = new ralveto.db.AttribBase.StrictComparer();
                foreach (var modelProps in modelPersistentProps)
                {
                    var propList = modelProps.ToList();
                    // First throws when a row lacks the EvvirelId or scene id attribute, so every
                    // model row must carry both.
                    var id = propList.First(prop => attribComparer.Equals(prop.Attrib, ralveto.db.EntityAttributes.EvvirelIdAttrib)).Value.Long;
                    var modelSceneId = propList.First(prop => attribComparer.Equals(prop.Attrib, ralveto.db.EntityAttributes.EvvirelSceneIdAttrib)).Value.String;
                    var modelPresentInProject = cadPartExternalUuids.Contains(modelSceneId);
                    // Only attributes listed in ModelPersistentAttribs.Attribs become model
                    // properties. The two id attributes, added just for identification in
                    // GetModelPersistentProperties, do not.
                    var modelPersistentProperties = propList.Where(prop => ralveto.db.ModelPersistentAttribs.Attribs.Contains(prop.Attrib, attribComparer)).Select(vim.ModelProperty.CreateFrom).ToList();
                    var modelPersistentData = new vim.ModelPersistentData() { ModelPresentInProject = modelPresentInProject, EvvirelId = (ulong)id, ModelProperties = modelPersistentProperties };
                    data.Add(modelPersistentData);
                }
                return data;
            }

            /// <summary>
            /// Returns an empty sequence when the Cad is empty or its database can't be opened.
            /// Otherwise it returns the persistent attributes plus the scene id and EvvirelId for
            /// every hierarchy row from id 2 upward.
            /// </summary>
            private IEnumerable<IEnumerable<Props5.AttribValue>> GetModelPersistentProperties()
            {
                if (IsEmpty)
                {
                    return Array.Empty<IEnumerable<Props5.AttribValue>>();
                }

                using (new Utils.LogStopwatch("GetModelPersistentProperties"))
                {
                    var success = Props5.DBConnection.Open(this, null, true, out Props5.DBConnection dbConn);
                    if (!success.IsOk)
                        return Array.Empty<IEnumerable<Props5.AttribValue>>();

                    using (dbConn)
                    {
                        var rowCount = dbConn.sqlc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy");
                        // The ids run from 2 to MAX(id) inclusive, so row 1 is skipped. For
                        // example, MAX(id) = 5 gives Range(2, 4), which is 2, 3, 4 and 5.
                        var rows = Enumerable.Range(2, rowCount - 1).ToArray();
                        var attribs = ralveto.db.ModelPersistentAttribs.Attribs.ToList();
                        attribs.Add(ralveto.db.EntityAttributes.EvvirelSceneIdAttrib);
                        attribs.Add(ralveto.db.EntityAttributes.EvvirelIdAttrib);
                        var identificationData = dbConn.GetQuickAttribValues(rows, attribs, null, false, 0);
                        return identificationData.Values;
                    }
                }
            }

            #region Transform

            /// <summary>
            /// Returns true only when the stored positioning type had to be changed and written
            /// back. An empty or null list sets the out value to SharedCoordinates and returns
            /// false. A stored type found in the list is kept and returns false.
            /// </summary>
            public bool ValidatePositioning(IEnumerable<vim.PositioningType> positionings, vim.PositioningType? defaultValue, out vim.PositioningType savedPositioningType)
            {
                if (positionings == null || !positionings.Any())
                {
                    savedPositioningType = vim.PositioningType.SharedCoordinates;
                    Log.Write("ValidatePositioning: no positionings data");
                    return false;
                }

                TransformData data;
                // If reading fails, data stays at its default with no PositioningType, so the code
                // falls through to writing the default.
                TryGetTransformData(out data);
                if (data.PositioningType.HasValue)
                {
                    foreach (var positioning in positionings)
                    {
                        if (data.PositioningType.Value == positioning)
                        {
                            savedPositioningType = positioning;
                            return false;
                        }
                    }
                }
                // The replacement is defaultValue when one is given, otherwise the first entry of
                // the list. For example, with a stored Survey, a list of {SharedCoordinates} and
                // no default, SharedCoordinates is written.
                var newPositioning = defaultValue ?? positionings.FirstOrDefault();
                Log.Write(string.Format("ValidatePositioning: type {0} not found in positionings list, set to {1}", data.PositioningType, newPositioning));
                data.PositioningType = newPositioning;
                savedPositioningType = newPositioning;
                TryUpdateTransformData(data);
                return true;
            }

            /// <summary>
            /// Always returns true. The out value is UnitTransform.DefaultValue when the attribute
            /// is absent or not binary, and a deserialized transform with a validated origin
            /// otherwise.
            /// </summary>
            public bool TryReadUnitTransform(Props5.DBConnection dbc, out vim.UnitTransform unitTransform)
            {
                var transform = vim.UnitTransform.DefaultValue;
                var value = dbc.GetValueByEvvirelId((long)GetEvvirelId(UUID), ralveto.db.EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                if (value != null)
                {
                    if (value.Type == ralveto.db.AttribBase.ValueType.Binary)
                    {
                        // The default transform is passed by ref so that deserialization starts
                        // from the default values.
                        transform = vim.UnitTransform.Deserialize(value.Blob, ref transform);
                        transform.ValidateOrigin_d();
                    }
                    else
                        Log.Warning(string.Format("GetUnitTransform : invalid value type: {0}", value.Type));
                }
                unitTransform = transform;
                return true;
            }

            /// <summary>
            /// Needs a first property path; without one it returns false and leaves data at its
            /// default. Open failures are thrown and then caught, so every error ends as a logged
            /// false.
            /// </summary>
            public bool TryGetTransformData(out TransformData data)
            {
                using (Utils.LogStopwatch.New("TryGetPositioningAndRotationData ('" + GetModelName() + "')", null, true, true, 10))
                {
                    data = default(TransformData);
                    try
                    {
                        if (property?.FullLocalPathByIndex(0) == null)
                            return false;

                        var res = Props5.DBConnection.Open(this, null, true, out Props5.DBConnection dbConn);
                        if (!res.IsOk)
                            throw res.ex ?? new Exception(res.info);

                        using (dbConn)
                        {
                            // The read also updates the cached unitTransform, both matrices and
                            // unitScale, so the data returned and the matrices stay consistent.
                            var read = TryReadUnitTransform(dbConn, out unitTransform);
                            if (read)
                            {
                                matrix_d = unitTransform.GetCadMatrix();
                                user_matrix_d = unitTransform.GetUserMatrix(out unitScale, false);
                            }
                            // data mirrors the fields of the transform just read, turning the
                            // rotation vector into a Vector3d.
                            data.Units = unitTransform.units;
                            data.OriginVector = unitTransform.origin_d;
                            data.PositioningType = unitTransform.positioning_type;
                            data.PositioningName = unitTransform.positioning_name;
                            data.RotationAngle = unitTransform.rotationAngle;
                            data.RotationVector = unitTransform.rotationVector.ToVector3d();
                            return read;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Exception occured during TryGetPositioningAndRotationData for cad {0}: {1}", UUID, ex));
                        return false;
                    }
                }
            }

            /// <summary>
            /// A read-modify-write. It loads the stored transform, overlays data through
            /// FillUnitTransform, and saves the result as a binary value under this Cad's
            /// EvvirelId. It returns false on any failure.
            /// </summary>
            public bool TryUpdateTransformData(TransformData data)
            {
                using (Utils.LogStopwatch.New("TryUpdatePositioningAndRotationData", null, true, true, 10))
                {
                    try
                    {
                        var res = Props5.DBConnection.Open(this, null, true, out Props5.DBConnection dbConn);
                        if (!res.IsOk)
                            throw res.ex ?? new Exception(res.info);

                        using (dbConn)
                        {
                            vim.UnitTransform transform;
                            TryReadUnitTransform(dbConn, out transform);
                            data.FillUnitTransform(ref transform);
                            // InsertOrReplace creates the attribute when absent, so the first
                            // update on a new database also succeeds.
                            var updateRes = dbConn.InsertOrReplace((long)GetEvvirelId(UUID), ralveto.db.EntityAttributes.EvvirelUnitsAndTrasformAttrib, new Props5.Value(ralveto.db.AttribBase.ValueType.Binary, vim.UnitTransform.SerializeToBytes(transform)));
                            if (!updateRes.IsOk)
                            {
                                if (updateRes.ex != null)
                                    throw updateRes.ex;
                                Log.Write(string.Format("Error updating data: '{0}'", updateRes));
                                return false;
                            }
                        }
                        Log.Write(string.Format("Positioning: '{0}', Rotation Vector: {1} has written to db (null means nothing to update)", data.PositioningType, data.RotationVector));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Exception occured during TryUpdatePositioningAndRotationData for cad {0}: {1}", UUID, ex));
                        return false;
                    }
                }
            }

            #endregion

            #region Update

            /// <summary>
            /// Calling it again after a removal returns true without repeating the work. The
            /// ImportLocal row is deleted and the viewer scene is notified only after the base
            /// removal succeeds.
            /// </summary>
            public override bool Remove()
            {
                if (removed)
                    return true;
                bool result = base.Remove();
                if (result)
                {
                    if (import_local != null)
                    {
                        // The delete runs in a committed transaction and matches on document_id,
                        // so it removes this document's first import record if one exists.
                        var dbr = project.try_transaction_commit(delegate (SQLiteConnection dbc)
                        {
                            var ideLocation1 = dbc.Table<ralveto.db.ImportLocal>().Where(row => row.document_id == id).FirstOrDefault();
                            if (ideLocation1 != null)
                            {
                                dbc.Delete(ideLocation1);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    project.opViewerSceneChanged(false, true);
                }
                return result;
            }

            /// <summary>
            /// Runs only the base removal, leaving the ImportLocal row in place and sending no
            /// viewer scene notification.
            /// </summary>
            public bool RemoveWithoutImport()
            {
                return base.Remove();
            }
            #endregion

            #region Import

            /// <summary>
            /// Common prefixes shorter than this many characters count as no similarity in
            /// GetImportCandidateSimilarity.
            /// </summary>
            private const int ImportCandidateSimilarityPrefixLengthThreshold = 5;

            /// <summary>
            /// A match on either the CAD file path or the model name, ignoring case, is enough.
            /// Without an import record the result is false.
            /// </summary>
            public bool IsLocalImported(string cad_file_path, string model_name)
            {
                if (import_local == null)
                    return false;
                return string.Equals(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(model_name, import_local.model_name, StringComparison.InvariantCultureIgnoreCase);
            }

            public bool IsLocalImported(string cad_file_path)
            {
                if (import_local == null)
                    return false;
                return string.Equals(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase);

            }

            /// <summary>
            /// Prefers the "Model Name" description and falls back to the file name of the last
            /// path element.
            /// </summary>
            public string GetModelName() => this.GetDesc("Model Name") ?? System.IO.Path.GetFileName(path.LastOrDefault());
            /// <summary>
            /// Takes the extension from the "Model Name" description first, and from the last path
            /// element when that gives none.
            /// </summary>
            public string GetModelExtension()
            {
                var ext = System.IO.Path.GetExtension(this.GetDesc("Model Name"));
                if (string.IsNullOrEmpty(ext))
                    ext = System.IO.Path.GetExtension(path.LastOrDefault());
                return ext;
            }
            /// <summary>
            /// A missing or non-numeric "HostAppId" description becomes the Id with value 0.
            /// </summary>
            public vim.HostApp.Id GetHostAppId()
            {
                int id;
                return (vim.HostApp.Id)(int.TryParse(this.GetDesc("HostAppId"), out id) ? id : 0);
            }

            private void UpdateModelName(string modelName)
            {
                SetDesc("Model Name", modelName);
            }

            private void UpdateHostAppId(int hostAppId)
            {
                SetDesc("HostAppId", hostAppId.ToString());
            }

            /// <summary>
            /// Stores only the file-name part of modelName. SaveChanges comes last so that both
            /// descriptions are saved together.
            /// </summary>
            public void UpdateModelNameAndHostAppId(string modelName, int hostAppId)
            {
                UpdateModelName(Path.GetFileName(modelName));
                UpdateHostAppId(hostAppId);
                SaveChanges();
            }

            /// <summary>
            /// Replaces only the first path element, and only with the file-name part of newpath.
            /// Nothing is saved here.
            /// </summary>
            public void UpdateCadPath(string newpath)
            {
                var path = this.path[0];
                var name = Path.GetFileName(newpath);

                if( path != name)
                {
                    this.path[0] = name;
                }
            }

            /// <summary>
            /// Besides exact equality, Navisworks and NavisworksClashes are treated as the same
            /// host app.
            /// </summary>
            private bool SameHostAppId(vim.HostApp.Id left, vim.HostApp.Id right)
            {
                return left.Equals(right)
                    || ((left == vim.HostApp.Id.NavisworksClashes || left == vim.HostApp.Id.Navisworks)
                        && (right == vim.HostApp.Id.NavisworksClashes || right == vim.HostApp.Id.Navisworks));
            }

            /// <summary>
            /// A project Cad whose host app is None matches any host app, but the file extension
            /// check must still pass.
            /// </summary>
            public bool IsSameCadType(vim.HostApp.Id hostAppId, string cadModelName)
            {
                var hostAppIdInProject = GetHostAppId();
                return (hostAppIdInProject == vim.HostApp.Id.None || SameHostAppId(hostAppIdInProject, hostAppId)) && IsSameCadByFileExtenstion(cadModelName);
            }

            private bool IsSameCadByFileExtenstion(string otherModelName)
            {
                var modelExtensionInProject = GetModelExtension();
                var sourceModelExtension = Path.GetExtension(otherModelName);

                // The .nw, .pl and .vw families match on their first three characters, so ".nwd"
                // and ".nwc" are the same type. Any other extensions must be equal, ignoring case.
                bool mtype = (modelExtensionInProject.StartsWith(".nw") && sourceModelExtension.StartsWith(".nw")) ||
                             (modelExtensionInProject.StartsWith(".pl") && sourceModelExtension.StartsWith(".pl")) ||
                             (modelExtensionInProject.StartsWith(".vw") && sourceModelExtension.StartsWith(".vw")) ||
                          string.Compare(modelExtensionInProject, sourceModelExtension, StringComparison.InvariantCultureIgnoreCase) == 0;
                return mtype;
            }

            /// <summary>
            /// Counts matching leading characters, case-sensitively. For example, "Tower_A.rvt"
            /// against "Tower_B.rvt" shares "Tower_" and gives 6, while "Tow.rvt" shares only 3 and
            /// gives 0.
            /// </summary>
            public int GetImportCandidateSimilarity(string cad_file_name)
            {
                string cad_model_name = GetModelName();

                int prefixLength = 0;
                int prelen = Math.Min(cad_model_name.Length, cad_file_name.Length);
                for (int i = 0; i < prelen; ++i)
                {
                    if (cad_model_name[i] == cad_file_name[i])
                        ++prefixLength;
                    else
                        break;
                }

                return prefixLength >= ImportCandidateSimilarityPrefixLengthThreshold ? prefixLength : 0;
            }

            public static void logImportLocalUpdate(Project project, int doc_id, bool update, vim.ImportLocalLocation importLocalLocation)
            {
                // Both parameter objects are saved so they can be logged on their own lines and
                // restored afterwards.
                var origEp = importLocalLocation.export_params;             //export params
                var origCs = importLocalLocation.scene_merge_params;         //cad sync params
                try
                {
                    var prjRef = project.GetProjectReference();
                    Log.Write(string.Format("Project: title='{0}', folder='{1}' {2}",
                        project.Title,
                        prjRef.FolderName,
                        string.IsNullOrEmpty(prjRef.BucketName) ? "" :
                        ", bucketName: " + prjRef.BucketName));

                    // They are cleared for the moment so that the main JSON dump leaves them out.
                    importLocalLocation.export_params = null;
                    importLocalLocation.scene_merge_params = null;

                    Log.Write(string.Format("importLocal.{0}: docId={1},\n  {2}",
                        update ? "Update" : "Add", doc_id, LitJson.JsonMapper.ToJson(importLocalLocation)));
                    Log.Write("exportParams: " + (origEp != null ? LitJson.JsonMapper.ToJson(origEp) : "null"));
                    Log.Write("mergeParams: " + (origCs != null ? LitJson.JsonMapper.ToJson(origCs) : "null"));
                }
                catch (Exception ex)
                { Log.Write(string.Format("{0}", ex)); }
                finally
                {
                    // Restored in finally, so the caller's object is left intact even when logging
                    // throws.
                    importLocalLocation.export_params = origEp;
                    importLocalLocation.scene_merge_params = origCs;
                }
            }

            /// <summary>
            /// Stamps the current product version and then updates this document's ImportLocal row,
            /// or inserts one when none exists. The caller supplies the connection and the
            /// transaction.
            /// </summary>
            internal static void importLocalUpdate(Project project, SQLiteConnection dbc, int doc_id, vim.ImportLocalLocation importLocalLocation)
            {
                var ideLocation0 = dbc.Table<ralveto.db.ImportLocal>().FirstOrDefault(row => row.document_id == doc_id);

                importLocalLocation.product_ver = Utils.ProductVer;
                if (ideLocation0 != null)
                {
                    ideLocation0.location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation);
                    dbc.Update(ideLocation0);
                    logImportLocalUpdate(project, doc_id, true, importLocalLocation);
                }
                else
                { 
                    ideLocation0 = new ralveto.db.ImportLocal { document_id = doc_id, location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation) };
                    dbc.Insert(ideLocation0);
                    logImportLocalUpdate(project, doc_id, false, importLocalLocation);
                }
            }

            /// <summary>
            /// Removes the ImportLocal row with document_id 0, if there is one. Rows of real
            /// documents are not touched.
            /// </summary>
            internal static void importLocalClearTmp(SQLiteConnection dbc)
            {
                var ideLocation0 = dbc.Table<ralveto.db.ImportLocal>().FirstOrDefault(row => row.document_id == 0);
                if (ideLocation0 != null)
                {
                    dbc.Delete<ralveto.db.ImportLocal>(ideLocation0.id);
                }
            }


            /// <summary>
            /// Reads the document_id 0 record inside a rollback transaction, so nothing is written.
            /// Returns null when there is no such row.
            /// </summary>
            private vim.ImportLocalLocation GetTmpImportLocal()
            {
                vim.ImportLocalLocation importLocalLocation = null;
                var dbr = project.try_transaction_rollback(delegate (SQLiteConnection dbc)
                {
                    importLocalLocation = GetTmpImportLocal(dbc);
                    return ResultInfo.Ok;
                });
                return importLocalLocation;
            }

            /// <summary>
            /// Returns null when the document_id 0 row is missing or has no location bytes.
            /// </summary>
            internal static vim.ImportLocalLocation GetTmpImportLocal(SQLiteConnection dbc)
            {
                var ideLocation0 = dbc.Table<ralveto.db.ImportLocal>().FirstOrDefault(row => row.document_id == 0);
                return ideLocation0?.location != null ? vim.ImportLocalLocation.Deserialize(ideLocation0.location) : null;
            }

            #endregion
        }
    }
}
