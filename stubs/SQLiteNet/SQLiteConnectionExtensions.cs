// Members of the product's private sqlite-net fork that the sqlite-net-pcl 1.11.285 package lacks, added
// as extension members over the package's SQLiteConnection, SQLite3 and SQLiteException: generic
// Insert/Update/InsertOrReplace/Execute/GetTableInfo, Find/Insert/Update/InsertOrReplace/Delete on a named table
// (such as "to_content.UserAttrib" of an attached database), QueryWith, ExecuteCustom, SQLite3.Interrupt
// and a three-argument SQLiteException.New.
using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;

namespace SQLite
{
	public static class SQLiteConnectionExtensions
	{
		public static int Insert<T>(this SQLiteConnection connection, T obj)
		{
			return connection.Insert(obj, typeof(T));
		}

		public static int Update<T>(this SQLiteConnection connection, T obj)
		{
			return connection.Update(obj, typeof(T));
		}

		public static int InsertOrReplace<T>(this SQLiteConnection connection, T obj)
		{
			return connection.InsertOrReplace(obj, typeof(T));
		}

		/// <summary>Runs a statement and gives the first column of its first row, default(T) when it gives none.</summary>
		public static T Execute<T>(this SQLiteConnection connection, string query, params object[] args)
		{
			return connection.ExecuteScalar<T>(query, args);
		}

		/// <summary>The columns of T's table; empty when the table does not exist.</summary>
		public static List<SQLiteConnection.ColumnInfo> GetTableInfo<T>(this SQLiteConnection connection)
		{
			return connection.GetTableInfo(connection.GetMapping<T>().TableName);
		}

		/// <summary>Find by primary key in tableName, or in T's own table when tableName is null.</summary>
		public static T Find<T>(this SQLiteConnection connection, object pk, string tableName) where T : new()
		{
			if (tableName == null)
				return connection.Find<T>(pk);
			TableMapping map = connection.GetMapping<T>();
			return connection.FindWithQuery<T>("select * from " + tableName + " where \"" + map.PK.Name + "\" = ?", pk);
		}

		/// <summary>
		/// Insert obj into tableName, setting its autoincrement key. The package's own Insert(obj, extra)
		/// takes the place of this name at an instance call, so callers name this one statically.
		/// </summary>
		public static int Insert(this SQLiteConnection connection, object obj, string tableName)
		{
			TableMapping map = connection.GetMapping(obj.GetType());
			int count = insert(connection, obj, "insert into " + tableName, map.InsertColumns);
			if (map.HasAutoIncPK)
				map.SetAutoIncPK(obj, SQLite3.LastInsertRowid(connection.Handle));
			return count;
		}

		/// <summary>Insert or replace obj into tableName, or into its own table when tableName is null.</summary>
		public static int InsertOrReplace(this SQLiteConnection connection, object obj, string tableName)
		{
			if (tableName == null)
				return connection.InsertOrReplace(obj);
			return insert(connection, obj, "insert or replace into " + tableName, connection.GetMapping(obj.GetType()).InsertOrReplaceColumns);
		}

		static int insert(SQLiteConnection connection, object obj, string insertInto, TableMapping.Column[] cols)
		{
			string sql = insertInto + "(" + string.Join(",", cols.Select(c => "\"" + c.Name + "\""))
				+ ") values (" + string.Join(",", cols.Select(c => "?")) + ")";
			return connection.Execute(sql, cols.Select(c => c.GetValue(obj)).ToArray());
		}

		/// <summary>Update obj's row (found by primary key) in tableName, or in its own table when tableName is null.</summary>
		public static int Update(this SQLiteConnection connection, object obj, string tableName)
		{
			if (tableName == null)
				return connection.Update(obj);
			TableMapping map = connection.GetMapping(obj.GetType());
			TableMapping.Column[] cols = map.Columns.Where(c => !c.IsPK).ToArray();
			string sql = "update " + tableName + " set " + string.Join(",", cols.Select(c => "\"" + c.Name + "\" = ?"))
				+ " where \"" + map.PK.Name + "\" = ?";
			return connection.Execute(sql, cols.Select(c => c.GetValue(obj)).Concat(new[] { map.PK.GetValue(obj) }).ToArray());
		}

		/// <summary>Delete obj's row (found by primary key) from tableName, or from its own table when tableName is null.</summary>
		public static int Delete(this SQLiteConnection connection, object obj, string tableName)
		{
			if (tableName == null)
				return connection.Delete(obj);
			TableMapping map = connection.GetMapping(obj.GetType());
			return connection.Execute("delete from " + tableName + " where \"" + map.PK.Name + "\" = ?", map.PK.GetValue(obj));
		}

		/// <summary>Delete the row with primary key pk from tableName, or from T's own table when tableName is null.</summary>
		public static int Delete<T>(this SQLiteConnection connection, object primaryKey, string tableName)
		{
			if (tableName == null)
				return connection.Delete<T>(primaryKey);
			TableMapping map = connection.GetMapping<T>();
			return connection.Execute("delete from " + tableName + " where \"" + map.PK.Name + "\" = ?", primaryKey);
		}

		/// <summary>A reusable query: With(args) runs it and maps the rows to T.</summary>
		public static QueryProxy<T> QueryWith<T>(this SQLiteConnection connection, string query, bool forceUseStatementsCache = false) where T : new()
		{
			return new QueryProxy<T>(connection, query);
		}

		/// <summary>
		/// Prepares query, binds args, hands the statement to stmtCallback (which steps it) and finalizes it.
		/// </summary>
		public static void ExecuteCustom(this SQLiteConnection connection, object userData, Action<object, sqlite3_stmt> stmtCallback, string query, params object[] args)
		{
			sqlite3_stmt stmt = SQLite3.Prepare2(connection.Handle, query);
			try
			{
				for (int i = 0; i < args.Length; i++)
					Bind(stmt, i + 1, args[i]);
				stmtCallback(userData, stmt);
			}
			finally
			{
				SQLite3.Finalize(stmt);
			}
		}

		static void Bind(sqlite3_stmt stmt, int index, object value)
		{
			if (value == null)
				SQLite3.BindNull(stmt, index);
			else if (value is string s)
				SQLite3.BindText(stmt, index, s, -1, IntPtr.Zero);
			else if (value is byte[] bytes)
				SQLite3.BindBlob(stmt, index, bytes, bytes.Length, IntPtr.Zero);
			else if (value is bool b)
				SQLite3.BindInt(stmt, index, b ? 1 : 0);
			else if (value is float || value is double || value is decimal)
				SQLite3.BindDouble(stmt, index, Convert.ToDouble(value));
			else if (value is Guid g)
				SQLite3.BindText(stmt, index, g.ToString(), -1, IntPtr.Zero);
			else
				SQLite3.BindInt64(stmt, index, Convert.ToInt64(value));
		}

		extension(SQLite3)
		{
			/// <summary>Makes a running statement of the connection stop with SQLite3.Result.Interrupt.</summary>
			public static void Interrupt(sqlite3 db)
			{
				raw.sqlite3_interrupt(db);
			}
		}

		extension(SQLiteException)
		{
			/// <summary>New(r, message); the package's exception keeps no inner exception, so its message is appended.</summary>
			public static SQLiteException New(SQLite3.Result r, string message, Exception innerException)
			{
				return SQLiteException.New(r, innerException == null ? message : message + ": " + innerException.Message);
			}
		}
	}
}
