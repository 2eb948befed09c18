/*
 * Keeps markers and their history in step inside the cache. Operations (add, change, delete, read
 * flags, comments, file uploads) go either to in-memory collections when OnlyMem is set or to
 * SQLite rows inside try_transaction_commit. When UseLog is set, each operation also gets a log
 * entry. OperationExec applies and logs an operation when it begins, and OperationComplete later
 * writes the final marker body and drops the log row named by op.db_id. IsEnable and
 * IsEnableMarker gate actions by project kind, read-only state, a linked-issue rule and role.
 * Large visual-operation blobs are moved into files under the marker's folder.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using System.IO;
using System.Linq;
using SQLite;
using System.Text;
using static vim.HostApp;
using ralveto;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			/// <summary>
			/// A null visual operation gives false and a null path; otherwise the lookup goes
			/// through GetFile using the operation's stored file_name.
			/// </summary>
			public bool GetVOFile(SMarker s, SMarker.VisualOperations vo, out string full_path)
			{
				if (vo == null)
				{
					full_path = null;
					return false;
				}
				return GetFile(s, vo.file_name, out full_path);
			}

			/// <summary>
			/// Same rule as the SMarker overload, for a Marker instance.
			/// </summary>
			public bool GetVOFile(Marker s, SMarker.VisualOperations vo, out string full_path)
			{
				if (vo == null)
				{
					full_path = null;
					return false;
				}
				return GetFile(s, vo.file_name, out full_path);
			}

			public bool ExtractVO(SMarker s, SMarker.VisualOperations vo, out Stream stream)
			{
				// Null marker or operation is passed on as a null guid or file name, so
				// extractFile decides the outcome for missing input.
				return extractFile(s?.guid, vo?.file_name, out stream);
			}

			/// <summary>
			/// Moves an inline visual-operation blob out to a file and keeps only its name. It acts
			/// only for Regular or RClashImport sources, with a project, a non-zero storage_hash,
			/// data present and no file_name yet. Example: a 4 KB blob stays inline, while a 40 KB
			/// blob is written to "&lt;marker_guid&gt;/&lt;new guid&gt;.vo".
			/// </summary>
			protected internal void trySaveToFile(string marker_guid, SMarker.VisualOperations vo, SMarkerOperation.Src src)
			{
				if ((src != SMarkerOperation.Src.Regular) && (src != SMarkerOperation.Src.RClashImport))
					return;
				if (project == null)
					return;
				if (vo == null || vo.storage_hash == 0 || vo.storage == null || !string.IsNullOrEmpty(vo.file_name))
					return;
				// When runtime is neither 0 nor Unity, a non-local project that has a local
				// storage path keeps its data inline.
				if (runtime != 0 && runtime != Runtime.Unity)
				{
					if (!project.IsLocal && project.Params.GetLocalStoragePath() != null)
						return;
				}
				// Threshold is 10 * 1024 = 10240 bytes; a blob of 9000 bytes returns here
				// unchanged.
				if (vo.storage.Length < 10 * 1024)
					return;
				try
				{
					// A fresh GUID gives each moved blob its own name within the marker's folder.
					var file_name = Guid.NewGuid().ToString() + ".vo";
					var relat_path = $"{marker_guid}/{file_name}";

					using (var stream = new MemoryStream(vo.storage))
					{
						// A failed write returns with storage still set, so the operation still
						// holds its data.
						if (!FolderStorage.DoReplaceEntry(storage.project_folder_path + relat_path, stream))
							return;
					}

					// Storage is cleared only after the write succeeded; clearing earlier would
					// lose the data when the write fails. An exception is logged and leaves vo as
					// it was.
					vo.storage = null;
					vo.file_name = file_name;
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
					return;
				}
			}

			/// <summary>
			/// In-memory removal, ignored when the cache is database-backed. GUIDs not present in
			/// the map are skipped.
			/// </summary>
			internal void delete(List<Guid> deleteList)
			{
				if (!OnlyMem)
					return;
				foreach (var guid in deleteList)
				{
					if (markersMap.TryGetValue(guid, out var sm))
					{
						// Map and list are both updated from the same found object so they stay in
						// step.
						markersMap.Remove(sm.GUID);
						markersList.Remove(sm);
					}
				}
			}

			/// <summary>
			/// Database-backed removal, ignored when OnlyMem is set; all deletions run inside one
			/// try_transaction_commit call.
			/// </summary>
			internal void delete(List<string> deleteList)
			{
				if (OnlyMem)
					return;
				try_transaction_commit(
					(dbc) =>
					{
						delete(dbc, deleteList);
						return ResultInfo.Ok;
					}
				);
			}

			/// <summary>
			/// First joins the db_id of each pending upload operation into a list such as "12, 15",
			/// or null when there are none. clearLogDeletedMarker receives it as ids to skip. Then,
			/// per guid, this removes the marker row, its comment index rows, its log entries and
			/// its storage folder. postLogChanged runs once after the loop.
			/// </summary>
			private void delete(SQLiteConnection dbc, List<string> deleteList)
			{
				StringBuilder sb = new StringBuilder();
				int n = 0;
				foreach (var op in upload_ops.Values)
				{
					if(n>0)
						sb.Append(", ");
					sb.Append(op.db_id.ToString());
					n++;
				}
				string idsToSkip = n > 0 ? sb.ToString() : null;

				foreach (var guid in deleteList)
				{
					dbc.ExecuteScalar<long>("DELETE FROM Marker WHERE guid == ?", guid);
					dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ?", guid);
					clearLogDeletedMarker(dbc, guid, idsToSkip);
					storage.DeleteDir(guid);
				}
				
				postLogChanged();
			}

			/// <summary>
			/// Chooses the removal path by OnlyMem: the in-memory path keys by GUID values, the
			/// database path by the string guid.
			/// </summary>
			private void delete(SQLiteConnection dbc, List<SMarker> deleteList)
			{
				if (OnlyMem)
				{
					var guidList = new List<Guid>(deleteList.Count);
					foreach (var m in deleteList)
					{
						guidList.Add(m.GUID);
					}
					delete(guidList);
				}
				else
				{
					var guidList = new List<string>(deleteList.Count);
					foreach (var m in deleteList)
					{
						guidList.Add(m.guid);
					}
					delete(dbc, guidList);
				}
			}

			/// <summary>
			/// Lists the operations that are checked against the project-wide User role instead of
			/// a marker role; IsEnable and IsEnableMarker branch on this.
			/// </summary>
			private bool notMarkerOp(Marker.OP op)
			{
				switch (op)
				{
					case Marker.OP.CreateMarker:
					case Marker.OP.CreateTag:
					case Marker.OP.Edit3d:
					case Marker.OP.ViewPublicIssue:
					case Marker.OP.ManageProjectRights:
					case Marker.OP.ChangeProjectOwner:
					case Marker.OP.ManageIssueTagsAcrossProject:
					case Marker.OP.ManageIssueFilterSet:
					case Marker.OP.ExportSheetsToPdf:
					case Marker.OP.ExportProjectToExe:
					case Marker.OP.ManageIssuePreset:
					case Marker.OP.AttachProjectToProcore:
					case Marker.OP.AttachIssueToProcore:
					case Marker.OP.DetachIssueFromProcore:
					case Marker.OP.DetachProjectFromProcore:
					case Marker.OP.ChangeProjectConnectionToProcore:
					case Marker.OP.AttachProjectToBox:
					case Marker.OP.DetachProjectFromBox:
					case Marker.OP.ChangeConnectedShortcutsToExternalService:
					case Marker.OP.ManageSearchSets:
					case Marker.OP.ManageFavoriteAttribs:
					case Marker.OP.ManageObjectProperties:
					case Marker.OP.AssignObjectProperties:
					case Marker.OP.ManageAppearanceTemplates:
						return true;
				}
				return false;
			}

			/// <summary>
			/// During clash sync, each listed editing operation is replaced by AllowClashSync, so
			/// that one right decides them all; without clash sync, and for any other operation,
			/// the input is returned as is.
			/// </summary>
			private Marker.OP clashSyncOpTranslate(Marker.OP op, bool isClashSync, bool isRClashSync)
			{
				if (!isClashSync)
					return op;
				switch (op)
				{
					case Marker.OP.CreateComment:
					case Marker.OP.EditTitle:
					case Marker.OP.EditStatus:
					case Marker.OP.EditIAmWathcher:
					case Marker.OP.EditMarkup:
					case Marker.OP.CloseIssue:
					case Marker.OP.ChangeCamera:
					case Marker.OP.ChangeSelection:
					case Marker.OP.ChangeSectioncuts:
					case Marker.OP.ChangeClash:
						return Marker.OP.AllowClashSync;
				}
				return op;
			}

			/// <summary>
			/// Checks run in order: no project reference gives false, and a non-cloud project gives
			/// true with no further checks. Missing permissions or read-only gives false. Next come
			/// the linked-issue rule and the project-wide operations checked against the User role.
			/// Marker operations need a marker and use its role. Example: CreateComment with
			/// isClashSync on a cloud project is checked as AllowClashSync against
			/// permissions.Role(sm).
			/// </summary>
			public bool IsEnable(SMarker sm, Marker.OP op, bool isClashSync = false, bool isRClashSync = false)
			{
				if (projectReference == null)
				{
					return false;
				}
				if (!projectReference.IsCloudProject())
					return true;
				if (permissions == null || IsReadOnly)
					return false;

				if (sm != null)
				{
					// A marker counts as linked when its procore id is set. When that id is empty,
					// it counts as linked only if its loaded Marker has the matching Field flag
					// pending upload. A marker that is not loaded counts as 0 flags.
					bool isProcoreIssue = 
						(string.IsNullOrEmpty(sm.procore?.id)?
							((Marker.api.GetLoaded(sm.GUID)?.UploadingFields ?? 0) & Marker.Field.Procore) != 0 : true);
					// Linked markers may not change status or be closed, whatever the role.
					if (isProcoreIssue)
					{
						switch (op)
						{
							case Marker.OP.EditStatus:
							case Marker.OP.CloseIssue:
								return false;
						}
					}
				}
				if (notMarkerOp(op))
				{
					return permissions.IsEnable(Marker.PermissionRole.User, op);
				}
				else
				{
					if (sm == null)
						return false;
					// RClash sync skips the role check, but only after the read-only and
					// linked-issue checks above have passed.
					if (isRClashSync)
						return true;
					op = clashSyncOpTranslate(op, isClashSync, isRClashSync);
					return permissions.IsEnable(permissions.Role(sm), op);
				}
			}

			/// <summary>
			/// Same rules as IsEnable, reading UploadingFields straight from the Marker instead of
			/// looking up a loaded copy.
			/// </summary>
			public bool IsEnableMarker(Marker m, Marker.OP op, bool isClashSync = false, bool isRClashSync = false)
			{
				if (projectReference == null)
				{
					return false;
				}
				if (!projectReference.IsCloudProject())
					return true;
				if (permissions == null || IsReadOnly)
					return false;

				if (m != null)
				{
					bool isProcoreIssue = 
						string.IsNullOrEmpty(m.procore?.id)?
							(m.UploadingFields & Marker.Field.Procore) != 0 : true;
					if (isProcoreIssue)
					{
						switch (op)
						{
							case Marker.OP.EditStatus:
							case Marker.OP.CloseIssue:
								return false;
						}
					}
				}

				if (notMarkerOp(op))
				{
					return permissions.IsEnable(Marker.PermissionRole.User, op);
				}
				else
				{
					if (m == null)
						return false;
					if (isRClashSync)
						return true;
					op = clashSyncOpTranslate(op, isClashSync, isRClashSync);
					return permissions.IsEnable(permissions.Role(m), op);
				}
			}

			/// <summary>
			/// Returns true only when the new permissions differ and were saved. Both null gives
			/// false, and exactly one null counts as a change with isViewPublicChanged set.
			/// Otherwise the first 78 ops entries are compared on author, assigned and user. No
			/// difference returns false without writing. isViewPublicChanged then reflects entry 21
			/// alone.
			/// </summary>
			protected internal bool setPermissions(SPermissions p, out bool isViewPublicChanged)
			{
				isViewPublicChanged = false;
				if ((permissions == null) && (p == null))
					return false;
				if ((permissions == null) || (p == null))
				{
					isViewPublicChanged = true;
				}
				else
				{
					var change = false;
					for (var i = 0; i < 78; ++i)
					{
						var v1 = permissions.ops[i];
						var v2 = p.ops[i];
						if (((v1.author != v2.author) || (v1.assigned != v2.assigned)) ||
							(v1.user != v2.user))
						{
							change = true;
							break;
						}
					}
					if (!change)
						return false;
					var v1m = permissions.ops[21];
					var v2m = p.ops[21];
					isViewPublicChanged = ((v1m.author != v2m.author) || (v1m.assigned != v2m.assigned)) ||
						(v1m.user != v2m.user);
				}
				// The field is replaced before the transaction, so a failed save still leaves the
				// new permissions in memory while the method returns false.
				permissions = p;
				return try_transaction_commit((dbc) =>
				{
					// Update does not insert, so this relies on the Permissions parameter row
					// already existing.
					var pblob = new ParamAsBlob { id = (int)ParamType.Permissions, value = SPermissions.SerializeToBytes(permissions) };
					dbc.Update(pblob);
					return ResultInfo.Ok;
				}).IsOk;
			}

			/// <summary>
			/// Handles local Change operations that carry both markers and some upload flags. Each
			/// of the three checked flags is dropped when its in and out values are equal, and any
			/// flag left is recorded as an error. Example: Snapshot|Title flagged with equal
			/// snapshots ends at 0, and nothing is added.
			/// </summary>
			private void checkModificationIgnored(SMarkerOperation op)
			{
				if (!((op.code == SMarkerOperation.Code.Change) &&
					(op.src != SMarkerOperation.Src.Remote) && (op.src != SMarkerOperation.Src.Convert) && (op.src != SMarkerOperation.Src.Convert425) &&
					(op.in_marker != null) && (op.out_marker != null)))
					return;

				if (op.uploading_fields == 0)
					return;

				var df = op.uploading_fields;
				
				// Only snapshot, lines and internal properties are considered; every other flag is
				// masked off here.
				df &= (ulong)Marker.Field.Snapshot | (ulong)Marker.Field.Lines | (ulong)Marker.Field.InternalProperties;
				if ((df & ((ulong)Marker.Field.Snapshot)) != 0)
				{
					if (Marker.Snapshot.IsEquals(op.in_marker.snapshot, op.out_marker.snapshot, true))
						df &= ~((ulong)Marker.Field.Snapshot);
				}
				if ((df & ((ulong)Marker.Field.Lines)) != 0)
				{
					if (Marker.Line.IsEquals(op.in_marker.lines, op.out_marker.lines))
						df &= ~((ulong)Marker.Field.Lines);
				}
				if ((df & ((ulong)Marker.Field.InternalProperties)) != 0)
				{
					if (SMarker.InternalProperties.isEquals(op.in_marker.internal_properties, op.out_marker.internal_properties))
						df &= ~((ulong)Marker.Field.InternalProperties);
				}
				if (df == 0)
					return;
				// The operation's own flags are narrowed to the differing fields before it is
				// recorded, so the recorded op shows only those.
				op.uploading_fields = df;
				op.result = new SMarkerOperation.Result { id = 6 };
				ErrorsAdd(op);
			}

			/// <summary>
			/// For a Differences comment, builds one synthetic Change operation per non-zero
			/// errTime and errPermission, so up to two. Each has out_marker equal to in_marker, the
			/// comment in out_comments and its earlier version from op.in_comments. The error value
			/// travels in uploading_fields, and the result id of 6 or -6 tells the two kinds apart.
			/// </summary>
			private void CheckDiffErrors(SMarkerOperation op, SMarker.Comment cs)
			{
				if (cs == null)
					return;
				if (cs.type == SMarker.Comment.CommentType.Differences)
				{
					if (cs.errTime != 0)
					{
						var lop = new SMarkerOperation
						{
							code = SMarkerOperation.Code.Change,
							in_marker = op.in_marker,
							in_comments = new List<SMarker.Comment> ( ),
							out_marker = op.in_marker,
							out_comments = new List<SMarker.Comment>()
						};
						lop.out_comments.Add(cs);
						if (op.in_comments != null)
						{
							foreach (var cs1 in op.in_comments)
							{
								// Only the first earlier comment with the same GUID is attached.
								if (cs1.GUID == cs.GUID)
								{
									lop.in_comments.Add(cs1);
									break;
								}
							}
						}
						lop.uploading_fields = (ulong)cs.errTime;

						lop.result = new SMarkerOperation.Result { id = 6 };
						lop.results = new List<SMarkerOperation.Result>();
						lop.results.Add(lop.result);
						ErrorsAdd(lop);
					}

					if (cs.errPermission != 0)
					{
						var lop = new SMarkerOperation
						{
							code = SMarkerOperation.Code.Change,
							in_marker = op.in_marker,
							in_comments = new List<SMarker.Comment>(),
							out_marker = op.in_marker,
							out_comments = new List<SMarker.Comment>()
						};
						lop.out_comments.Add(cs);
						if (op.in_comments != null)
						{
							foreach (var cs1 in op.in_comments)
							{
								if (cs1.GUID == cs.GUID)
								{
									lop.in_comments.Add(cs1);
									break;
								}
							}
						}
						lop.uploading_fields = (ulong)cs.errPermission;

						lop.result = new SMarkerOperation.Result { id = -6 };
						lop.results = new List<SMarkerOperation.Result>();
						lop.results.Add(lop.result);
						ErrorsAdd(lop);
					}
				}
			}

			/// <summary>
			/// Copies out_marker's snapshot links into Differences comments whose previous snapshot
			/// has the same filename as out_marker's snapshot. This is done in the logged
			/// AddComments bodies of the marker and in its stored comment rows. It reads
			/// op.out_marker.snapshot without a null check, so callers must supply one.
			/// </summary>
			private void FixDiffAndOps(SQLiteConnection dbc, SMarker marker, SMarkerOperation op)
			{
				var prev_filename = op.out_marker.snapshot.filename;
				var target_marker_guid = op.in_marker.guid;
				var logs = dbc.Table<dbMarkerLog>().Where(rec => ((rec.guid == target_marker_guid) && ((SMarkerOperation.Code)rec.code == SMarkerOperation.Code.AddComments))).ToList();
				for(int i = 0; i < logs.Count; i++)
				{
					var log = logs[i];
					var bodyMarkerOP = dbc.Find<dbMarkerLogBody>(log.id);
					var dif_op = SMarkerOperation.Deserialize(bodyMarkerOP.operation);
					var comments = dif_op.in_comments;
					if (comments != null)
					{
						foreach (var comment in comments)
						{
							if (comment.type == SMarker.Comment.CommentType.Differences)
							{
								if (comment.prev_marker != null && comment.prev_marker.snapshot != null && string.Equals(comment.prev_marker.snapshot.filename, prev_filename))
								{
									comment.prev_marker.snapshot.links = op.out_marker.snapshot.links;
									if(!OnlyMem)
										dbc.Update(new dbMarkerLogBody { id = log.id, operation = SMarkerOperation.SerializeToBytes(dif_op) });
									break;
								}
							}
						}
					}
				}
				var type = (int)SMarker.Comment.CommentType.Differences;
				// prev_file_name is filled by insertComments only for Differences comments, which
				// is what makes this filter work.
				var LinkComments = dbc.Table<dbMarkerComment>().Where(rec => ((rec.marker_guid == marker.guid) && (rec.type == type) && (rec.prev_file_name == prev_filename))).ToArray();
				foreach (var ldbc in LinkComments)
				{
					var comm = dbc.Find<dbMarkerCommentBody>(ldbc.id);
					var linked_comment = SMarker.Comment.Deserialize(comm.comment);
					linked_comment.prev_marker.snapshot.links = op.out_marker.snapshot.links;
					comm.comment = SMarker.Comment.SerializeToBytes(linked_comment);
					dbc.Update(comm);
					// Only the first matching stored comment is updated.
					break;
				}
			}
			
			/// <summary>
			/// Applies an operation to the cache and records it. For each code, logMemAdd returns
			/// true under OnlyMem, and the branch then touches only memory. Otherwise the marker
			/// row and a log entry are written in one transaction. NoChanges comes back when no
			/// marker is available for the code or the code is not handled.
			/// </summary>
			public ResultInfo OperationExec(SMarkerOperation op, SMarker s)
			{
				switch (op.code)
				{
					case SMarkerOperation.Code.Get:
						return try_transaction_commit(
							(dbc) =>
							{
								logAdd(dbc, op);
								return ResultInfo.Ok;
							}
						);
					case SMarkerOperation.Code.Add:
						// Add always builds a new SMarker from in_marker and ignores the passed
						// one.
						s = new SMarker();
						// The snapshot data is moved into the storage through addSnapshot.
						// Import and Convert sources are passed as the import flag.
						s.from(op.in_marker, false, false, false);
						if (s.snapshot != null)
							addSnapshot(s, ((op.src == SMarkerOperation.Src.Import)||(op.src == SMarkerOperation.Src.Convert))||(op.src == SMarkerOperation.Src.Convert425));
						if (logMemAdd(op))
						{
							markersMap.Add(s.GUID, s);
							markersList.Add(s);
							return ResultInfo.Ok;
						}
						return try_transaction_commit(
							(dbc) =>
							{
								var dbm = new dbMarker { guid = s.guid, marker = SMarker.SerializeToBytes(s) };
								dbc.Insert(dbm);
								// The new row id is written back to both s and in_marker so later
								// Change and OperationComplete calls can address the row.
								s.db_id = dbm.id;
								op.in_marker.db_id = dbm.id;
								// Tags are saved only when addTags returns true.
								if (addTags(s.tags))
									saveTags(dbc);
								logAdd(dbc, op);
								return ResultInfo.Ok;
							}
						);
					case SMarkerOperation.Code.Change:
						// Change expects the caller's already-edited marker; with none it falls
						// through to NoChanges.
						if (s != null)
						{
							if (op.in_marker.snapshot != null)
								addSnapshot(s, ((op.src == SMarkerOperation.Src.Import)||(op.src == SMarkerOperation.Src.Convert))||(op.src == SMarkerOperation.Src.Convert425));
							if (logMemAdd(op))
							{
								return ResultInfo.Ok;
							}
							return try_transaction_commit(
								(dbc) =>
								{
									var dbm = new dbMarker { id = s.db_id, guid = s.guid, marker = SMarker.SerializeToBytes(s) };
									dbc.Update(dbm);
									if (addTags(s.tags))
										saveTags(dbc);
									logAdd(dbc, op);
									return ResultInfo.Ok;
								}
							);
						}
						break;
					case SMarkerOperation.Code.Delete:
						// in_marker is used when it already has a row id; otherwise the body is
						// loaded by GUID.
						s = op.in_marker;
						if (s.db_id == 0)
							s = GetBody(op.in_marker.GUID);
						if (s != null)
						{
							if (logMemAdd(op))
							{
								markersMap.Remove(s.GUID);
								markersList.Remove(s);
								return ResultInfo.Ok;
							}

							return try_transaction_commit(
								(dbc) =>
								{
									object md = s.db_id;
									dbc.Delete<dbMarker>(md);
									dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ?", s.guid);
									storage.DeleteDir(s.guid);

									// The Delete entry is logged only when
									// clearLogDeletedMarkerAndCheckAdded returns false.
									if (!clearLogDeletedMarkerAndCheckAdded(dbc, s))
										logAdd(dbc, op);
									
									return ResultInfo.Ok;
								}
							);
						}
						break;
					case SMarkerOperation.Code.Readed:
						if (s == null)
							s = GetBody(op.in_marker.GUID, op.in_marker.db_id);
						if (s != null)
						{
							s.unread = false;
							if (logMemAdd(op))
							{
								return ResultInfo.Ok;
							}

							return try_transaction_commit(
								(dbc) =>
								{
									var dbm = new dbMarker { id = s.db_id, guid = s.guid, marker = SMarker.SerializeToBytes(s) };
									dbc.Update(dbm);
									logAdd(dbc, op);
									return ResultInfo.Ok;
								}
							);
						}
						break;
					case SMarkerOperation.Code.AddComments:
						if (s == null)
							s = GetBody(op.in_marker.GUID, op.in_marker.db_id);
						if (s != null)
						{
							bool hasDiff = false;
							foreach (var cs in op.in_comments)
							{
								// Attachment and markup comments with original data go to storage
								// through addAttachment before the comments are saved.
								if (((cs.type == SMarker.Comment.CommentType.Attachment) ||
									(cs.type == SMarker.Comment.CommentType.Markups)) &&
									(cs.data_original != null))
								{
									addAttachment(s, cs, ((op.src == SMarkerOperation.Src.Import)||(op.src == SMarkerOperation.Src.Convert))||(op.src == SMarkerOperation.Src.Convert425));
								}
								if (cs.type == SMarker.Comment.CommentType.Differences)
									hasDiff = true;
							}

							// With s.id of 0, both order counters advance by the comment count,
							// e.g. 3 comments raise each by 3.
							if (s.id == 0)
							{
								s.last_order_comments += op.in_comments.Count;
								s.last_request_order_comments += op.in_comments.Count;
							}

							// Unread comments are reset unless the batch contains a Differences
							// comment.
							if (!hasDiff)
							{
								s.unread_comments = 0;
							}
							if (logMemAdd(op))
							{
								s.insertComments(op.in_comments);
								return ResultInfo.Ok;
							}

							return try_transaction_commit(
								(dbc) =>
								{
									var dbm = new dbMarker { id = s.db_id, guid = s.guid, marker = SMarker.SerializeToBytes(s) };
									dbc.Update(dbm);
									// checkExist is false here, so every comment is inserted as a
									// new row.
									insertComments(dbc, s, op.in_comments, false);
									logAdd(dbc, op);
									return ResultInfo.Ok;
								}
							);
						}
						break;
					case SMarkerOperation.Code.ReadedComments:
						if (s == null)
							s = GetBody(op.in_marker.GUID, op.in_marker.db_id);
						if (s != null)
						{
							s.unread_comments = 0;
							if (logMemAdd(op))
							{
								return ResultInfo.Ok;
							}

							return try_transaction_commit(
								(dbc) =>
								{
									var dbm = new dbMarker { id = s.db_id, guid = s.guid, marker = SMarker.SerializeToBytes(s) };
									dbc.Update(dbm);
									logAdd(dbc, op);
									return ResultInfo.Ok;
								}
							);
						}
						break;
					// FileUpload changes no marker and is only logged.
					case SMarkerOperation.Code.FileUpload:
						if (logMemAdd(op))
						{
							return ResultInfo.Ok;
						}

						return try_transaction_commit(
							(dbc) =>
							{
								logAdd(dbc, op);
								return ResultInfo.Ok;
							}
						);
				}
				return new ResultInfo(Result.NoChanges);
			}

			/// <summary>
			/// Overwrites the stored body of the marker's row, addressed by db_id, without logging.
			/// </summary>
			public ResultInfo SaveChangesBody(SMarker s)
			{
				return try_transaction_commit(
					(dbc) =>
					{
						var dbm = new dbMarker { id = s.db_id, guid = s.guid, marker = SMarker.SerializeToBytes(s) };
						dbc.Update(dbm);
						return ResultInfo.Ok;
					}
				);
			}

			/// <summary>
			/// Rewrites the serialized body of the log entry op.db_id, leaving its index row as it
			/// is.
			/// </summary>
			public ResultInfo SaveChanges(SMarkerOperation op)
			{
				return try_transaction_commit(
					(dbc) =>
					{
						var dbm = new dbMarkerLogBody { id = op.db_id, operation = SMarkerOperation.SerializeToBytes(op) };
						dbc.Update(dbm);
						return ResultInfo.Ok;
					}
				);
			}
			/// <summary>
			/// Add and Change store out_marker into the row of in_marker.db_id, and Delete removes
			/// that row. Afterwards the log entry is deleted when UseLog is set.
			/// </summary>
			public ResultInfo OperationComplete(SMarkerOperation op)
			{
				return try_transaction_commit(
					(dbc) =>
					{
						switch (op.code)
						{
							case SMarkerOperation.Code.Add:
							case SMarkerOperation.Code.Change:
								{
									var dbm = new dbMarker { id = op.in_marker.db_id, guid = op.in_marker.guid, marker = SMarker.SerializeToBytes(op.out_marker) };
									dbm.id = op.in_marker.db_id;
									dbc.Update(dbm);
									break;
								}
							case SMarkerOperation.Code.Delete:
								{
									var dbm = new dbMarker { id = op.in_marker.db_id, guid = op.in_marker.guid };
									dbc.Delete(dbm);
									break;
								}
							case SMarkerOperation.Code.Readed:
								{
									// The body was saved with unread cleared when the operation began;
									// in_marker holds only the GUID and db_id, so the body is left as it is.
									break;
								}
						}

						if (UseLog)
							dbc.Delete(new dbMarkerLog { id = op.db_id });
						return ResultInfo.Ok;
					}, false, false
				);
			}

			/// <summary>
			/// True means the operation went to the in-memory log and the caller must skip the
			/// database.
			/// </summary>
			private bool logMemAdd(SMarkerOperation op)
			{
				if (OnlyMem)
				{
					log_mem.AddLast(op);
					return true;
				}
				return false;
			}

			/// <summary>
			/// Writes an index row holding the code and marker guid plus per-code extras, then a
			/// body row and, for online sources, a dbMarkerLogOnline row. These rows share the
			/// index row's id, so the index row must be inserted first to get it.
			/// </summary>
			private void logAdd(SQLiteConnection dbc, SMarkerOperation op)
			{
				if (!UseLog)
					return;

				var dbm = new dbMarkerLog { code = (int)op.code, guid = op.in_marker.guid };
				switch (op.code)
				{
					case SMarkerOperation.Code.Change:
						// The cast to long keeps all bits, so a flag in the top bit is stored as a
						// negative value.
						dbm.uploading_fields = (long)op.uploading_fields;
						break;
					case SMarkerOperation.Code.AddComments:
						if (op.in_comments != null)
						{
							var n = op.in_comments.Count;
							if (n > 0)
							{
								dbm.comments_count = n;
								// GUIDs are packed 16 bytes each, comment i at offset 16 * i; 3
								// comments give a 48-byte array.
								var buf_comments = new byte[16 * n];
								for (var i = 0; i < n; ++i)
								{
									var gb = op.in_comments[i].GUID.ToByteArray();
									Array.Copy(gb, 0, buf_comments, i * 16, 16);
								}
								dbm.comment_guids = buf_comments;
							}
						}
						break;
					case SMarkerOperation.Code.ReadedComments:
						dbm.comments_readed = op.comments_readed;
						break;
				}
				dbc.Insert(dbm);
				dbc.Insert(new dbMarkerLogBody { id = dbm.id, operation = SMarkerOperation.SerializeToBytes(op) });
				if(SMarkerOperation.IsOnline(op.src))
					dbc.Insert(new dbMarkerLogOnline { id = dbm.id });
				postLogChanged();
			}

			private List<SMarker.Comment> getComments(SQLiteConnection dbc, Guid marker_GUID)
			{
				var marker_guid = marker_GUID.ToString();
				return getComments(dbc, marker_guid);
			}

			/// <summary>
			/// Joins each comment's index row to its body by id, deserializes the body and records
			/// the row id in db_id. fromStorage is applied to the list before sorting.
			/// </summary>
			private List<SMarker.Comment> getComments(SQLiteConnection dbc, string marker_guid)
			{
				var lst = new List<SMarker.Comment>();
				foreach (var dbcb_comment in dbc.DeferredQuery<dbMarkerCommentBody>("SELECT mc.id AS id, mcb.comment AS comment FROM MarkerComment mc INNER JOIN MarkerCommentBody mcb ON mc.id == mcb.id WHERE mc.marker_guid == ?", new object[] { marker_guid }))
				{
					var n = SMarker.Comment.Deserialize(dbcb_comment.comment);
					n.db_id = dbcb_comment.id;
					lst.Add(n);
				}
				SMarker.fromStorage(lst);
				lst.Sort
				(
					(x, y) =>
					{
						// Comments with id 0 sort after all numbered ones, and ties fall back to
						// db_id. Example: ids 5, 0, 2 come out as 2, 5, 0.
						var i0 = (x.id == 0) ? int.MaxValue : x.id;
						var i1 = (y.id == 0) ? int.MaxValue : y.id;
						var i = i0 - i1;
						if (i != 0)
							return i < 0 ? -1 : 1;
						return (int)(x.db_id - y.db_id);
					}
				);
				return lst;
			}

			/// <summary>
			/// updated takes the latest creation time among Differences comments, commented the
			/// latest among all other comments.
			/// </summary>
			private void fixCommentedUpdated(SQLiteConnection dbc, SMarker sm)
			{
				var upd = dbc.Query<dbMarkerComment>("SELECT max(created) as created FROM MarkerComment WHERE marker_guid == ? AND type == ?", sm.guid, (int)SMarker.Comment.CommentType.Differences);
				if ((upd != null) && (upd.Count > 0))
					sm.updated = upd[0].created;
				upd = dbc.Query<dbMarkerComment>("SELECT max(created) as created FROM MarkerComment WHERE marker_guid == ? AND type != ?", sm.guid, (int)SMarker.Comment.CommentType.Differences);
				if ((upd != null) && (upd.Count > 0))
					sm.commented = upd[0].created;
			}
			
			/// <summary>
			/// Runs the count inside try_transaction_rollback; the result stays 0 if the query does
			/// not run.
			/// </summary>
			public int countComments(string marker_guid)
			{
				var count = 0;
				try_transaction_rollback(
					(dbc) =>
					{
						count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerComment WHERE marker_guid == ?", marker_guid);
						return ResultInfo.Ok;
					}, false
				);
				return count;
			}

			/// <summary>
			/// toStorage runs on the whole list first. With checkExist, a comment already stored
			/// for this marker has its index and body rows updated; otherwise both are inserted,
			/// the body reusing the index row's new id.
			/// </summary>
			private void insertComments(SQLiteConnection dbc, SMarker marker, List<SMarker.Comment> lst, bool checkExist = true)
			{
				SMarker.toStorage(lst);

				foreach (var comment in lst)
				{
					dbMarkerComment dbmc = null;

					if (checkExist)
						dbmc = dbc.Table<dbMarkerComment>().Where(rec => ((rec.marker_guid == marker.guid) && (rec.guid == comment.guid))).FirstOrDefault();

					if (dbmc != null)
					{
						dbmc.type = (int)comment.type;
						dbmc.created = comment.created;
						// prev_file_name is kept only for Differences comments; FixDiffAndOps
						// filters on it.
						dbmc.prev_file_name = comment.type == SMarker.Comment.CommentType.Differences ? comment.prev_marker?.snapshot?.filename : null;
						dbc.Update(dbmc);

						var dbmcb = new dbMarkerCommentBody { id = dbmc.id, comment = SMarker.Comment.SerializeToBytes(comment) };
						dbc.Update(dbmcb);
					}
					else
					{
						dbmc = new dbMarkerComment
						{
							marker_guid = marker.guid,
							guid = comment.guid,
							type = (int)comment.type,
							created = comment.created,
							prev_file_name = comment.type == SMarker.Comment.CommentType.Differences?comment.prev_marker?.snapshot?.filename:null
						};
						dbc.Insert(dbmc);

						var dbmcb = new dbMarkerCommentBody { id = dbmc.id, comment = SMarker.Comment.SerializeToBytes(comment) };
						dbc.Insert(dbmcb);
					}
				}
			}

			private void removeComment(SQLiteConnection dbc, SMarker marker, SMarker.Comment comment)
			{
				// Deletes the MarkerComment row matching both the marker guid and the comment
				// guid.
				dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ? AND guid == ?", marker.guid, comment.guid);
			}

			private void removeComments(SQLiteConnection dbc, SMarker marker, List<SMarker.Comment> lst)
			{
				// Removes the comments one at a time, in list order.
				foreach (var comment in lst)
					removeComment(dbc, marker, comment);
			}
		}
	}
}
