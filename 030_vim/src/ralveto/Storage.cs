using System;
using System.IO;
using amazon;
using SQLite;
using amazon.lib;
using ralveto.db;
using Document = ralveto.db.Document;

namespace ralveto
{
    public abstract class Storage
    {
        public virtual void Close()
        {
        }
    }

    public class FolderStorage : Storage
    {
        public SQLiteConnection dbc;

        public string folderPath { get; protected set; }

        private FolderStorage()
        {
        }

        /// <summary>
        /// The field is nulled inside the lock on the connection before closing, so other code that
        /// locks the same object sees null once the close has begun.
        /// </summary>
        public override void Close()
        {
            if( dbc != null )
            {
                SQLiteConnection dbc = this.dbc;
                lock( dbc )
                {
                    this.dbc = null;
                    dbc.Close();
                }
            }
        }

        /// <summary>
        /// v4 projects use ".db"; every other project uses ".db5" inside the same folder.
        /// </summary>
        public static string GetDbFileName( bool isV4 ) => isV4 ? ".db" : ".db5";

        public static FolderStorage Open( string folderPath, bool isV4 = false )
        {
            var f = new FolderStorage { folderPath = folderPath };

            try
            {
                var fileName = Path.Combine( folderPath, GetDbFileName( isV4 ) );
                // From SQlite documentation: https://www.sqlite.org/threadsafe.html
                //
                // "...because multi-thread support is efficient and correct. ..."
                // "...multi-thread-safe operation of SQLite is easy to configure..." but not for system.Data.SQLite version
                // "...a multi-threaded application should use a single connection in each thread..."
                // "...to have a dedicated write thread..."
                // "...Or, alternatively, close and reopen the database connection parameters between each write transaction..."
                // "Designers should keep in mind that the write operation can be started by a background csontent fetch thread.
                // So the write operations could happen at the same time that the user is browsing offline content..." (long operations, approximatelly 0.1s)

                f.dbc = new SQLiteConnection( fileName, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true );
            }
            catch( Exception e )
            {
                Log.Write( "ERROR at FolderStorage.Open : {0} [{1}]", e, folderPath );
                throw;
            }

            return f;
        }

        public void createDbTables()
        {
            dbc.CreateTable<ProjectRev>();
            dbc.CreateTable<Location>();

            // Table for RC (and v4) content
            //
            dbc.CreateTable<Content>();
            dbc.CreateTable<ContentUUID>();
            dbc.CreateTable<Document>();
            dbc.CreateTable<DocumentContent>();
            dbc.CreateTable<DocumentContentUUID>();

            dbc.CreateTable<DocumentPart>();
            dbc.CreateTable<DocumentPartContent>();
            dbc.CreateTable<DocumentPartContentUUID>();

            dbc.CreateTable<CloudContent>();
            dbc.CreateTable<ImportLocal>();
            dbc.CreateTable<SwitchbackLinkLocal>();
        }

        public void deleteDbTables()
        {
            dbc.DropTable<ProjectRev>();
            dbc.DropTable<Location>();

            // Table for RC (and v4) content
            //
            dbc.DropTable<Content>();
            dbc.DropTable<ContentUUID>();
            dbc.DropTable<Document>();
            dbc.DropTable<DocumentContent>();
            dbc.DropTable<DocumentContentUUID>();

            dbc.DropTable<DocumentPart>();
            dbc.DropTable<DocumentPartContent>();
            dbc.DropTable<DocumentPartContentUUID>();

            dbc.DropTable<CloudContent>();
            dbc.DropTable<ImportLocal>();
            dbc.DropTable<SwitchbackLinkLocal>();
        }

        /// <summary>
        /// Puts the import records that clearDB saved in ImportLocalSave back into ImportLocal,
        /// finding each document by its uuid, then drops ImportLocalSave. Records whose document is
        /// missing are skipped. folderPath is the project folder whose database dbc has open.
        /// </summary>
        public ResultInfo prj4_MergeImportLocalFromDbFile(SQLiteConnection dbc, string folderPath)
        {
            if (dbc.GetTableInfo("ImportLocalSave").Count == 0) return ResultInfo.Ok;
            foreach (var save in dbc.Table<ImportLocalSave>())
            {
                var doc = dbc.Table<Document>().FirstOrDefault(row => row.uuid == save.document_uuid);
                if (doc == null) continue;
                var iml = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == doc.id);
                if (iml == null)
                    dbc.Insert(new ImportLocal() { document_id = doc.id, location = save.location });
                else
                {
                    iml.location = save.location;
                    dbc.Update(iml);
                }
            }
            dbc.DropTable<ImportLocalSave>();
            return ResultInfo.Ok;
        }

        /// <summary>
        /// For non-v4 projects the folder is deleted with all its contents and recreated, so any
        /// existing project data there is lost; v4 folders are opened as they are.
        /// </summary>
        public static FolderStorage Create( string folderPath, bool isV4 = false )
        {
            if( !isV4 )
            {
                if( Directory.Exists( folderPath ) )
                {
                    Directory.Delete( folderPath, true );
                }
                Directory.CreateDirectory( folderPath );

            }

            var f = Open( folderPath, isV4 );

            // To prepare DB for Unity multithreading reads, run it on store creation
            if (vim.HostApp.runtime == vim.HostApp.Runtime.Uwp || vim.HostApp.runtime == vim.HostApp.Runtime.Unity)
            {
                Utils.GlobalConfig.SQLite3SetJournalMode(f.dbc);
            }

            // Parameter rows, the cache format and all tables are written in one transaction, so
            // Commit runs only after every step has succeeded.
            f.dbc.BeginTransaction();

            // Make table and initialize with TValue type for correct boxing
            //
            f.dbc.CreateTable<ProjectParamAsBlob>();

            // Make blobs for all params. Index is enum value here
            //
            var blank_blob = new ProjectParamAsBlob();
            // One blank row per enum value 0..63, so a later Update of any parameter id finds an
            // existing row; an id of 64 or above would have no row.
            for( var i = 0; i < 64; ++i )
            {
                blank_blob.id = (ProjectParamType)i;
                f.dbc.Insert( blank_blob );
            }

            // Add default cache format:
            // 1 - vim4
            // 2 - uncompressed embedded jpg's pics/pic.jpg
            // 3 - png thumbnails pics/pic_256x256.png
            // 4 - png only pics
            // 5 - worlVector attribute for ViewPoint and ViewDefinition
            // 501 - version 5.01 encoding (pictures placed in a subfolder)
            f.dbc.Update( new ProjectParamAsInt { id = ProjectParamType.cache_format, value = 501 } );

            // Create tables
            f.createDbTables();

            f.dbc.Commit();

            return f;
        }
    }
}
