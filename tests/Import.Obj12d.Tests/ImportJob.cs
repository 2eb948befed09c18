/*
 * Base for the 12d and OBJ loader tests. Each instance points the global working folder at a new
 * temporary folder, and Dispose restores the old setting and deletes the folder. Args prepares a
 * project and records its revision and document ids in fields. BranchFolder opens a project at the
 * recorded revision, and Scene, Nodes and Properties search that branch for their single file.
 * Because every Args call overwrites revisionId, the readers always use the revision of the most
 * recent Args call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Import.Obj12d.Tests
{
    // What an importer's OnExport hands its loader: the ExportArgs that the service GUI sends for a
    // project prepared for the import, and the importer's progress bar over the RPC task's progress.
    public abstract class ImportJob : IDisposable
    {
        readonly string oldWorkingFolder;
        protected readonly string workingFolder;
        protected int revisionId, documentId;

        protected ImportJob()
        {
            // The previous value is kept so Dispose can hand the global setting back.
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            // The GUID name keeps parallel or repeated instances from sharing files.
            workingFolder = Path.Combine(Path.GetTempPath(), "import_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            // An IOException on delete, such as from a file still open, is swallowed so cleanup
            // cannot fail a test.
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }

        protected vim.ExportArgs Args(string projectFolder)
        {
            // Overwrites revisionId and documentId, which the reading helpers use afterwards.
            ExportedProject.Create(projectFolder, out revisionId, out documentId);
            return new vim.ExportArgs
            {
                project_folder_name = projectFolder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true, render_appearance = true }
            };
        }

        // The importer is the bar's holder only when the bar ends, which the loaders leave to it.
        protected static Evvirel.ProgressBar Progress()
        {
            return new Evvirel.ProgressBar(null, answer => { }, new DorviLin.RPC.ProgressAsync(null, false));
        }

        protected string File(string name, string text)
        {
            var path = Path.Combine(workingFolder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        protected string BranchFolder(string projectFolder)
        {
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(projectFolder)))
            {
                // The revision must be selected before CurrentBranchFolderPath, which returns the
                // folder of the selected revision.
                prj.Prj4_SelectRevisonById(revisionId);
                return prj.CurrentBranchFolderPath();
            }
        }

        protected vimexp.SceneDef Scene(string projectFolder, out List<vimexp.MeshDesc> meshes)
        {
            // Single fails if the branch holds no scene file, or more than one in any subfolder.
            var sceneFile = Directory.GetFiles(BranchFolder(projectFolder), "*.vimexp", SearchOption.AllDirectories).Single();
            return ExportedProject.ReadScene(sceneFile, out meshes);
        }

        // The node data of the scene part: mesh instance, mesh count and material linker per entity.
        protected List<ralveto.db.NodeData> Nodes(string projectFolder)
        {
            var nodeFile = Directory.GetFiles(BranchFolder(projectFolder), "*.db_vimexp", SearchOption.AllDirectories).Single();
            using (var dbc = new SQLiteConnection(nodeFile))
                return dbc.Table<ralveto.db.NodeData>().ToList();
        }

        /// <summary>
        /// Receives the rows of either query shape. The plain query fills entity_id and value_id,
        /// the joined one fills entity_id and value, and columns a query lacks keep their defaults.
        /// </summary>
        class Row
        {
            public int entity_id { get; set; }
            public long value_id { get; set; }
            public byte[] value { get; set; }
        }

        // Each entity's property values by "category/name", from the scene part's (".scene") or the
        // document's (".cad") property database: numbers stand in the entity-attribute table, text
        // and blobs in the value table of the same number.
        protected Dictionary<int, Dictionary<string, object>> Properties(string projectFolder, string part)
        {
            // part is a subfolder of the branch, such as ".scene" or ".cad", and exactly one
            // property file must lie beneath it.
            var dbFile = Directory.GetFiles(Path.Combine(BranchFolder(projectFolder), part), "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories).Single();
            var props = new Dictionary<int, Dictionary<string, object>>();
            using (var dbc = new SQLiteConnection(dbFile))
            {
                foreach (var a in dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib"))
                {
                    var type = (ralveto.db.AttribBase.ValueType)a.value_type;
                    // Only DisplayString and Binary values are stored in the Value table, so only
                    // those attributes join it.
                    bool inTable = type == ralveto.db.AttribBase.ValueType.DisplayString || type == ralveto.db.AttribBase.ValueType.Binary;
                    var rows = dbc.Query<Row>(inTable
                        ? $"SELECT e.entity_id, v.value FROM EntityAttribValue{a.table_num} e JOIN Value{a.table_num} v ON v.id = e.value_id WHERE e.attrib_id = ?"
                        : $"SELECT entity_id, value_id FROM EntityAttribValue{a.table_num} WHERE attrib_id = ?", a.id);
                    foreach (var row in rows)
                    {
                        if (!props.TryGetValue(row.entity_id, out var values))
                            props[row.entity_id] = values = new Dictionary<string, object>();
                        // The key is category and name joined by a slash, so "Item" and "Name"
                        // give "Item/Name"; a later attribute with the same key overwrites the
                        // value. Text is decoded as UTF-8, and binary stays a byte array. A double
                        // is stored as its bit pattern in value_id, so bits 0x4049400000000000
                        // give 50.5. Any other type yields the raw long.
                        values[a.category_display_name + "/" + a.display_name] =
                            type == ralveto.db.AttribBase.ValueType.DisplayString ? System.Text.Encoding.UTF8.GetString(row.value)
                            : type == ralveto.db.AttribBase.ValueType.Double ? BitConverter.Int64BitsToDouble(row.value_id)
                            : inTable ? row.value : (object)row.value_id;
                    }
                }
            }
            // Entities with no attribute rows are absent from the result.
            return props;
        }
    }
}
