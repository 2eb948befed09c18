/*
 * Creates, lists and looks up the folder, sheet and viewpoint documents of a Project. Each
 * document is a db.Document row with DocumentContent rows attached: a path content that holds a
 * serialized location and, for sheets and views, a body content. Lookups pair these two by
 * document id. Writes run inside try_transaction_commit. Reads run inside
 * try_transaction_rollback, so nothing a read touches is kept. A documents cache keyed by external
 * uuid lets lookups skip the database. The flags documents_cache_sheets_valid and
 * documents_cache_viewpoints_valid mark when that cache holds every sheet or every viewpoint.
 * Sheet uuids may carry an underscore suffix, and lookups fall back to the part before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;

namespace ralveto {
   public partial class Project: IDisposable {
      /// <summary>
      /// Returns null for a null or empty path and when the current revision is the main one, so
      /// folders are only added on a branch. Otherwise it writes a document row and its path
      /// content in one transaction and caches the resulting Folder.
      /// </summary>
      public Folder AddFolder(List<string> path, Folder.SubTypeEnum subType = Folder.SubTypeEnum.View) {
         if (path == null || path.Count == 0) return null;
         if (CurrentProjectRevIsMain()) return null;
         // A fresh GUID in "N" format (32 hex digits, no dashes) serves as both uuid and
         // external_uuid. This makes the cache key used after the commit the same value as the
         // uuid checked for duplicates inside the transaction.
         string uuid = Guid.NewGuid().ToString("N");
         db.Document doc = new db.Document() {
            uuid = uuid,
            external_uuid = uuid,
            type = DocumentType.folder,
            created_project_revision_id = currentProjectRev.id
         };
         DocumentContentSubType docContentSubType = DocumentContentSubType._default;
         // Only the Sheet subtype is mapped to sheet_tiles; every other Folder subtype is stored
         // with the _default content subtype.
         if (subType == Folder.SubTypeEnum.Sheet) docContentSubType = DocumentContentSubType.sheet_tiles;
         DocumentContent path_content = new DocumentContent() {
            project_revision_id = currentProjectRev.id,
            type = DocumentContentType.path,
            sub_type = docContentSubType
         };
         // The path list is serialized before the transaction starts, so the transaction body only
         // does database work.
         byte[] path_content_location = PathLocation.SerializeToBytes(new PathLocation() { items = path });
         Folder folder = null;
         ResultInfo ri = try_transaction_commit(dbc => {
            // A row with the same uuid ends the body with UnexpectedError before anything is
            // inserted. Folder stays null, nothing is cached and the method returns null.
            db.Document exist_uuid = dbc.Table<db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();
            if (exist_uuid != null) {
               string msg = string.Format("Folder NOT added - guid:{0} already exist", doc.uuid);
               Log.Write(msg);
               return new ResultInfo(Result.UnexpectedError, msg);
            }
            dbc.Insert(doc);
            // The path content is linked to the document through doc.id, which relies on the
            // dbc.Insert call above having filled in the new row's id.
            path_content.document_id = doc.id;
            Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);
            // Reads back the path content just written, so the Folder is built from the same
            // Responce shape that the read methods below use.
            Responce res = queryDocumentContent(doc.id, DocumentContentType.path, null);
            folder = new Folder(this, res);
            return ResultInfo.Ok;
         });
         // The folder is cached only when the transaction reports Ok. The true argument here
         // differs from the false that the read paths pass.
         if (ri.res == Result.Ok) documentsCacheAdd(doc.external_uuid, folder, true);
         return folder;
      }

      [Obsolete]
      public List<Sheet4> GetListSheets4() {
         List<Sheet4> lst = new List<Sheet4>();
         // Gathers sheets first from whole documents and then from document parts. Parts use
         // part_id for their body lookup. A row is skipped when its path location is null or it
         // has no body location. Each kept sheet also gets its link content attached.
         try_transaction_rollback(dbc => {
            var records = queryDocuments(DocumentType.sheet, DocumentContentType.path);
            if (records != null) {
               foreach (var row in records) {
                  if (row.location == null) continue;
                  Responce bodyContent = queryDocumentContent(row.id, DocumentContentType.body);
                  if (bodyContent?.location == null) continue;
                  Sheet4 s = new Sheet4(this, row, bodyContent);
                  s.SetLink(queryDocumentContent(s.id, DocumentContentType.link));
                  lst.Add(s);
               }
            }
            records = queryDocumentParts(DocumentPartType.sheet, DocumentContentType.path);
            if (records != null) {
               foreach (var row in records) {
                  if (row.location == null) continue;
                  Responce bodyContent = queryDocumentPartContent(row.part_id, DocumentContentType.body);
                  if (bodyContent?.location == null) continue;
                  Sheet4 s = new Sheet4(this, row, bodyContent);
                  s.SetLink(queryDocumentContent(s.id, DocumentContentType.link));
                  lst.Add(s);
               }
            }
            return ResultInfo.Ok;
         });
         return lst;
      }

      [Obsolete]
      public bool Prj4_IsExistViewerScene() { return false; }

      [Obsolete]
      public string Prj4_ViewerScene_DefinitionLocalFileName() { return null; }

      [Obsolete]
      public bool Prj4_IsViewerScenePresentOnCloud() { return false; }

      [Obsolete]
      public bool Prj4_RemoveViewerScene() { return false; }

      [Obsolete]
      public ViewerSceneProps ViewerSceneOpenProps() { return null; }

      [Obsolete]
      public ViewerSceneProps Prj4_ViewerScenePropsBeginGetIfcGuid() { return null; }

      [Obsolete]
      public ViewerSceneProps Prj4_ViewerScenePropsBeginFindByIfcGuid() { return null; }

      [Obsolete]
      public void Prj4_ViewerScenePropsEndIfcGuid(ViewerSceneProps viewerSceneProps) { }

      /// <summary>
      /// Resolves a SheetContent in two steps: its content_id gives a DocumentContent, whose
      /// document_id gives the document. The document's external_uuid is then handed to GetSheet,
      /// so a cached sheet is returned without building a new one. A missing row at either step
      /// leaves the result null.
      /// </summary>
      public Sheet GetSheetByContent(SheetContent content) {
         Sheet sheet = null;
         try_transaction_rollback(dbc => {
            var sheetDocumentContent = dbc.Find<DocumentContent>(content.content_id);
            if (sheetDocumentContent != null) {
               var sheetDocument = dbc.Find<db.Document>(sheetDocumentContent.document_id);
               if (sheetDocument != null) sheet = GetSheet(sheetDocument.external_uuid);
            }
            return new ResultInfo(Result.Ok);
         });
         return sheet;
      }

      /// <summary>
      /// Adds a sheet from local files. It returns null when validation fails, when the thumbnail,
      /// sheet or metadata path is null or empty, or when the files cannot be created. The location
      /// items are used by index: 0 is the thumbnail, 1 is the sheet file and 2 is the metadata.
      /// </summary>
      public Sheet AddSheet(List<string> path, string thumbPath, string sheetPath, string metaPath,
         DocumentContentSubType subType, int pageNumber, int rotation, string revision, bool useHashCache = false) {
         if (!AddSheetHelper.ValidateCommonArguments(this, path, subType) || string.IsNullOrEmpty(thumbPath) ||
             string.IsNullOrEmpty(sheetPath) || string.IsNullOrEmpty(metaPath)) return null;

         // metaPath must be non-empty but need not exist. When the file is absent, has_metadata is
         // false and item 2 is left as the helper built it.
         bool has_metadata = File.Exists(metaPath);

         AddSheetHelper.GetDocumentPathContentAndSheetData(path, revision, pageNumber, rotation, currentProjectRev.id,
            has_metadata,
            out var document,
            out var paths_content,
            out var paths_content_location,
            out SheetLocation location);

         sourceNameWriter.UpdateOnImportFromFile(location?.sheet, sheetPath);

         // set hash values in location
         {
            // Stored file names are content hashes, so files with equal content get equal names.
            // For example, a thumbnail hashing to 12345 is stored as "12345.png".
            UInt64 thumb_hash = Hash.file(thumbPath);
            location.items[0].file_name = thumb_hash + ".png";

            if (has_metadata) {
               UInt64 meta_hash = Hash.file(metaPath);
               location.items[2].file_name = meta_hash + ".bin";
               location.items[2].hash = meta_hash;
            }

            UInt64 valueHash;

            // _sheetHash remembers only the last hashed sheet path and its hash. With
            // useHashCache, repeated calls for the same sheetPath, such as one per page, read the
            // file once. Without it, the file is rehashed and the remembered entry replaced.
            if (useHashCache && _sheetHash.Key == sheetPath) {
               valueHash = _sheetHash.Value;
            } else {
               valueHash = Hash.file(sheetPath);
               _sheetHash = new KeyValuePair<string, ulong>(sheetPath, valueHash);
            }

            // The extension is lowercased. For example, "Plan.PDF" hashing to 678 becomes
            // "678.pdf".
            location.items[1].file_name = valueHash + Path.GetExtension(sheetPath).ToLower();
            location.items[1].hash      = valueHash;
         }

         // The body location is built only after the hashed names are written into location, so
         // the body records the final file names.
         AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, subType, location, out DocumentContent body,
            out var body_location);
         // Files are created before any database write. If creation fails, the method returns null
         // and no rows are added.
         if (!AddSheetHelper.TryCreateThumbAndSheetFiles(this, currentProjectRev, subType, location, thumbPath,
            sheetPath, metaPath)) return null;

         return AddSheetHelper.TryAddSheetToDataBase(this, document, paths_content, paths_content_location, body,
            body_location);
      }

      /// <summary>
      /// Adds a sheet whose file lives in a CDE provider rather than on disk. No sheet or metadata
      /// file is hashed or copied; only the optional thumbnail is.
      /// </summary>
      public Sheet AddSheet(List<string> path, string thumbPath, string cdeProvider, string cdeFileId,
         DocumentContentSubType subType, int pageNumber, int rotation, string revision) {
         if (!AddSheetHelper.ValidateCommonArguments(this, path, subType)) return null;

         AddSheetHelper.GetDocumentPathContentAndSheetData(path, revision, pageNumber, rotation, currentProjectRev.id,
            false,
            out var document,
            out var paths_content,
            out var paths_content_location,
            out SheetLocation location);

         var cdeLink = new CDELink(this, cdeProvider, cdeFileId, null);
         // The name writer receives the link plus a callback into GetCachedFilename to resolve a
         // file name for it.
         sourceNameWriter.UpdateOnConnectToIngegration(location?.sheet, cdeLink, cde => GetCachedFilename(cde));

         // The thumbnail is optional here. Without one, item 0 gets an empty file name instead of
         // a hash-based name.
         if (!string.IsNullOrEmpty(thumbPath)) {
            UInt64 thumb_hash = Hash.file(thumbPath);
            location.items[0].file_name = thumb_hash.ToString() + ".png";
         } else {
            location.items[0].file_name = string.Empty;
         }

         // The sheet item takes the last path element as its file name and records the provider
         // and file id from the CDELink.
         location.items[1].file_name    = path[path.Count - 1];
         location.items[1].cde_provider = cdeLink.Provider;
         location.items[1].cde_file_id  = cdeLink.FileId;

         AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, subType, location, out DocumentContent body,
            out var body_location);
         // Null sheet and metadata paths are passed because only the thumbnail exists locally.
         if (!AddSheetHelper.TryCreateThumbAndSheetFiles(this, currentProjectRev, subType, location, thumbPath, null,
            null)) return null;

         return AddSheetHelper.TryAddSheetToDataBase(this, document, paths_content, paths_content_location, body,
            body_location);
      }

      /// <summary>
      /// Copies an existing Sheet into the current revision. It creates a new document row with a
      /// fresh internal uuid but keeps sheet.UUID as the external uuid. Then it adds a path content
      /// with the sheet's path, desc and tags and a body content built from the sheet's body. A
      /// null sheet throws ArgumentNullException. The commit result is not returned to the caller.
      /// </summary>
      public void AddSheet(Sheet sheet) {
         if (sheet == null) throw new ArgumentNullException("sheet");
         try_transaction_commit(dbc => {
            db.Document doc = new db.Document() {
               uuid = Guid.NewGuid().ToString("N"),
               external_uuid = sheet.UUID,
               type = DocumentType.sheet,
               created_project_revision_id = currentProjectRev.id
            };
            dbc.Insert(doc);

            DocumentContent pathContent = new DocumentContent() {
               document_id = sheet.id,
               project_revision_id = currentProjectRev.id,
               type = DocumentContentType.path
            };
            PathLocation pathLocation = new PathLocation() {
               items = sheet.path,
               desc = sheet.desc,
               tags = sheet.tags
            };
            // Links the path content to the newly inserted row, whose id is available only after
            // dbc.Insert(doc).
            pathContent.document_id = doc.id;
            Insert(dbc, pathContent, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(pathLocation));

            DocumentContent content;
            byte[] loc;
            // The body's BodyType is cast straight to DocumentContentSubType, so the two enums
            // must share values.
            AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, (DocumentContentSubType) sheet.body.BodyType,
               sheet.body.location, out content, out loc);
            content.document_id = doc.id;
            Insert(dbc, content, Guid.NewGuid().ToString("N"), loc);
            return ResultInfo.Ok;
         });
      }

      /// <summary>
      /// For each sheet, pairs its sheet_tiles body from the first query result with an optional
      /// second one, as Tuple(s, sMain). A sheet with no result or a null first location is
      /// skipped. sMain is null when there is no second result, its location is null, or it fails
      /// IsValid.
      /// </summary>
      public List<Tuple<Sheet, Sheet>> GetTileSheetsInBranch() {
         List<Tuple<Sheet, Sheet>> lst = new List<Tuple<Sheet, Sheet>>();
         try_transaction_rollback(dbc => {
            var records = queryDocuments(DocumentType.sheet, DocumentContentType.path);
            if (records != null) {
               foreach (var row in records) {
                  if (row.location == null) continue;
                  var bodyContents = queryDocumentContentFromBranchAndMain(row.id, DocumentContentType.body,
                     DocumentContentSubType.sheet_tiles);
                  if (bodyContents == null || bodyContents.Count == 0 || bodyContents[0].location == null) continue;
                  Sheet s = new Sheet(this, row, bodyContents[0]);
                  Sheet sMain = null;

                  if (bodyContents.Count > 1 && bodyContents[1].location != null) {
                     sMain = new Sheet(this, row, bodyContents[1]);
                     if (!sMain.IsValid()) sMain = null;
                  }

                  lst.Add(Tuple.Create(s, sMain));
               }
            }

            return ResultInfo.Ok;
         });
         return lst;
      }

      /// <summary>
      /// Has three paths. When the cache is enabled and already complete, it returns every Sheet
      /// found in the cache. When the cache is enabled but incomplete, it reuses cached sheets,
      /// builds the rest from the database, caches them and marks the cache complete. When the
      /// cache is disabled, it builds every sheet from the database without caching. Sheets that
      /// fail IsValid are dropped and get no UpdateTransform.
      /// </summary>
      public List<Sheet> GetListSheets() {
         List<Sheet> lst = new List<Sheet>();
         try_transaction_rollback(dbc => {
            if (isDocumentsCacheEnabled()) {
               if (documents_cache_sheets_valid) {
                  foreach (var document in documents_cache.Values) {
                     Sheet sheet = document as Sheet;
                     if (sheet != null) lst.Add(sheet);
                  }
               } else {
                  var records = queryDocuments(DocumentType.sheet, DocumentContentType.path);
                  if (records != null) {
                     Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                     foreach (var record in records) {
                        if (record.location == null) continue;
                        var cacheDocument = documentsCacheGet(record.external_uuid);
                        if (cacheDocument != null) {
                           var sheet = cacheDocument as Sheet;
                           if (sheet != null) {
                              lst.Add(sheet);
                              continue;
                           }
                        }

                        // Path records are indexed by document id so body records can be matched
                        // in one pass, and a duplicate id keeps its first record. For example,
                        // with paths for ids 5 and 7 and bodies for 5, 7 and 9, body 9 is skipped.
                        // An id already served from the cache never enters pathDict.
                        if (!pathDict.ContainsKey(record.id)) pathDict.Add(record.id, record);
                     }

                     if (pathDict.Count > 0) {
                        // Runs only when some sheet was not already cached.
                        var records2 = queryDocuments(DocumentType.sheet, DocumentContentType.body);
                        if (records2 != null) {
                           foreach (var record2 in records2) {
                              Responce pathContent;
                              if (record2.location == null || !pathDict.TryGetValue(record2.id, out pathContent))
                                 continue;

                              Sheet sheet = new Sheet(this, pathContent, record2);
                              if (sheet.IsValid()) {
                                 sheet.UpdateTransform();
                                 lst.Add(sheet);
                                 documentsCacheAdd(pathContent.external_uuid, sheet, false);
                              }
                           }
                        }
                     }
                  }

                  // Set even when no records came back, so an empty result also counts as complete
                  // and later calls read only the cache.
                  documents_cache_sheets_valid = true;
               }
            } else {
               var records = queryDocuments(DocumentType.sheet, DocumentContentType.path);
               if (records != null) {
                  Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                  foreach (var record in records) {
                     if (record.location == null) continue;
                     if (!pathDict.ContainsKey(record.id)) pathDict.Add(record.id, record);
                  }

                  if (pathDict.Count > 0) {
                     var records2 = queryDocuments(DocumentType.sheet, DocumentContentType.body);
                     if (records2 != null) {
                        foreach (var record2 in records2) {
                           Responce pathContent;
                           if (record2.location == null || !pathDict.TryGetValue(record2.id, out pathContent))
                              continue;

                           Sheet sheet = new Sheet(this, pathContent, record2);
                           if (sheet.IsValid()) {
                              sheet.UpdateTransform();
                              lst.Add(sheet);
                           }
                        }
                     }
                  }
               }
            }

            return ResultInfo.Ok;
         });
         return lst;
      }

      /// <summary>
      /// Refreshes transforms only for sheets already in the cache. Sheets that have a path record
      /// but are not cached are left untouched.
      /// </summary>
      public void UpdateSheetsTransform() {
         try_transaction_rollback(dbc => {
            var records = queryDocuments(DocumentType.sheet, DocumentContentType.path);
            if (records != null) {
               foreach (var record in records) {
                  if (record.location == null) continue;
                  var cacheDocument = documentsCacheGet(record.external_uuid);
                  if (cacheDocument != null) {
                     var sheet = cacheDocument as Sheet;
                     sheet.UpdateTransform();
                  }
               }
            }

            return ResultInfo.Ok;
         });
      }

      /// <summary>
      /// With no revision, reads the current revision and checks the cache first, both for the full
      /// uuid and for its short form. With an explicit revision, it skips the cache and does not
      /// cache the result. For example, "abc_1" is looked up in the cache as "abc_1", then as
      /// "abc".
      /// </summary>
      public Sheet GetSheet(string external_uuid, ProjectRev revision = null) {
         ProjectRev rev = currentProjectRev; // by defualt read from current branch (allow see other people changes)
         if (revision == null) {
            var doc = documentsCacheGet(external_uuid);
            if (doc != null) return doc as Sheet;
         } else rev = revision;

         string shortExternalUuid = getSheetShortUUID(external_uuid);
         string[] uuids;

         if (!string.Equals(shortExternalUuid, external_uuid)) {
            // ok, self uuid contain suffix, check it first in cache (document can already in cache)
            if (revision == null) {
               var docShortUUID = documentsCacheGet(shortExternalUuid);
               if (docShortUUID != null) return docShortUUID as Sheet;
            }

            // Order sets precedence for the fallback search: the full uuid is tried before the
            // short one.
            uuids = new[] { external_uuid, shortExternalUuid };
         } else {
            uuids = new[] { external_uuid };
         }

         Sheet sheet = null;
         try_transaction_rollback(dbc => {
            var res1 = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
            Responce res2 = null;
            if (res1?.location != null) {
               res2 = queryDocumentContent(res1.id, DocumentContentType.body, rev);
            } else {
               // Reached when the exact path lookup finds nothing or has a null location. It
               // fetches the path records matching the short uuid followed by "%". Each candidate
               // must still equal one of uuids exactly before it is used.
               var resultList = queryDocumentContentExternalList(shortExternalUuid + "%",
                  DocumentContentType.path, rev);
               if (resultList != null && resultList.Count > 0) {
                  foreach (var uuid in uuids) {
                     foreach (var document in resultList) {
                        if (document?.location != null && document.external_uuid == uuid) {
                           res2 = queryDocumentContent(document.id, DocumentContentType.body, rev);
                           // A candidate without a body content keeps the search going. A non-null
                           // body ends it even if that body's location is null, and then no sheet
                           // is built.
                           if (res2 != null) {
                              res1 = document;
                              break;
                           }
                        }
                     }

                     // The inner break only leaves the candidate loop; this check also ends the
                     // outer loop, so a match on the full uuid wins over the short one.
                     if (res2 != null) {
                        break;
                     }
                  }
               }
            }

            if (res2?.location != null) {
               sheet = new Sheet(this, res1, res2);
               if (sheet.IsValid()) {
                  sheet.UpdateTransform();
                  // Cached under the requested uuid even when the match came through the short
                  // uuid, so the next call for "abc_1" hits the cache directly.
                  if (revision == null) documentsCacheAdd(external_uuid, sheet, false);
               } else sheet = null;
            }

            return ResultInfo.Ok;
         });
         return sheet;
      }

      /// <summary>
      /// Joins the parts with an underscore. For example, ("abc", "2") gives "abc_2", a null suffix
      /// returns uuid unchanged, and "" gives "abc_".
      /// </summary>
      public static string makeSheetUUID(string uuid, string uuid_suffix) {
         return uuid_suffix != null ? uuid + "_" + uuid_suffix : uuid;
      }

      /// <summary>
      /// UUID of sheet can contain suffix. split and return without. 
      /// example: returned uuid for 1FH0RkD9j980H1CJ1vzjoP_1 is 1FH0RkD9j980H1CJ1vzjoP
      /// </summary>
      private static string getSheetShortUUID(string uuid) {
         string suffix;
         return SplitSheetUuidEx(uuid, out suffix);
      }

      /// <summary>
      /// Splits at the first underscore, so "a_b_c" returns "a" with suffix "b_c", and "abc_"
      /// returns "abc" with an empty suffix. Null, empty or underscore-free input is returned
      /// unchanged with a null suffix.
      /// </summary>
      public static string SplitSheetUuidEx(string uuid, out string suffix) {
         suffix = null;
         if (string.IsNullOrEmpty(uuid)) return uuid;
         var p_ = uuid.IndexOf('_');
         if (p_ < 0) return uuid;
         suffix = uuid.Substring(p_ + 1);
         return uuid.Substring(0, p_);
      }

      /// <summary>
      /// Builds a map from each description key to the distinct values that sheets give it. Keys
      /// come out sorted by the default string comparer. Sheets without descriptions are skipped.
      /// It goes through GetListSheets, so it may fill the sheet cache as a side effect.
      /// </summary>
      public IDictionary<string, HashSet<string>> GetSheetGroups() {
         List<Sheet> sheets = GetListSheets();
         SortedList<string, HashSet<string>> groups = new SortedList<string, HashSet<string>>();
         foreach (var sheet in sheets) {
            var _sheet = sheet.sheet;
            if (_sheet?.desc?.descriptions == null) continue;
            foreach (KeyValuePair<string, string> dItem in _sheet.GetDesc()) addSheetDesc(groups, dItem.Key, dItem.Value);
         }

         return groups;
      }

      /// <summary>
      /// Creates the value set the first time a key appears; the HashSet then drops repeated values
      /// for that key.
      /// </summary>
      private void addSheetDesc(IDictionary<string, HashSet<string>> groups, string desc_key, string desc_value) {
         HashSet<string> values;
         if (!groups.TryGetValue(desc_key, out values)) {
            values = new HashSet<string>();
            groups.Add(desc_key, values);
         }

         values.Add(desc_value);
      }

      /// <summary>
      /// Same cache logic as GetListSheets, but views are gathered from whole documents and then
      /// from document parts. Parts are matched by part_id and cached by part_external_uuid. Unlike
      /// sheets, viewpoints are not checked with IsValid and get no transform update. Document
      /// viewpoints appear before part viewpoints in the list.
      /// </summary>
      public List<ViewPoint> GetViewPoints() {
         List<ViewPoint> lst = new List<ViewPoint>();
         try_transaction_rollback(dbc => {
            if (isDocumentsCacheEnabled()) {
               if (documents_cache_viewpoints_valid) {
                  foreach (var document in documents_cache.Values) {
                     ViewPoint vp = document as ViewPoint;
                     if (vp != null) lst.Add(vp);
                  }
               } else {
                  var records = queryDocuments(DocumentType.view, DocumentContentType.path);
                  if (records != null) {
                     Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                     foreach (var record in records) {
                        if (record.location == null) continue;
                        var cacheDocument = documentsCacheGet(record.external_uuid);
                        if (cacheDocument != null) {
                           var viewPoint = cacheDocument as ViewPoint;
                           if (viewPoint != null) {
                              lst.Add(viewPoint);
                              continue;
                           }
                        }

                        if (!pathDict.ContainsKey(record.id)) pathDict.Add(record.id, record);
                     }

                     if (pathDict.Count > 0) {
                        var records2 = queryDocuments(DocumentType.view, DocumentContentType.body);
                        if (records2 != null) {
                           foreach (var record2 in records2) {
                              Responce pathContent;
                              if (record2.location == null || !pathDict.TryGetValue(record2.id, out pathContent))
                                 continue;

                              ViewPoint vp = new ViewPoint(this, pathContent, record2);
                              lst.Add(vp);
                              documentsCacheAdd(pathContent.external_uuid, vp, false);
                           }
                        }
                     }
                  }

                  // The part pass runs whether or not the document pass found anything. Its own
                  // pathDict is keyed by part_id, so part ids cannot collide with document ids.
                  records = queryDocumentParts(DocumentPartType.view, DocumentContentType.path);
                  if (records != null) {
                     Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                     foreach (var record in records) {
                        if (record.location == null) continue;
                        var cacheDocument = documentsCacheGet(record.part_external_uuid);
                        if (cacheDocument != null) {
                           var viewPoint = cacheDocument as ViewPoint;
                           if (viewPoint != null) {
                              lst.Add(viewPoint);
                              continue;
                           }
                        }

                        if (!pathDict.ContainsKey(record.part_id)) pathDict.Add(record.part_id, record);
                     }

                     if (pathDict.Count > 0) {
                        var records2 = queryDocumentParts(DocumentPartType.view, DocumentContentType.body);
                        if (records2 != null) {
                           foreach (var record2 in records2) {
                              Responce pathContent;
                              if (record2.location == null || !pathDict.TryGetValue(record2.part_id, out pathContent))
                                 continue;

                              ViewPoint vp = new ViewPoint(this, pathContent, record2);
                              lst.Add(vp);
                              documentsCacheAdd(pathContent.part_external_uuid, vp, false);
                           }
                        }
                     }
                  }

                  // The flag covers both passes, so it is set only after both document and part
                  // viewpoints have been loaded.
                  documents_cache_viewpoints_valid = true;
               }
            } else {
               var records = queryDocuments(DocumentType.view, DocumentContentType.path);
               if (records != null) {
                  Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                  foreach (var record in records) {
                     if (record.location == null) continue;
                     if (!pathDict.ContainsKey(record.id)) pathDict.Add(record.id, record);
                  }

                  if (pathDict.Count > 0) {
                     var records2 = queryDocuments(DocumentType.view, DocumentContentType.body);
                     if (records2 != null) {
                        foreach (var record2 in records2) {
                           Responce pathContent;
                           if (record2.location == null || !pathDict.TryGetValue(record2.id, out pathContent))
                              continue;

                           ViewPoint vp = new ViewPoint(this, pathContent, record2);
                           lst.Add(vp);
                        }
                     }
                  }
               }

               records = queryDocumentParts(DocumentPartType.view, DocumentContentType.path);
               if (records != null) {
                  Dictionary<int, Responce> pathDict = new Dictionary<int, Responce>();
                  foreach (var record in records) {
                     if (record.location == null) continue;
                     if (!pathDict.ContainsKey(record.part_id)) pathDict.Add(record.part_id, record);
                  }

                  if (pathDict.Count > 0) {
                     var records2 = queryDocumentParts(DocumentPartType.view, DocumentContentType.body);
                     if (records2 != null) {
                        foreach (var record2 in records2) {
                           Responce pathContent;
                           if (record2.location == null || !pathDict.TryGetValue(record2.part_id, out pathContent))
                              continue;

                           ViewPoint vp = new ViewPoint(this, pathContent, record2);
                           lst.Add(vp);
                        }
                     }
                  }
               }
            }

            return ResultInfo.Ok;
         });
         return lst;
      }

      /// <summary>
      /// Looks in whole documents first and falls back to document parts. A ViewPoint constructor
      /// that throws is logged and treated as not found, so the part lookup still runs. Like
      /// GetSheet, this caches the result only when no explicit revision is given.
      /// </summary>
      public ViewPoint GetViewPoint(string external_uuid, ProjectRev revision = null) {
         // Like GetSheet, an explicit revision bypasses both reading and writing the cache.
         ProjectRev rev = currentProjectRev; // by defualt read from current branch (allow see other people changes)
         if (revision == null) {
            var doc = documentsCacheGet(external_uuid);
            if (doc != null) return doc as ViewPoint;
         } else rev = revision;

         ViewPoint result = null;
         try_transaction_rollback(dbc => {
            var res1 = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
            Responce res2;
            if (res1 != null && res1.location != null) {
               res2 = queryDocumentContent(res1.id, DocumentContentType.body, rev);
               if (res2 != null && res2.location != null) {
                  try {
                     ViewPoint vp = new ViewPoint(this, res1, res2);
                     result = vp;
                     if (revision == null) documentsCacheAdd(res1.external_uuid, vp, false);
                     // Returning here skips the part lookup. It is reached only when the document
                     // viewpoint was built without an exception.
                     return ResultInfo.Ok;
                  } catch (Exception exp) {
                     Log.Write(exp.ToString());
                  }
               }
            }

            // try find in parts
            res1 = queryDocumentPartContentExternal(external_uuid, DocumentContentType.path, rev);
            // Reached when no document viewpoint was found or its constructor threw. Parts are
            // read by part_id and cached under part_external_uuid.
            if (res1 != null && res1.location != null) {
               Responce res3 = queryDocumentPartContent(res1.part_id, DocumentContentType.body, rev);
               if (res3 != null && res3.location != null) {
                  try {
                     ViewPoint vp = new ViewPoint(this, res1, res3);
                     result = vp;
                     if (revision == null) documentsCacheAdd(res1.part_external_uuid, vp, false);
                  } catch (Exception exp) {
                     Log.Write(exp.ToString());
                  }
               }
            }

            return ResultInfo.Ok;
         });
         return result;
      }

      /// <summary>
      /// Reads the uuid straight from the current revision without checking that a viewpoint with
      /// it exists.
      /// </summary>
      public string HomeViewPointUUID { get { return currentProjectRev.home_viewpoint_uuid; } }

      /// <summary>
      /// Does a full GetViewPoint lookup, so a stored uuid that no longer resolves to a viewpoint
      /// reports false.
      /// </summary>
      public bool HasHomeViewpoint { get { return this.HomeViewPoint != null; } }

      public ViewPoint HomeViewPoint {
         get {
            ProjectRev c = currentProjectRev;
            // An empty or null uuid yields null without a lookup; otherwise the viewpoint is
            // fetched through the cache-aware GetViewPoint.
            return !string.IsNullOrEmpty(c.home_viewpoint_uuid) ? GetViewPoint(c.home_viewpoint_uuid) : null;
         }
         set {
            // A null value clears the home viewpoint. The parameter flag and
            // opHomeViewPointChanged run only when HomeViewPointSet reports an actual change was
            // committed.
            if (HomeViewPointSet(value != null ? value.UUID : null)) {
               ParamSet(ProjectParamType.home_viewpoint_changed, true);
               opHomeViewPointChanged(true);
            }
         }
      }

      /// <summary>
      /// Returns false without writing in three cases: the request is a no-op, the current revision
      /// is main, or the commit does not report Ok. A no-op means clearing an already empty uuid or
      /// setting the uuid already stored. For example, with a stored "" and a null uuid, it returns
      /// false.
      /// </summary>
      public bool HomeViewPointSet(string uuid) {
         var cur = currentProjectRev;
         if (uuid == null) {
            if (string.IsNullOrEmpty(cur.home_viewpoint_uuid)) return false;
         } else {
            if (string.Equals(cur.home_viewpoint_uuid, uuid)) return false;
         }

         if (CurrentProjectRevIsMain()) return false;
         return (try_transaction_commit(dbc => {
            // The change goes through updateRevisionFields, which receives a callback that sets
            // the field, rather than being assigned on cur directly.
            updateRevisionFields(dbc, cur, rev => { rev.home_viewpoint_uuid = uuid; });
            return ResultInfo.Ok;
         })).res == Result.Ok;
      }

      /// <summary>
      /// Throws InvalidOperationException when data is null or CurrentDocumentId is 0. Otherwise it
      /// does nothing unless the current branch type is import. Each viewpoint, in list order, is
      /// given a path by pathGenerator and passed to one shared CadViewpointsAdder.
      /// </summary>
      public void AddCadViewPoints5(List<vim.SViewPoint5Import> viewPoints, PathGeneratorFunc pathGenerator) {
         if (data == null || data.CurrentDocumentId == 0) throw new InvalidOperationException("Invalid data or CurrentDocumentId");
         if (!(currentProjectRev.branch_type == ProjectBranchType.import)) return;

         CadViewpointsAdder adder = new CadViewpointsAdder(this);

         foreach (var vp in viewPoints) {
            List<string> path = pathGenerator.Invoke(vp);
            adder.Process(path, vp);
         }
      }
   }
}
