/*
 * Stores node data, node instances and mesh instances in a new SQLite file, keeping one
 * transaction open from construction until Dispose commits and closes it. AddNodeData and
 * StartInstance share one node id counter, while mesh instances have their own. StartInstance
 * pushes an id that AddNodeDataAndInstance reads as the parent, so StartInstance and DoneInstance
 * calls must nest. FixDB later rewrites the entity ids in NodeInstance through a remap table.
 */
using System;
using System.Collections.Generic;
using System.IO;

using amazon.lib;
using ralveto.db;
using static ralveto.Utils;
using vim;

namespace vimexp
{
	///<summary>NodeData DB</summary>
	public class NodeDataStorage : StorageBase
	{
		public const string FileExtension = "db_vimexp";
		private SQLite.SQLiteConnection dbc;

		public static NodeDataStorage CreateInDirectory(string directory)
		{
			// The "N" format gives 32 hex digits without hyphens, so each call names a new file.
			var storage_file_name = System.Guid.NewGuid().ToString("N");
			var filename = Path.ChangeExtension(storage_file_name, FileExtension);
			return Create(Path.Combine(directory, filename));
		}

		public static NodeDataStorage Create(string dbPath)
		{
			var dbc = CreateDB(dbPath);
			return new NodeDataStorage(dbPath, dbc);
		}

		/// <summary>
		/// Row objects reused for every insert; each method overwrites their fields before
		/// inserting.
		/// </summary>
		readonly ralveto.db.NodeData _nodeData = new ralveto.db.NodeData();
		readonly ralveto.db.NodeInstance _nodeDataInstance = new ralveto.db.NodeInstance();
		readonly ralveto.db.NodeMeshInstance _nodeDataMeshInstance = new ralveto.db.NodeMeshInstance();

		/// <summary>
		/// Last node id handed out; the counter is pre-incremented, so the first id is 1.
		/// </summary>
		int currentId;
		int currentMeshId;


		NodeDataStorage(string dbFilePath, SQLite.SQLiteConnection dbc)
		{
			this.dbc = dbc;
			FilePath = dbFilePath;

			// Stays open across all inserts until Dispose commits.
			dbc.BeginTransaction();
		}
		readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);

		public int AddNodeData(NodeData nodeData, int nodeId = -1)
		{
			// -1 asks for the next counter id. A caller-given id is used as is and leaves the
			// counter unchanged.
			if (nodeId == -1)
			{// no predefined nodeId
				nodeId = ++currentId;
			}

			_nodeData.id = nodeId;

			_nodeData.mesh_id = nodeData.meshId;
			_nodeData.mesh_count = nodeData.meshCount;
			_nodeData.skin_id = nodeData.skinId;
			// Transforms are stored as serialized bytes; a null transform stays null.
			_nodeData.transform = nodeData.transform != null ? Transform_d.SerializeToBytes(nodeData.transform) : null;
			_nodeData.geom_transform = nodeData.geometryTransform != null ? Transform_d.SerializeToBytes(nodeData.geometryTransform) : null;
			dbc.Insert(_nodeData);
			return nodeId;
		}

		public int AddNodeDataAndInstance(int entityId, NodeData nodeData, int nodeId = -1)
		{
			nodeId = AddNodeData(nodeData, nodeId);

			// A parent of 0 marks a top-level instance when no StartInstance is open.
			int parentNodeId = 0;
			if (_hierarchyIdStack.Count > 0)
			{
				parentNodeId = _hierarchyIdStack.Peek();
			}
			AddNodeInstance(entityId, nodeId, parentNodeId);
			return nodeId;
		}

		public void AddNodeInstance(int entityId, int nodeDataId, int parentId = 0)
		{
			_nodeDataInstance.entity_id = entityId;
			_nodeDataInstance.id = nodeDataId;
			_nodeDataInstance.parent_id = parentId;
			dbc.Insert(_nodeDataInstance);
		}

		public int AddMeshInstance(int meshId)
		{
			// Pre-incremented, so the first mesh instance gets id 1.
			_nodeDataMeshInstance.id = ++currentMeshId;
			_nodeDataMeshInstance.mesh_id = meshId;
			dbc.Insert(_nodeDataMeshInstance);
			return currentMeshId;
		}

		public int StartInstance()
		{
			int nodeId = ++currentId;
			// The reserved id is the parent for AddNodeDataAndInstance until DoneInstance pops it;
			// no NodeData row is written for it here.
			_hierarchyIdStack.Push(nodeId);
			return nodeId;
		}

		public void DoneInstance(int parent = -1)
		{
			_hierarchyIdStack.Pop();
		}

