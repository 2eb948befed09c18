/*
 * Keeps a full-text index of documents in a SQLite file. Each document has a row in the Document
 * table, keyed by Uuid and holding Category and Fingerprint, and its searchable content sits in an
 * FTS4 table under the same row id. The constructor opens the file, builds the schema when the
 * file is new or empty and prepares the search and delete statements, retrying once on a fresh
 * file if that fails. Every public operation is handed to a shared AsyncTaskQueue and run on the
 * thread pool. Dispose cancels pending work and waits for the queue before releasing statements
 * and connection.
 */
using Evvirel;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FTS.Core
{
    /// <summary>
    /// Marker attribute with no members, applied to the properties of the row classes below.
    /// </summary>
    internal class PreserveAttribute : Attribute { }

    public sealed class FtsConnection : IDisposable
    {
        private const string DocumentContentTableName = "DocumentContent";
        private const string DocumentTableName = "Document";
        private const string FtsDataViewName = "FtsData";

        private SQLiteConnection _sql;
        private SimpleTypeQueryProxy<string> _queryKeysByContentProxy;
        private CommandProxy _removeContentByKeyProxy;
        private bool _disposed;
        /// <summary>
        /// Every read and write is enqueued here, and Dispose awaits it before anything is
        /// released.
        /// </summary>
        private readonly AsyncTaskQueue _asyncChain = new AsyncTaskQueue();
        /// <summary>
        /// Cancelled only by Dispose; its token goes to every Task.Run, so work not yet started is
        /// abandoned once disposal begins.
        /// </summary>
        private readonly CancellationTokenSource _internalCts = new CancellationTokenSource();

        internal FtsConnection(string path) => InitializeSqlConnection(path);

        /// <summary>
        /// Repeated calls return at once through _disposed. Pending work is cancelled and the queue
        /// awaited first, then the prepared statements are disposed, and the connection last.
        /// </summary>
        public async void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            _internalCts.Cancel();
            await _asyncChain.WaitAsync();

            _queryKeysByContentProxy?.Dispose();
            _removeContentByKeyProxy?.Dispose();
            _sql?.Dispose();
        }

        private void InitializeSqlConnection(string path, int depth = 0)
        {
            try
            {
                _sql = new SQLiteConnection(path, true);

                // A zero-length file counts as new, so a file left empty by an earlier open still
                // gets the schema.
                if (File.Exists(path) == false || new FileInfo(path).Length == 0) InitDb(_sql);

                // Naming the FTS table itself on the left of MATCH searches all its columns;
                // DISTINCT keeps one Uuid per document.
                var qry = $"SELECT DISTINCT {DocumentTableName}.Uuid " +
                    $"FROM {DocumentTableName} JOIN {DocumentContentTableName} ON {DocumentTableName}.Id = {DocumentContentTableName}.rowid " +
                    $"WHERE {DocumentContentTableName} MATCH ?";

                _queryKeysByContentProxy = new SimpleTypeQueryProxy<string>(_sql, qry);
                // Only Document is deleted from; the delete trigger created in InitDb removes the
                // matching FTS row.
                _removeContentByKeyProxy = new CommandProxy(_sql, $"DELETE FROM {DocumentTableName} WHERE {DocumentTableName}.Uuid = ?");
            }
            catch (SQLiteException ex)
            {
                // Out-of-memory errors are rethrown unchanged. Any other SQLite error at depth 0
                // deletes the file and retries at depth 1, and a failure at depth 1 is wrapped in
                // a new error, so there are at most two attempts. Example: a corrupt file fails at
                // depth 0, is deleted, and a fresh schema is built at depth 1.
                if (ex.Result == SQLite3.Result.NoMem) throw;
                if (depth > 0) throw SQLiteException.New(SQLite3.Result.Error, "Unable create cache database file", ex);

                if (File.Exists(path))
                {
                    // The connection is disposed before deletion so the file is no longer held
                    // open.
                    _sql?.Dispose();
                    File.Delete(path);
                }

                InitializeSqlConnection(path, depth + 1);
            }
        }

        /// <summary>
        /// Builds the schema on a new database: the metadata table, the FTS table, a trigger
        /// linking their deletes, and a view whose insert trigger carries the AddOrUpdateAsync
        /// writes.
        /// </summary>
        private static void InitDb(SQLiteConnection sql)
        {
            sql.Execute("PRAGMA encoding = \"UTF-8\";");

            sql.Execute($"CREATE TABLE {DocumentTableName} (\r\n" +
                $"                Id INTEGER PRIMARY KEY NOT NULL,\r\n" +
                $"                Category INTEGER NOT NULL,\r\n" +
                $"                Uuid TEXT UNIQUE NOT NULL,\r\n" +
                $"                Fingerprint INTEGER NOT NULL\r\n" +
                $"                );");
            sql.Execute($"CREATE UNIQUE INDEX DocumentUuid ON {DocumentTableName}(Uuid);");

            // No column names are given, so FTS4 makes its single default column, content, which
            // DocumentContent and the view rely on; remove_diacritics=2 makes matching ignore
            // diacritics.
            sql.Execute($"CREATE VIRTUAL TABLE {DocumentContentTableName} USING fts4(tokenize=unicode61 \"remove_diacritics=2\")");

            sql.Execute($"CREATE TRIGGER {DocumentTableName}_DELETE AFTER DELETE ON {DocumentTableName}\r\n" +
                $"                BEGIN\r\n" +
                $"                    DELETE FROM {DocumentContentTableName} WHERE rowid = OLD.Id;\r\n" +
                $"                END;");

            sql.Execute($"CREATE VIEW {FtsDataViewName} AS\r\n" +
                $"                    SELECT {DocumentTableName}.Id AS Id, {DocumentTableName}.Category, {DocumentTableName}.Uuid, {DocumentTableName}.Fingerprint, {DocumentContentTableName}.Content\r\n" +
                $"                    FROM {DocumentTableName} JOIN {DocumentContentTableName} ON {DocumentTableName}.Id = {DocumentContentTableName}.rowid;");

            // For a Uuid already present, the subquery yields its Id, the FTS row at that rowid is
            // replaced and the conflicting Document insert only updates Fingerprint, so Category
            // keeps its first value. For a new Uuid the subquery is NULL and a new Document row is
            // added.
            sql.Execute($"CREATE TRIGGER {FtsDataViewName}_INSERT INSTEAD OF INSERT ON {FtsDataViewName}\r\n" +
                $"                BEGIN\r\n" +
                $"                    INSERT OR REPLACE INTO {DocumentContentTableName}(rowid, Content) VALUES ((SELECT Id FROM {DocumentTableName} WHERE {DocumentTableName}.Uuid = NEW.Uuid), NEW.Content);\r\n" +
                $"                    INSERT INTO {DocumentTableName}(Category, Uuid, Fingerprint) VALUES (NEW.Category, NEW.Uuid, NEW.Fingerprint)\r\n" +
                $"                        ON CONFLICT (Uuid) DO UPDATE SET Fingerprint = NEW.Fingerprint;\r\n" +
                $"                END;");
        }

        public async Task<IEnumerable<string>> GetKeysByContentAsync(string text, CancellationToken token = default)
        {
            // The text is wrapped in single quotes before going to the MATCH statement; ToList
            // reads all results inside the queued task.
            return await _asyncChain.EnqueueAsync(async () =>
              await Task.Run(() => _queryKeysByContentProxy.With($"'{text}'").ToList().AsEnumerable(), _internalCts.Token));
        }

        public async Task RemoveByKeyAsync(string key, CancellationToken token = default)
        {
            await _asyncChain.EnqueueAsync(() => Task.Run(() => _removeContentByKeyProxy.With(key), _internalCts.Token));
        }

        /// <summary>
        /// All deletes share one transaction; any exception rolls back every one of them and is
        /// rethrown to the caller.
        /// </summary>
        public async Task RemoveByKeyAsync(IEnumerable<string> keys, CancellationToken token = default)
        {
            await _asyncChain.EnqueueAsync(() => Task.Run(() =>
            {
                _sql.BeginTransaction();
                try
                {
                    foreach (var key in keys)
                    {
                        this._removeContentByKeyProxy.With(key);
                    }

                    _sql.Commit();
                }
                catch (Exception)
                {
                    _sql.Rollback();
                    throw;
                }
            }, _internalCts.Token));
        }

        /// <summary>
        /// sqlite-net takes the table name from the class name, so this inserts into the FtsData
        /// view and its INSTEAD OF trigger does the real writes.
        /// </summary>
        public async Task AddOrUpdateAsync(IFtsDocument ftsDocument, CancellationToken token = default)
        {
            await _asyncChain.EnqueueAsync(() => Task.Run(()
                => _sql.Insert(new FtsData()
                {
                    Category = ftsDocument.Category,
                    Uuid = ftsDocument.Uuid,
                    Fingerprint = ftsDocument.Fingerprint,
                    Content = ftsDocument.Content
                }), _internalCts.Token));
        }

        public async Task AddOrUpdateAsync(IEnumerable<IFtsDocument> source, CancellationToken token = default)
        {
            await _asyncChain.EnqueueAsync(() => Task.Run(() =>
            {
                this._sql.BeginTransaction();
                try
                {
                    foreach (var fts in source)
                    {
                        // Cancellation ends the loop early, yet the documents inserted so far are
                        // still committed.
                        if (_internalCts.IsCancellationRequested || token.IsCancellationRequested) break;
                        var data = new FtsData()
                        {
                            Category = fts.Category,
                            Uuid = fts.Uuid,
                            Fingerprint = fts.Fingerprint,
                            Content = fts.Content
                        };
                        this._sql.Insert(data);
                    }

                    this._sql.Commit();
                }
                catch (Exception)
                {
                    this._sql.Rollback();
                    throw;
                }
            }, _internalCts.Token));
        }

        /// <summary>
        /// Reads the whole Document table, without content, and returns each row as a fingerprint.
        /// </summary>
        public async Task<IEnumerable<IFtsDocumentFingerprint>> GetAllFingerprintsAsync(CancellationToken token = default)
        {
            return await _asyncChain.EnqueueAsync(() => Task.Run(()
                => _sql.Table<Document>().ToList().AsEnumerable<IFtsDocumentFingerprint>(), _internalCts.Token));
        }

        /// <summary>
        /// Maps the FTS table's rowid and its default content column.
        /// </summary>
        private class DocumentContent
        {
            [Column("rowid")] public int Id { get; set; }
            [Column("content")] public string Content { get; set; }
        }

        /// <summary>
        /// Row mapping for the Document table, also returned by GetAllFingerprintsAsync.
        /// </summary>
        private class Document : IFtsDocumentFingerprint
        {
            [Preserve][PrimaryKey][NotNull] public int Id { get; set; }
            [Preserve] public int Category { get; set; }
            [Preserve][NotNull][Unique][Indexed(Unique = true)] public string Uuid { get; set; }
            [Preserve][NotNull] public long Fingerprint { get; set; }
        }

        /// <summary>
        /// Row shape of the FtsData view, used for inserts only; the trigger ignores Id and finds
        /// the id by Uuid.
        /// </summary>
        private class FtsData
        {
            [Preserve] public int Id { get; set; }
            [Preserve] public int Category { get; set; }
            [Preserve] public string Uuid { get; set; }
            [Preserve] public long Fingerprint { get; set; }
            [Preserve] public byte[] Content { get; set; }
        }
    }
}
