// Stand-in for the query proxies of the product's private sqlite-net fork, declared in namespace SQLite
// (the fork nests them in SQLiteConnection). QueryProxy<T> keeps a query: With(args) runs it and maps the
// rows to T; StatementMapping gives its prepared statement for callers that bind and step it themselves.
// SimpleTypeQueryProxy<T> gives the first column of each row; CommandProxy runs a non-query.
using System;
using System.Collections.Generic;
using SQLitePCL;

namespace SQLite
{
	public abstract class QueryProxy
	{
		protected readonly SQLiteConnection connection;
		protected readonly string query;
		PreparedStatement statement;

		protected QueryProxy(SQLiteConnection connection, string query)
		{
			this.connection = connection;
			this.query = query;
		}

		public QueryProxy<T> As<T>() where T : new()
		{
			return (QueryProxy<T>)this;
		}

		/// <summary>The query's statement, prepared on first use and kept; call Finished() after stepping it.</summary>
		public PreparedStatement StatementMapping
		{
			get { return statement ?? (statement = new PreparedStatement(SQLite3.Prepare2(connection.Handle, query))); }
		}

		public class PreparedStatement
		{
			public sqlite3_stmt StatementHandle { get; }

			internal PreparedStatement(sqlite3_stmt stmt)
			{
				StatementHandle = stmt;
			}

			/// <summary>Resets the statement and clears its bindings, ready for the next use.</summary>
			public void Finished()
			{
				SQLite3.Reset(StatementHandle);
				raw.sqlite3_clear_bindings(StatementHandle);
			}
		}
	}

	public class QueryProxy<T> : QueryProxy where T : new()
	{
		public QueryProxy(SQLiteConnection connection, string query) : base(connection, query)
		{
		}

		public List<T> With(params object[] args)
		{
			return connection.Query<T>(query, args);
		}
	}

	/// <summary>A query prepared at once, as a prepared-statement proxy is: a broken database or query fails here.</summary>
	public abstract class PreparedQueryProxy : IDisposable
	{
		protected readonly SQLiteConnection connection;
		protected readonly string query;

		protected PreparedQueryProxy(SQLiteConnection connection, string query)
		{
			this.connection = connection;
			this.query = query;
			SQLite3.Finalize(SQLite3.Prepare2(connection.Handle, query));
		}

		public void Dispose()
		{
		}
	}

	public class SimpleTypeQueryProxy<T> : PreparedQueryProxy
	{
		public SimpleTypeQueryProxy(SQLiteConnection connection, string query) : base(connection, query)
		{
		}

		public List<T> With(params object[] args)
		{
			return connection.QueryScalars<T>(query, args);
		}
	}

	public class CommandProxy : PreparedQueryProxy
	{
		public CommandProxy(SQLiteConnection connection, string query) : base(connection, query)
		{
		}

		public int With(params object[] args)
		{
			return connection.Execute(query, args);
		}
	}
}