		public void Dispose(bool isCanceled)
		{
			// An unbalanced stack is only logged, and only when not canceled; the commit happens
			// either way.
			if (!isCanceled)
				if (_hierarchyIdStack.Count != 0)
					Log.Warning($"NodeDataStorage : StartInstance-DoneInstance mismatch (_hierarchyPersistentStack.Count = {_hierarchyIdStack.Count})");

			// dbc is set to null afterwards, so a second Dispose skips the commit.
			if (dbc != null)
			{
				dbc.Commit();
				CloseDB(dbc);
				dbc = null;
			}
		}

		public void CreateIndexes()
		{
		}

		public void FixDB(string entityDB, Dictionary<int, int> old2newIds)
		{
			// A null or empty map logs and returns without touching any table.
			if (old2newIds == null || old2newIds.Count == 0)
			{
				Log.Write("FixNodesTable : nothing to fix");
				return;
			}

			using (LogStopwatch.New("FixNodesTable"))
			{
				if (old2newIds != null)
				{
					dbc.Execute("DROP table if exists EntityRemap");
					// One remap row per old id, holding its new id.
					dbc.Execute($"CREATE TABLE EntityRemap ('old_id' integer primary key not null ,'new_id' integer ) WITHOUT ROWID");

					var r = new EntityStorage.EntityRemap();
					foreach (var pair in old2newIds)
					{
						r.old_id = pair.Key;
						r.new_id = pair.Value;
						dbc.Insert(r);
					}
				}
				else
					throw new ArgumentNullException($"{nameof(FixDB)} : {nameof(old2newIds)} must not be null");

				// Rebuilds NodeInstance in a temporary table. Rows whose entity_id is in the map
				// take new_id, other rows are copied unchanged, then the old table is dropped and
				// the copy renamed. E.g. with map {5→9}, entity_id 5 becomes 9 and 7 stays 7.
				var ni_table = "NodeInstance";
				dbc.Execute($"drop TABLE if exists {ni_table}_tmp");
				dbc.Execute($"CREATE TABLE {ni_table}_tmp ('entity_id' integer ,'id' integer ,'parent_id' integer)");
				var replaced = dbc.Execute($"INSERT INTO {ni_table}_tmp (entity_id, id, parent_id) SELECT remap.new_id, ni.id, ni.parent_id FROM {ni_table} ni, EntityRemap remap WHERE remap.old_id == ni.entity_id");
				var replaced2 = dbc.Execute($"INSERT INTO {ni_table}_tmp (entity_id, id, parent_id) SELECT ni.entity_id, ni.id, ni.parent_id FROM {ni_table} ni WHERE ni.entity_id NOT IN ( SELECT old_id FROM EntityRemap )");
				Log.Write($"EntityAttribValue1 : replaced: {replaced} of {replaced2 + replaced}");
				dbc.Execute($"drop TABLE if exists {ni_table}");
				dbc.Execute($"ALTER TABLE {ni_table}_tmp RENAME TO {ni_table};");
			}
		}

		static SQLite.SQLiteConnection CreateDB(string dbPath)
		{
			// An existing file at the path is deleted so the database starts empty.
			if (File.Exists(dbPath))
			{
				File.Delete(dbPath);
			}

			var dbc = new SQLite.SQLiteConnection(dbPath);

			const bool UseSpeedOptimisedButPotentiallyDangerousStorageSettings = true;

			// Sanity setting
			try
			{
				// synchronous OFF skips waiting for writes to reach disk, and the exclusive lock
				// keeps the file held by this connection.
				if (UseSpeedOptimisedButPotentiallyDangerousStorageSettings)
				{
					// See : https://www.sqlite.org/pragma.html https://www.sqlite.org/pragma.html#pragma_synchronous
					dbc.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
					dbc.ExecuteScalar<string>("PRAGMA locking_mode = EXCLUSIVE");
					dbc.ExecuteScalar<string>("PRAGMA synchronous = OFF");
				}

				dbc.CreateTable<ralveto.db.NodeData>();
				dbc.CreateTable<ralveto.db.NodeInstance>();
				dbc.CreateTable<ralveto.db.NodeMeshInstance>();

				dbc.Commit();
			}
			catch (Exception e)
			{
				// On failure the connection is disposed and the exception rethrown, so no
				// connection is returned.
				Log.Write(e.ToString());
				dbc.Dispose();
				throw;
			}

			return dbc;
		}

		static void CloseDB(SQLite.SQLiteConnection dbc)
		{
			dbc.Dispose();
		}
	}
}
