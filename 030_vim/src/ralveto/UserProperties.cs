/*
 * Keeps a per-project user properties cache consistent with user_props content across updates,
 * commits, restores and change checks. The cache holds UserAttrib rows, a Log of local edits and
 * two storage props. CommitUUID records the content the cache was committed as, and UpdateUUID the
 * content it was last rebuilt from. Each helper class takes its inputs through public fields and
 * exposes methods that take a SQLite connection and return ResultInfo. Their queries use the
 * schema names content, new_content and to_content, which must be attached on the connection
 * passed in.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;

namespace ralveto
{
	using db;
	
	public partial class Project : IDisposable
	{		
		public partial class UserProperties
		{
			/// <summary>
			/// These numbers are the stored DbStorageProp row ids, so existing caches depend on
			/// them staying the same.
			/// </summary>
			public enum StoragePropId
			{
				CommitUUID = 1,
				UpdateUUID = 2,	
			}

			#region checkIfChanged
			/// <summary>
			/// Shared inputs and outputs for a project update; each step method fills or reads
			/// these fields.
			/// </summary>
			internal sealed class ProjecRevisionData
			{
				public int log_count = 0;
				public string lastUpdateContentUUID = null;
				public string cacheUpdateUUID = null;
				public bool useCache = false;
				public UserProperties userProperties;
				public string content_uuid;
				public ralveto.db.Content content;
				public byte[] content_location;
				public Content lastUpdateContent;

				#region from master project
				internal ResultInfo pp_getChangesCount(SQLiteConnection sqlc)
				{
					log_count = sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
					return ResultInfo.Ok;
				}
				/// <summary>
				/// lastUpdateContent must be set and its content id must have a ContentUUID row,
				/// because the Find result is dereferenced.
				/// </summary>
				internal ResultInfo updateProject_getLastUpdateContent(SQLiteConnection dbc)
				{
					lastUpdateContentUUID = dbc.Find<ContentUUID>(lastUpdateContent.content_id).uuid;
					return ResultInfo.Ok;
				}
				internal ResultInfo pp_getCommitUUID(SQLiteConnection sqlc)
				{
					// Reads the UpdateUUID row; a missing row yields null.
					cacheUpdateUUID = sqlc.Find<DbStorageProp>((int)StoragePropId.UpdateUUID)?.prop;
					return ResultInfo.Ok;
				}
				/// <summary>
				/// With useCache, the cache's own edited UserAttrib rows are copied. Otherwise the
				/// content rows are copied and the Log is replayed onto new_content.UserAttrib. In
				/// both cases CommitUUID then records content_uuid.
				/// </summary>
				internal ResultInfo updateProject_updateUserProps(SQLiteConnection dbc)
				{
					if(useCache)
					{
						dbc.Execute("INSERT INTO new_content.UserAttrib SELECT * FROM UserAttrib");
					}
					else
					{
						dbc.Execute("INSERT INTO new_content.UserAttrib SELECT * FROM content.UserAttrib");
						userProperties.applayLog(dbc, "new_content.UserAttrib");
					}
					dbc.InsertOrReplace(new DbStorageProp() { id = (int)StoragePropId.CommitUUID, prop = content_uuid});
					return ResultInfo.Ok;
				}
				internal ResultInfo updateProject_resetUserProps(SQLiteConnection dbc)
				{
					// Deletes every user_props content of the current revision so the single
					// inserted content replaces them.
					List<Responce> props = userProperties.project.queryContent(ContentType.user_props, userProperties.project.currentProjectRev.id);
					if(props != null)
					{
						foreach(Responce oldContent in props)
						{
							ralveto.db.Content cont = new ralveto.db.Content { id = oldContent.content_id, loc_id = oldContent.loc_id };
							Project.Delete(dbc, cont);
						}
					}
					Project.Insert(dbc, content, content_uuid, content_location);
					return ResultInfo.Ok;
				}
				#endregion
			}
			#region from content
			/// <summary>
			/// Clears both storage ids, leaving prop null, and empties Log; UserAttrib rows are
			/// kept.
			/// </summary>
			ResultInfo pp_resetCacheDB(SQLiteConnection sqlc)
			{
				sqlc.InsertOrReplace(new DbStorageProp() { id = (int)StoragePropId.CommitUUID });
				sqlc.InsertOrReplace(new DbStorageProp() { id = (int)StoragePropId.UpdateUUID });
				sqlc.Execute("DELETE FROM Log");
				return ResultInfo.Ok;
			}
			/// <summary>
			/// Initializes the database, creates the three tables and seeds the units-and-transform
			/// attribute row.
			/// </summary>
			ResultInfo updateProject_resetCacheDB(SQLiteConnection dbc)
			{
				InitDB(dbc);

				dbc.CreateTable<UserAttrib>();
				dbc.CreateTable<DbLog>();
				dbc.CreateTable<DbStorageProp>();
				dbc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
				return ResultInfo.Ok;
			}
			internal sealed partial class PropsUpdater
			{
				public UserProperties userProperties;
				public string contentUUID;

				/// <summary>
				/// Brings the cache up to date with contentUUID. If CommitUUID is X and contentUUID
				/// is X, the cache is reset from content. If CommitUUID is empty and UpdateUUID
				/// already equals contentUUID, it returns NoChanges. Otherwise content rows are
				/// reloaded and the Log replayed on top.
				/// </summary>
				internal ResultInfo cp_updateProps(SQLiteConnection sqlc)
				{
					bool fromContent = false;
					string commitUUID = sqlc.Find<DbStorageProp>((int)StoragePropId.CommitUUID)?.prop;
					if (!string.IsNullOrEmpty(commitUUID))
					{
						// A committed id that differs from the current content may still exist in
						// the project; userProperties decides, and its failure aborts the update.
						fromContent = string.Equals(commitUUID, contentUUID);
						if (!fromContent)
						{
							ResultInfo res = userProperties.isExistContent(commitUUID, out fromContent);
							if (!res.IsOk)
								return res;
						}
					}

					// Content already includes the committed edits, so both ids and Log are reset
					// and UserAttrib is copied verbatim from content.
					if (fromContent)
					{
						sqlc.InsertOrReplace(new DbStorageProp() { id=(int)StoragePropId.CommitUUID }, null);
						sqlc.InsertOrReplace(new DbStorageProp() { id=(int)StoragePropId.UpdateUUID, prop = contentUUID }, null);
						sqlc.Execute("DELETE FROM Log");
						sqlc.Execute("DELETE FROM UserAttrib");
						sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");

						UserAttrib rA = EntityAttributes.EvvirelUnitsAndTrasformAttrib;
						sqlc.InsertOrReplace(rA, null);
						return ResultInfo.Ok;
					}

					string updateUUID = sqlc.Find<DbStorageProp>((int)StoragePropId.UpdateUUID)?.prop;
					if (string.Equals(contentUUID, updateUUID))
						return new ResultInfo(Result.NoChanges);

					// The Log is kept and replayed here, so uncommitted local edits survive the
					// reload.
					sqlc.Execute("DELETE FROM UserAttrib");
					sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");
					userProperties.applayLog(sqlc, "UserAttrib");
					sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib, null);
					sqlc.InsertOrReplace(new DbStorageProp() { id=(int)StoragePropId.UpdateUUID, prop = contentUUID }, null);

					return ResultInfo.Ok;
				}
			}
			#endregion
			#region from cache dependent content
			/// <summary>
			/// Sets changed when any CAD document or CAD part has pending Log rows in its own props
			/// database.
			/// </summary>
			internal sealed class ChangedPropCheckData
			{
				public UserProperties userProperties;
				public bool changed = false;

				/// <summary>
				/// Looks for .user/&lt;uuid&gt;/props.db under the project folder. A missing file
				/// leaves changed untouched, and any exception is logged and treated as no change.
				/// </summary>
				internal void isProjectChanged_checkPropDelta(string uuid)
				{
					try
					{
						string propdb_path = Path.Combine(
							userProperties.project.Prj4_FolderPath(),
							".user",
							uuid,
							"props.db");

						if (File.Exists(propdb_path))
						{
							using(var sqloc = new SQLiteConnection(propdb_path, SQLiteOpenFlags.ReadOnly))
							{
								int log_count = sqloc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
								if(log_count > 0)
									changed = true;
							}
						}
					}
					catch (Exception e)
					{
						amazon.lib.Log.Write(e.ToString());
					}
				}
				/// <summary>
				/// Checks each document, then its parts, and stops at the first change found;
				/// entries with null locations are skipped.
				/// </summary>
				internal ResultInfo isProjectChanged_checkPropDeltaDependedDocs(SQLiteConnection dbc)
				{
					List<Responce> cadDocs = userProperties.project.queryDocuments(DocumentType.cad, DocumentContentType.path);
					if(cadDocs != null)
					{
						foreach(Responce doc in cadDocs)
						{
							if(doc?.location == null)
								continue;

							isProjectChanged_checkPropDelta(doc.uuid);
							if(changed)
								break;
							List<Responce> docParts = userProperties.project.queryDocumentParts(doc.id, DocumentPartType.cad_part, DocumentContentType.path);
							if(docParts != null)
							{
								foreach(Responce part in docParts)
								{
									if(part?.location == null)
										continue;

									isProjectChanged_checkPropDelta(part.part_uuid);
									if(changed)
										break;
								}
							}
							if(changed)
								break;
						}
					}
					
					return ResultInfo.Ok;
				}
			}
			#endregion
			#region restore user properties from content
			/// <summary>
			/// Rebuilds the cache for a switch from content to to_content, logging the differences
			/// as local edits.
			/// </summary>
			internal sealed class RestoreProjectProps
			{
				public string to_contentUUID;
				public UserProperties userProperties;
				public Content to_content;
				public Content content;

				internal ResultInfo restore_getToContentUUID(SQLiteConnection dbc)
				{
					to_contentUUID = dbc.Find<ContentUUID>(to_content.content_id).uuid; ;
					return ResultInfo.Ok;
				}
				/// <summary>
				/// Ids, Log and UserAttrib are reset first; UpdateUUID becomes to_contentUUID. If
				/// both contents exist with different files, rows are diffed by id: shared rows are
				/// copied, with Modify logged when hashes differ; rows only in content log Remove;
				/// rows only in to_content are inserted and log Add. If both share a file, the rows
				/// are copied without logging. If only to_content exists, every row is inserted as
				/// Add. If only content exists, every row is logged as Remove and the table stays
				/// empty.
				/// </summary>
				internal ResultInfo cp_restoreProps(SQLiteConnection sqlc)
				{
					sqlc.InsertOrReplace(new DbStorageProp() { id=(int)StoragePropId.CommitUUID }, null);
					sqlc.InsertOrReplace(new DbStorageProp() { id=(int)StoragePropId.UpdateUUID, prop = to_contentUUID }, null);
					sqlc.Execute("DELETE FROM Log");
					sqlc.Execute("DELETE FROM UserAttrib");

					if(to_content != null)
					{
						if(content != null)
						{
							if(!string.Equals(to_content.FullLocalPathByIndex(0), content.FullLocalPathByIndex(0)))
							{
								var content_props = sqlc.Query<UserAttrib>("SELECT * FROM content.UserAttrib");
								foreach (var content_prop in content_props)
								{
									var to_content_props = sqlc.Find<UserAttrib>(content_prop.id, "to_content.UserAttrib");
									if (to_content_props != null)
									{
										sqlc.InsertOrReplace(to_content_props);
										if(content_prop.Hash != to_content_props.Hash)
										{
											userProperties.addLog(sqlc, to_content_props, LogMode.Modify);
										}
									}
									else
									{
										userProperties.addLog(sqlc, content_prop, LogMode.Remove);
									}
								}
								var to_content_props_ = sqlc.Query<UserAttrib>("SELECT * FROM to_content.UserAttrib");
								foreach (var to_content_prop in to_content_props_)
								{
									var found_content_prop = sqlc.Find<UserAttrib>(to_content_prop.id, "content.UserAttrib");
									if (found_content_prop == null)
									{
										sqlc.InsertOrReplace(to_content_prop);
										userProperties.addLog(sqlc, to_content_prop, LogMode.Add);
									}
								}
							}
							else
								sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM to_content.UserAttrib");
						}
						else
						{
							var to_content_props = sqlc.Query<UserAttrib>("SELECT * FROM to_content.UserAttrib");
							foreach (var to_content_prop in to_content_props)
							{
								sqlc.InsertOrReplace(to_content_prop);
								userProperties.addLog(sqlc, to_content_prop, LogMode.Add);
							}
						}
					}
					else if(content != null)
					{
						var content_props = sqlc.Query<UserAttrib>("SELECT * FROM content.UserAttrib");
						foreach (var content_prop in content_props)
						{
							userProperties.addLog(sqlc, content_prop, LogMode.Remove);
						}
					}

					// The units-and-transform attribute row is re-added in every case.
					UserAttrib rA = EntityAttributes.EvvirelUnitsAndTrasformAttrib;
					sqlc.InsertOrReplace(rA);

					return ResultInfo.Ok;
				}
			}
			#endregion
			#endregion

		}
	}
}
