/*
 * Merges an imported revision (fromRevision) into a working revision (toRevision) in the project's
 * SQLite database. Each step scans the rows that one table holds for fromRevision (project
 * Content, DocumentContent, DocumentPartContent). It deletes the import rows that match what
 * toRevision already resolves to, replaces toRevision's own rows otherwise, and reassigns the rest
 * to toRevision. The steps share the removes dictionary, the move_contents list and the
 * editorSettingsChanged and viewerSceneChanged flags. ProcessHomeViewpoint reads removes, so it
 * only sees removals recorded by DocPartContentsRemove if it runs after it. It also reads
 * fromRevision.home_viewpoint_uuid, which ProcessCad may clear in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using amazon.lib;
using ralveto.db;
using vim;

namespace ralveto {
  public partial class Project : IDisposable {
    protected partial class MoveImportToViewerLogic {

      /// <summary>
      /// Records a uuid as removed at most once, so a second path row for the same part cannot make
      /// Add throw. TryGetValue leaves document null when the uuid is not in documents_cache, and
      /// null is stored as the value.
      /// </summary>
      private void AddRemovedDocument(string uuid) {
        if (removes.ContainsKey(uuid)) return;
        IDocument document;
        project.documents_cache.TryGetValue(uuid, out document);
        removes.Add(uuid, document);
      }
      private void ProcessCad(SQLiteConnection dbc) {
        // An imported_cad_id of 0 means there is no CAD document in this import, so none of the
        // CAD or viewpoint trimming below runs.
        if (moveImportToViewerArgs.imported_cad_id == 0) return;

        ImportLocalLocation importLocalLocation = null;
        ImportLocal importLocalRow;

        // Without Edit3d, CAD contents imported for documents other than the imported CAD are
        // discarded. Which ones depends on Append3d, below.
        if (!project.IsEnable(vim.Marker.OP.Edit3d, checkReadOnly: true)) {
          var deleted_contents = dbc.Table<DocumentContent>().Where(row =>
            row.project_revision_id == fromRevision.id &&
            row.document_id != moveImportToViewerArgs.imported_cad_id);
          foreach (var deleted_content in deleted_contents) {
            db.Document document = dbc.Find<db.Document>(deleted_content.document_id);
            // Contents of non-CAD documents stay in fromRevision for ProcessDocuments to handle.
            if (document.type != DocumentType.cad) {
              continue;
            } else if (!project.IsEnable(vim.Marker.OP.Append3d, checkReadOnly: true)) {
              Project.Delete(dbc, deleted_content);
            } else {
              // With Append3d only, a CAD document survives when the revision that created it was
              // authored by the current user. Others' CAD documents lose their imported content.
              ProjectRev project_revision = dbc.Find<ProjectRev>(document.created_project_revision_id);
              if (!AuthorIsCurrentUser(project_revision.author))
                Project.Delete(dbc, deleted_content);
            }
          }
        }

        // Looks for the ImportLocal row of the imported CAD. If there is none, it falls back to a
        // row whose document_id is 0.
        importLocalRow = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == moveImportToViewerArgs.imported_cad_id);
        if (importLocalRow == null) importLocalRow = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == 0);

        if (importLocalRow?.location != null) {
          importLocalLocation = ImportLocalLocation.Deserialize(importLocalRow.location);
        }

        // When the stored export parameters have model3d off, the imported scene data is
        // discarded: settings, scene description, newly created CAD parts and the CAD's own
        // revision content.
        if (importLocalLocation != null && !importLocalLocation.export_params.model3d) {
          // FirstOrDefault removes only a single e_settings row and a single scene_desc row for
          // fromRevision.
          var deleted_content = dbc.Table<db.Content>().FirstOrDefault(row => row.project_revision_id == fromRevision.id && row.content_type == ContentType.e_settings);
          if (deleted_content != null) Project.Delete(dbc, deleted_content);

          deleted_content = dbc.Table<db.Content>().Where(row => row.project_revision_id == fromRevision.id && row.content_type == ContentType.scene_desc).FirstOrDefault();
          if (deleted_content != null) Project.Delete(dbc, deleted_content);

          // CAD-PARTS for deleted revision parts
          List<Responce> deleted_parts = project.queryDocumentPartsRevision(DocumentPartType.cad_part, fromRevision);
          if (deleted_parts != null && deleted_parts.Count > 0) {
            var parts_for_delete = new HashSet<int>();
            foreach (var deleted_part in deleted_parts) {
              // Only CAD parts created by this import are touched. Parts that existed before keep
              // their fromRevision content here.
              if (deleted_part.created_project_revision_id == fromRevision.id) {
                if (!parts_for_delete.Contains(deleted_part.part_id)) parts_for_delete.Add(deleted_part.part_id);
                Delete(dbc, dbc.Find<DocumentPartContent>(deleted_part.content_id));
              }
            }

            // delete created_project_revision_id part
            foreach (var part_id in parts_for_delete) {
              // with cascade: content is deleted automatically
              dbc.Delete<db.DocumentPart>(part_id);
            }
          }

          // Find is dereferenced directly, so the imported_cad_id row must exist when model3d is
          // off.
          db.Document cad = dbc.Find<db.Document>(moveImportToViewerArgs.imported_cad_id);
          // If the CAD was created in neither revision, its fromRevision contents are deleted. A
          // CAD new to this import or to the working revision keeps them.
          if (cad.created_project_revision_id != fromRevision.id &&
            cad.created_project_revision_id != toRevision.id) {
            // delete modified cad revision content
            var content_cad = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.document_id == cad.id);
            if (content_cad != null) {
              foreach (var item in content_cad) Project.Delete(dbc, item);
            }
          }
        }

        // Without EditViewpoints, imported viewpoint changes are discarded. A view part created by
        // the import is deleted entirely, and one that existed before only loses its fromRevision
        // content row.
        if (!project.IsEnable(vim.Marker.OP.EditViewpoints, checkReadOnly: true)) {
          // VIEW-PARTS for deleted revision shots
          List<Responce> deleted_parts = project.queryDocumentPartsRevision(DocumentPartType.view, fromRevision);
          if (deleted_parts != null && deleted_parts.Count > 0) {
            var parts_for_delete = new HashSet<int>();
            foreach (var deleted_part in deleted_parts) {
              // Clears the in-memory home viewpoint of fromRevision when it points at a discarded
              // view. This stops ProcessHomeViewpoint from restoring it later.
              if (fromRevision.home_viewpoint_uuid == deleted_part.part_external_uuid) fromRevision.home_viewpoint_uuid = null;
              if (deleted_part.created_project_revision_id == fromRevision.id && !parts_for_delete.Contains(deleted_part.part_id)) parts_for_delete.Add(deleted_part.part_id);
              // Unlike the CAD-part loop above, this deletes the fromRevision content of every
              // returned view part, not only of those created by the import.
              Delete(dbc, dbc.Find<DocumentPartContent>(deleted_part.content_id));
            }

            // delete created_project_revision_id part
            foreach (var part_id in parts_for_delete) {
              // with cascade: content is deleted automatically
              dbc.Delete<db.DocumentPart>(part_id);
            }
          }
        }
      }

      /// <summary>
      /// Moves project-level contents such as thumbnail and e_settings into toRevision. Each import
      /// row is compared with toRevision's current content of the same type. When they are equal,
      /// the import row is deleted. Otherwise it replaces toRevision's own row and is reassigned.
      /// Moved contents that produce an IContent are queued in move_contents.
      /// </summary>
      private void ProcessContent(SQLiteConnection dbc) {
        // The thumbnail check uses toRevision's thumbnail as it was before this loop started.
        Responce existingThumbResponce = project.queryContent(ContentType.thumb, toRevision);
        var contents = dbc.Table<db.Content>().Where(row => row.project_revision_id == fromRevision.id);

        foreach (var i in contents) {
          // An imported thumbnail is dropped when the working revision already has one, or when
          // ChangeMetadata is not allowed.
          if (i.content_type == ContentType.thumb) {
            if (existingThumbResponce != null ||
              !project.IsEnable(vim.Marker.OP.ChangeMetadata, checkReadOnly: true)) {
              Project.Delete(dbc, i);
              continue;
            }
          }

          // importBytes can be null. The code below only builds an IContent when bytes were read.
          byte[] importBytes = ReadLocation(dbc, i);
          Responce resp = project.queryContent(i.content_type, toRevision);
          if (resp != null) {
            // Fast check on the stored location. If this fails, the IContent-based IsLocalEquals
            // below decides whether the two are equivalent.
            if (Utils.IsEquals(resp.location, importBytes)) {
              Project.Delete(dbc, i);
              continue;
            } else if (importBytes != null) {
              IContent content = project.createContent(i, importBytes);
              if (content != null) {
                if (content.IsLocalEquals(resp.location)) {
                  Project.Delete(dbc, i);
                  continue;
                }
              }
            }

            // resp may come from an older revision that toRevision resolves to. Only a row owned
            // by toRevision itself is deleted, so the older revision's history is kept.
            if (resp.project_revision_id == toRevision.id) {
              Project.Delete(dbc, dbc.Find<db.Content>(resp.content_id));
            }
          }

          // Reassigning the row to toRevision, rather than copying it, leaves no trace of it under
          // fromRevision.
          i.project_revision_id = toRevision.id;
          dbc.Update(i);
          if (importBytes != null) {
            IContent content = project.createContent(i, importBytes);
            if (content != null) move_contents.Add(content);
          }
          // Only the e_settings type raises editorSettingsChanged. The flag is only ever set to
          // true here.
          if (i.content_type == ContentType.e_settings) editorSettingsChanged = true;
        }
      }

      /// <summary>
      /// Handles fromRevision path rows on document parts that have loc_id 0. Each such part's uuid
      /// goes into removes, and the part's other imported rows and all its toRevision rows are
      /// deleted. Then either the path row moves to toRevision, or the part is removed when nothing
      /// else refers to it.
      /// </summary>
      private void DocPartContentsRemove(SQLiteConnection dbc) {
        var contents = dbc.Table<DocumentPartContent>().
          Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path && row.loc_id == 0);

        foreach (DocumentPartContent deleted_doc_part_path_content in contents) {

          db.DocumentPart doc_part = dbc.Find<db.DocumentPart>(deleted_doc_part_path_content.document_part_id);
          // Feeds ProcessHomeViewpoint, which checks removes to find out whether the home
          // viewpoint's part is gone.
          AddRemovedDocument(doc_part.external_uuid);

          // Delete other deleted content of same doc part
          var deleting_contents = dbc.Table<DocumentPartContent>().Where(row =>
            row.project_revision_id == fromRevision.id &&
            row.type != DocumentContentType.path &&
            row.document_part_id == deleted_doc_part_path_content.document_part_id);
          foreach (DocumentPartContent doc_part_content in deleting_contents) Delete(dbc, doc_part_content);

          // Delete CDE-path added to toRevision from import as new content version was already updated
          deleting_contents = dbc.Table<DocumentPartContent>().Where(row =>
            row.project_revision_id == toRevision.id &&
            row.document_part_id == deleted_doc_part_path_content.document_part_id);
          foreach (DocumentPartContent doc_part_content in deleting_contents) Delete(dbc, doc_part_content);

          // Counts rows of the part from any revision except this path row. Rows of fromRevision
          // and toRevision were just deleted, so what remains are rows from other revisions. For
          // example, a part with only this path row is deleted, while a part with an older body
          // row keeps it and gets the path row moved.
          deleting_contents = dbc.Table<DocumentPartContent>().Where(row =>
            row.id != deleted_doc_part_path_content.id &&
            row.document_part_id == deleted_doc_part_path_content.document_part_id);
          bool another_cad_content_exist = deleting_contents.Any();
          if (another_cad_content_exist) {
            // move content from imported to working revision
            deleted_doc_part_path_content.project_revision_id = toRevision.id;
            // The moved path row then overrides the older contents in toRevision.
            dbc.Update<DocumentPartContent>(deleted_doc_part_path_content);
          } else {
            // delete doc part and path content, don't move to working branch
            dbc.Delete<db.DocumentPart>(deleted_doc_part_path_content.document_part_id);
            Project.Delete(dbc, deleted_doc_part_path_content);
          }
        }
      }
      /// <summary>
      /// Applies the same loc_id 0 path handling as DocPartContentsRemove, but to whole documents.
      /// It does not record them in removes, and it keeps the document when it still has parts.
      /// </summary>
      private void DocContentsRemove(SQLiteConnection dbc) {
        var contents = dbc.Table<DocumentContent>().
          Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path && row.loc_id == 0);
        if (contents == null) return;

        foreach (DocumentContent deleted_doc_path_content in contents) {

          // Delete other deleted content of same document
          var deleting_contents = dbc.Table<DocumentContent>().Where(row =>
            row.project_revision_id == fromRevision.id &&
            row.type != DocumentContentType.path &&
            row.document_id == deleted_doc_path_content.document_id);
          foreach (DocumentContent dict_content in deleting_contents) Delete(dbc, dict_content);

          // Delete CDE-path added to toRevision from import as new content version was already updated
          deleting_contents = dbc.Table<DocumentContent>().Where(row =>
            row.project_revision_id == toRevision.id &&
            row.document_id == deleted_doc_path_content.document_id);
          foreach (DocumentContent dict_content in deleting_contents) Delete(dbc, dict_content);

          deleting_contents = dbc.Table<DocumentContent>().Where(row =>
            row.id != deleted_doc_path_content.id &&
            row.document_id == deleted_doc_path_content.document_id);
          // Any surviving row of the document from another revision keeps the document alive, and
          // the path row moves to toRevision.
          bool another_cad_content_exist = deleting_contents.Any();
          if (another_cad_content_exist) {
            // move content from imported to working revision
            deleted_doc_path_content.project_revision_id = toRevision.id;
            dbc.Update<DocumentContent>(deleted_doc_path_content);
          } else {
            // A document with no other content still survives when it owns document parts. In that
            // case only the path row is moved, and parts are never deleted here.
            var deleting_doc_parts = dbc.Table<db.DocumentPart>().Where(row => row.document_id == deleted_doc_path_content.document_id);
            bool have_another_part = deleting_doc_parts.Any();
            if (have_another_part) {
              // move content from imported to working revision
              deleted_doc_path_content.project_revision_id = toRevision.id;
              dbc.Update<DocumentContent>(deleted_doc_path_content);
            } else {
              // delete document and path content, don't move to working branch
              dbc.Delete<db.Document>(deleted_doc_path_content.document_id);
              Project.Delete(dbc, deleted_doc_path_content);
            }
          }
        }
      }

      /// <summary>
      /// Finds sheet documents imported with a non-null path whose body rows share the same
      /// external_uuid. For each group it keeps one document and removes or neutralises the others.
      /// </summary>
      private void RemoveDuplicateSheetDocuments(SQLiteConnection dbc) {
        var idMap = new Dictionary<string, List<Responce>>();
        List<Responce> docs = project.queryDocuments(DocumentType.sheet, DocumentContentType.path, fromRevision);

        if (docs != null) {
          foreach (Responce doc in docs) {
            // Sheets without a path location in fromRevision take no part in the duplicate search.
            if (doc.location == null) continue;

            Responce responce_body = project.queryDocumentContent(doc.id, DocumentContentType.body, fromRevision);
            if (responce_body == null) continue;

            // Dictionary<external_uuid, List<Responce>>.Add(.., Responce)
            string key = responce_body.external_uuid;
            List<Responce> values;
            // Groups bodies by external_uuid. For example, three sheets whose bodies share uuid
            // "a" form one list of 3. Two of them are handled as duplicates, and duplicates_count
            // grows by 2.
            if (!idMap.TryGetValue(key, out values)) {
              values = new List<Responce>() { responce_body };
              idMap.Add(key, values);
            } else {
              values.Add(responce_body);
            }
          }
        }

        int duplicates_count = 0;
        foreach (var uuid in idMap) {
          List<Responce> repsonces = uuid.Value;
          if (repsonces.Count <= 1) continue;

          // The entry left at index 0 after sorting with DescendingSortCompareResponceNumber is
          // the one that is kept.
          repsonces.Sort(DescendingSortCompareResponceNumber);
          duplicates_count += repsonces.Count - 1;

          // Keep only the first one
          for (int i = 1; i < repsonces.Count; i++) {
            Responce responce_body = repsonces[i];

            bool isDeleted = false;
            // A duplicate body from the import loses its fromRevision path content. If the
            // document itself was created by the import, the whole document is deleted.
            if (responce_body.project_revision_id == fromRevision.id) {
              // Delete other imported path content
              var content_for_delete = dbc.Table<DocumentContent>().Where(row => row.document_id == responce_body.id && row.project_revision_id == fromRevision.id);
              foreach (DocumentContent content in content_for_delete)
                Project.Delete(dbc, content);

              // Delete sheet document if it was created during this import
              if (responce_body.created_project_revision_id == fromRevision.id) {
                // with cascade documentcontent when delete document
                dbc.Delete<db.Document>(responce_body.id);
                isDeleted = true;
              }
            }

            // A duplicate that survived the step above loses its toRevision path content. If the
            // working revision created it, the document is deleted.
            if (!isDeleted) {
              // Delete other working path content
              var content_for_delete = dbc.Table<DocumentContent>().Where(row => row.document_id == responce_body.id && row.project_revision_id == toRevision.id);
              foreach (DocumentContent content in content_for_delete)
                Project.Delete(dbc, content);

              // Delete sheet document if it was created working revision
              if (responce_body.created_project_revision_id == toRevision.id) {
                // with cascade documentcontent when delete document
                dbc.Delete<db.Document>(responce_body.id);
                isDeleted = true;
              }
            }

            // If document body not modified, then clone document dublicate path content
            if (!isDeleted) {
              var document_content = new DocumentContent() {
                type = DocumentContentType.path,
                sub_type = responce_body.sub_type,
                document_id = responce_body.id,
                project_revision_id = toRevision.id,
              };
              // "N" formats the Guid as 32 hex digits without hyphens. This value is the new row's
              // name argument.
              Project.Insert(dbc, document_content, Guid.NewGuid().ToString("N"), null);
            }
          }
          Log.Write("{0} dublicated for '{1}'", repsonces.Count - 1, uuid.Key);
        }
        Log.Write("moveImportToViewer: remove Sheet Document dublicates: {0} {1}", duplicates_count, DocumentType.sheet);
      }

      /// <summary>
      /// For imported sheet bodies, keeps the working revision's path items when they carry a CDE
      /// link, or when the import brings no usable file name. Only the sheet part of the imported
      /// body is taken over.
      /// </summary>
      private void KeepCdeLinksInSheets(SQLiteConnection dbc) {
        var content_bodies = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.body);
        if (content_bodies == null) return;

        foreach (DocumentContent content_body in content_bodies) {
          db.Document document = dbc.Find<db.Document>(content_body.document_id);
          if (document.type != DocumentType.sheet) continue;

          Responce cde_path = project.queryDocumentContent(content_body.document_id, DocumentContentType.path, toRevision);
          // A sheet without a non-empty working path, or without a working body, is left for
          // ProcessDocuments to handle unchanged.
          if (cde_path?.location == null || cde_path.location.Length == 0) continue;

          Responce cde_body = project.queryDocumentContent(content_body.document_id, content_body.type, toRevision);
          if (cde_body?.location == null) continue;

          byte[] content_bytes = ReadLocation(dbc, content_body);
          if (content_bytes == null) continue;

          try {
            SheetLocation existing_dict = SheetLocation.Deserialize(cde_body.location);
            // Index 1 is the item examined in both dictionaries. It needs a Count of at least 2
            // and both cde_provider and cde_file_id set to count as a link.
            bool keep_existing_path =
                existing_dict.items != null && existing_dict.items.Count > 1
                && !string.IsNullOrEmpty(existing_dict.items[1].cde_provider)
                && !string.IsNullOrEmpty(existing_dict.items[1].cde_file_id);
            SheetLocation imported_dict = SheetLocation.Deserialize(content_bytes);
            if (!keep_existing_path) {
              // Example: an imported body with one item, or with items[1].file_name empty, keeps
              // the existing path. An imported items[1] with a file name replaces it when the
              // existing item has no CDE link.
              keep_existing_path = !(imported_dict.items != null && imported_dict.items.Count > 1)
                || string.IsNullOrEmpty(imported_dict.items[1].file_name);
            }
            if (keep_existing_path) {
              existing_dict.sheet = imported_dict.sheet;
              content_body.sub_type = cde_body.sub_type;
              // The import row stays in fromRevision. Only its bytes (existing items plus the
              // imported sheet) and its sub_type change, so later merging sees the combined body.
              Project.Update(dbc, content_body, SheetLocation.SerializeToBytes(existing_dict));
            }
          } catch (Exception e) {
            // On a deserialization or update failure the row is left as imported and the loop
            // continues.
            Log.Write(e.ToString());
          }
        }
      }

      /// <summary>
      /// Moves document contents into toRevision with the same equal-or-replace rule as
      /// ProcessContent. Here equality is only tested when sub_type matches. The method records
      /// each changed document and queues contents without a CDE link at index 1. Finally it
      /// reassigns documents created by the import to toRevision.
      /// </summary>
      private void ProcessDocuments(SQLiteConnection dbc) {
        var contents = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id);
        if (contents != null) {
          foreach (DocumentContent i in contents) {
            byte[] importBytes = ReadLocation(dbc, i);

            Responce resp = project.queryDocumentContent(i.document_id, i.type, toRevision);
            if (resp != null) {
              // A different sub_type skips both equality checks, so the import always replaces the
              // working row.
              if (resp.sub_type == i.sub_type) {
                if (Utils.IsEquals(resp.location, importBytes)) {
                  Project.Delete(dbc, i);
                  continue;
                } else if (importBytes != null) {
                  db.Document parentDoc = dbc.Find<db.Document>(i.document_id);
                  IContent content = project.createDocumentContent(i, parentDoc.type, importBytes);
                  if (content != null) {
                    if (content.IsLocalEquals(resp.location)) {
                      Project.Delete(dbc, i);
                      continue;
                    }
                  }
                }
              }

              if (resp.project_revision_id == toRevision.id) {
                Project.Delete(dbc, dbc.Find<DocumentContent>(resp.content_id));
              }
            }

            i.project_revision_id = toRevision.id;
            dbc.Update(i);

            db.Document doc = dbc.Find<db.Document>(i.document_id);
            // Every content that is kept marks its document as changed, even when no bytes were
            // read.
            AddChangedDocument(doc.external_uuid);

            if (importBytes != null) {
              IContent content = project.createDocumentContent(i, doc.type, importBytes);
              if (content != null) {
                // Queued only when there are no paths, or when path index 1 is not a CDE link. For
                // example, content whose second path is a CDE link is moved in the database but
                // not added to move_contents.
                if (content.Pathes() < 1 || !content.IsCDELinkByIndex(1)) {

                  // For sheets that replace existing content, the working version is rebuilt as an
                  // IContent. The import is dropped from the queue when
                  // SheetLocation.IsFilesEquals finds the same files.
                  if ((resp != null) && (doc.type == DocumentType.sheet)) {
                    IContent content_existing = project.createDocumentContent(resp.content_id, doc.type, i.type, resp.sub_type, resp.location, resp.project_revision_id);
                    SheetContent sheet_imported = content as SheetContent;
                    SheetContent sheet_existing = content_existing as SheetContent;
                    if ((sheet_imported != null) && (sheet_existing != null)) {
                      if (SheetLocation.IsFilesEquals(sheet_imported.location, sheet_existing.location))
                        content = null;
                    }
                  }

                  if (content != null) move_contents.Add(content);
                }
              }
            } else {
              // import doc x to work branch (where doc x was created change it modification type from created to modified)
              if (doc.type == DocumentType.cad && i.type == DocumentContentType.path) {
                var item = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == i.document_id);
                if (item != null) {
                  dbc.Delete(item);
                }
              }
            }

            // Any moved CAD content only sets viewerSceneChanged to true. It never clears it.
            if (doc.type == DocumentType.cad) viewerSceneChanged = true;
          }
        }

        // Documents created by the import become owned by toRevision, so later checks against
        // created_project_revision_id see them as working-revision documents.
        var docs = dbc.Table<db.Document>().Where(row => row.created_project_revision_id == fromRevision.id);
        if (docs != null) {
          foreach (db.Document i in docs) {
            i.created_project_revision_id = toRevision.id;
            dbc.Update(i);
          }
        }
      }

      /// <summary>
      /// Applies the duplicate removal of RemoveDuplicateSheetDocuments to document parts, grouping
      /// on part_external_uuid. It runs once per DocumentPartType value from 0 to 3, each with its
      /// own map and its own log count.
      /// </summary>
      private void RemoveDuplicateDocumentParts(SQLiteConnection dbc) {
        for (int doc_type = 0; doc_type < 4; doc_type++) {
          var idMap = new Dictionary<string, List<Responce>>();
          List<Responce> docs_parts = project.queryDocumentParts((DocumentPartType)doc_type, DocumentContentType.path, fromRevision);

          if (docs_parts != null) {
            foreach (Responce docs_part in docs_parts) {
              if (docs_part.location == null) continue;

              // Only parts that have a body row in fromRevision can be matched as duplicates.
              Responce responce_body = project.queryDocumentPartContent(docs_part.part_id, DocumentContentType.body, fromRevision);
              if (responce_body == null) continue;

              // Dictionary<external_uuid, List<Responce>>.Add(.., Responce)
              string key = responce_body.part_external_uuid;
              List<Responce> values;
              if (!idMap.TryGetValue(key, out values)) {
                values = new List<Responce>() { responce_body };
                idMap.Add(key, values);
              } else {
                values.Add(responce_body);
              }
            }
          }

          int duplicates_count = 0;
          foreach (var uuid in idMap) {
            List<Responce> repsonces = uuid.Value;
            if (repsonces.Count <= 1) continue;

            repsonces.Sort(DescendingSortCompareResponceNumber);
            duplicates_count += repsonces.Count - 1;

            // Keep only the first one
            for (int i = 1; i < repsonces.Count; i++) {
              Responce responce_body = repsonces[i];

              bool isDeleted = false;
              if (responce_body.project_revision_id == fromRevision.id) {
                // Delete other imported path content
                var content_for_delete = dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == responce_body.part_id && row.project_revision_id == fromRevision.id);
                foreach (DocumentPartContent content in content_for_delete)
                  Project.Delete(dbc, content);

                // Delete CAD-document if it was created during this import
                if (responce_body.created_project_revision_id == fromRevision.id) {
                  // with cascade documentcontent when delete document
                  dbc.Delete<db.DocumentPart>(responce_body.part_id);
                  isDeleted = true;
                }
              }

              if (!isDeleted) {
                // Delete other working path content
                var content_for_delete = dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == responce_body.part_id && row.project_revision_id == toRevision.id);
                foreach (DocumentPartContent content in content_for_delete)
                  Project.Delete(dbc, content);

                // Delete CAD-document if it was created working revision
                if (responce_body.created_project_revision_id == toRevision.id) {
                  // with cascade documentcontent when delete document
                  dbc.Delete<db.DocumentPart>(responce_body.part_id);
                  isDeleted = true;
                }
              }

              // A part that neither revision created gets an empty path in toRevision through
              // InsertEmptyPartPath, instead of being deleted.
              if (!isDeleted) {
                // Add part path to delete dublicate from viewer
                InsertEmptyPartPath(dbc, toRevision.id, responce_body.part_id, responce_body.sub_type);
              }
            }
            Log.Write("{0} dublicated for '{1}'", repsonces.Count - 1, uuid.Key);
          }
          Log.Write("moveImportToViewer: remove DocumentPart dublicates: {0} {1}", duplicates_count, (DocumentPartType)doc_type);
        }
      }

      
      /// <summary>
      /// Finds the imported CAD's parts that have a path location in toRevision but no path row at
      /// all in fromRevision. It adds an empty path for each of them to fromRevision, so the later
      /// merge carries that empty path into the working revision.
      /// </summary>
      private void DeleteNotUpdatedDocumentCadParts(SQLiteConnection dbc) {
        var existingParts = project.queryDocumentParts(moveImportToViewerArgs.imported_cad_id, DocumentPartType.cad_part, DocumentContentType.path, toRevision);
        if (existingParts == null) return;

        // ToList fixes the import path rows before any inserts, so the lazy query below gives the
        // same parts when it is enumerated again for Any.
        List<DocumentPartContent> importCadPartPaths = dbc.Table<DocumentPartContent>().
          Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path).ToList();

        var existingCadPartsNotUpdated = from existingItem in existingParts
                                         where existingItem.location != null
                                         where !importCadPartPaths.Exists(importItem => importItem.document_part_id == existingItem.part_id)
                                         select existingItem;

        foreach (var existingPart in existingCadPartsNotUpdated) {
          // The inserted row uses the _default sub_type, whatever the existing path's sub_type
          // was.
          InsertEmptyPartPath(dbc, fromRevision.id, existingPart.part_id, DocumentContentSubType._default);
          Log.Write("moveImportToViewer: deleting not updated CadPart : uuid = {0}", existingPart.external_uuid);
        }
        // This is a plain assignment, so it sets the flag to false when no part was found,
        // whatever it held before.
        viewerSceneChanged = existingCadPartsNotUpdated.Any();
      }

      /// <summary>
      /// Moves document part contents into toRevision with the same rules as ProcessDocuments,
      /// minus the sheet-specific file comparison. It then reassigns parts created by the import.
      /// </summary>
      private void ProcessDocumentParts(SQLiteConnection dbc) {
        var contents = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == fromRevision.id);
        foreach (DocumentPartContent i in contents) {
          byte[] importBytes = ReadLocation(dbc, i);

          Responce resp = project.queryDocumentPartContent(i.document_part_id, i.type, toRevision);
          if (resp != null) {
            // As with documents, a sub_type mismatch skips the equality checks and forces
            // replacement.
            if (resp.sub_type == i.sub_type) {
              if (Utils.IsEquals(resp.location, importBytes)) {
                Project.Delete(dbc, i);
                continue;
              } else if (importBytes != null) {
                db.DocumentPart parentDoc = dbc.Find<db.DocumentPart>(i.document_part_id);
                IContent content = project.createDocumentPartContent(i, parentDoc.type, importBytes);
                if (content != null) {
                  if (content.IsLocalEquals(resp.location)) {
                    Project.Delete(dbc, i);
                    continue;
                  }
                }
              }
            }

            if (resp.project_revision_id == toRevision.id) {
              Project.Delete(dbc, dbc.Find<DocumentPartContent>(resp.content_id));
            }
          }

          i.project_revision_id = toRevision.id;
          dbc.Update(i);

          db.DocumentPart part = dbc.Find<db.DocumentPart>(i.document_part_id);
          // Every moved part content marks its part uuid as changed.
          AddChangedDocument(part.external_uuid);

          if (importBytes != null) {
            IContent content = project.createDocumentPartContent(i, part.type, importBytes);
            if (content != null) {
              // Same rule as for documents: skipped when path index 1 is a CDE link.
              if (content.Pathes() < 1 || !content.IsCDELinkByIndex(1)) move_contents.Add(content);
            }
          }

          // Either CAD part type marks the viewer scene as changed.
          if (part.type == ralveto.db.DocumentPartType.cad_part || part.type == ralveto.db.DocumentPartType.instance_cad_part) viewerSceneChanged = true;
        }

        // Parts created by the import become owned by toRevision.
        var parts = dbc.Table<db.DocumentPart>().Where(row => row.created_project_revision_id == fromRevision.id);
        foreach (db.DocumentPart i in parts) {
          i.created_project_revision_id = toRevision.id;
          dbc.Update(i);
        }
      }

      /// <summary>
      /// Merges the home viewpoint when ChangeMetadata is allowed. An imported home viewpoint is
      /// adopted when the working revision has none, or when its one is in removes. A working home
      /// viewpoint found in removes is cleared otherwise.
      /// </summary>
      private void ProcessHomeViewpoint(SQLiteConnection dbc) {
        if (project.IsEnable(vim.Marker.OP.ChangeMetadata, checkReadOnly: true)) {
          // The working home viewpoint counts as deleted only if DocPartContentsRemove recorded
          // its uuid in removes.
          bool is_home_viewpoint_deleted = !string.IsNullOrEmpty(toRevision.home_viewpoint_uuid) && removes.ContainsKey(toRevision.home_viewpoint_uuid);
          if (!string.IsNullOrEmpty(fromRevision.home_viewpoint_uuid) && (string.IsNullOrEmpty(toRevision.home_viewpoint_uuid) || is_home_viewpoint_deleted)) {
            // restore last import state if had not accepted/rejected this import
            if (project.currentProjectRev.branch_type == ProjectBranchType.viewer) {
              project.HomeViewPoint = project.GetViewPoint(fromRevision.home_viewpoint_uuid, null);
            } else {
              toRevision.home_viewpoint_uuid = fromRevision.home_viewpoint_uuid;
              dbc.Update<ProjectRev>(toRevision);
            }
          } else if (is_home_viewpoint_deleted) {
            if (project.currentProjectRev.branch_type == ProjectBranchType.viewer) {
              project.HomeViewPoint = null;
            } else {
              toRevision.home_viewpoint_uuid = null;
              dbc.Update<ProjectRev>(toRevision);
            }
          }
        }
      }
    }
  }
}
