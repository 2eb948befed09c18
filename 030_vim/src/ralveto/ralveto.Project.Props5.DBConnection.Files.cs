/*
 * Base for per-document user files. Each document kind gives a SubFolder, and the edit database
 * and user-property files are placed under <project folder>/.user/<SubFolder>. Props paths, the
 * user-property UUID and the content operations are virtual with empty defaults that return null,
 * false or Ok. New picks CadFiles or CadPartFiles by the document's runtime type, and icu_init is
 * carried through to revision instances.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                internal abstract class Files {
                    /// <summary>
                    /// Edit database path is &lt;project
                    /// folder&gt;/.user/&lt;SubFolder&gt;/props.db; e.g. SubFolder abc gives
                    /// .user/abc/props.db relative to the project.
                    /// </summary>
                    public const string Folder = ".user";
                    public const string EditFileName = "props.db";

                    /// <summary>
                    /// Connection initializer kept by each instance and passed on by GetRevision in
                    /// both subclasses.
                    /// </summary>
                    public System.Action<SQLite.SQLiteConnection> icu_init;

                    public Project.Document doc {
                        get;
                        protected set;
                    }

                    public string editLocalPath {
                        get {
                            return System.IO.Path.Combine(System.IO.Path.Combine(Folder, SubFolder), EditFileName);
                        }
                    }

                    public string EditFullPath {
                        get {
                            return System.IO.Path.Combine(doc.project.Prj4_FolderPath(), editLocalPath);
                        }
                    }

                    protected virtual string SubFolder {
                        get {
                            return null;
                        }
                    }

                    public virtual string PropsFullPath {
                        get {
                            return null;
                        }
                    }

                    /// <summary>
                    /// Defaults to the full path; both subclasses override it with the
                    /// project-relative path.
                    /// </summary>
                    public virtual string PropsPathForLog {
                        get {
                            return PropsFullPath;
                        }
                    }

                    public virtual string UserPropsFullPath {
                        get {
                            return null;
                        }
                    }

                    public virtual string UserPropsUUID {
                        get {
                            return null;
                        }
                    }

                    /// <summary>
                    /// User files sit beside props.db in the same SubFolder; the local form is what
                    /// gets stored in content locations.
                    /// </summary>
                    public string GetUserPropsLocalPath(string file_name) {
                        return System.IO.Path.Combine(System.IO.Path.Combine(Folder, SubFolder), file_name);
                    }

                    public string GetUserPropsFullPath(string file_name) {
                        return System.IO.Path.Combine(doc.project.Prj4_FolderPath(), GetUserPropsLocalPath(file_name));
                    }

                    /// <summary>
                    /// Default reports no match and Ok, for document kinds without user-property
                    /// content.
                    /// </summary>
                    public virtual amazon.lib.ResultInfo isExistContent(string uuid, out bool exist) {
                        exist = false;
                        return amazon.lib.ResultInfo.Ok;
                    }

                    public virtual amazon.lib.ResultInfo DeleteUserContent() {
                        return amazon.lib.ResultInfo.Ok;
                    }

                    public virtual amazon.lib.ResultInfo InsertUserContent(string content_uuid, string file_name) {
                        return amazon.lib.ResultInfo.Ok;
                    }

                    public virtual Project.Props5.DBConnection.Files GetRevision(ralveto.db.ProjectRev rev) {
                        return null;
                    }

                    /// <summary>
                    /// Chooses the subclass by document type; any other type gives null, so callers
                    /// must check the result.
                    /// </summary>
                    public static Project.Props5.DBConnection.Files New(Project.Document doc, System.Action<SQLite.SQLiteConnection> icu_init) {
                        switch (doc) {
                            case Project.Cad cad:
                                return new CadFiles(cad, icu_init);
                            case Project.CadPart cad_part:
                                return new CadPartFiles(cad_part, icu_init);
                        }
                        return null;
                    }

                    /// <summary>
                    /// Protected, so instances come only from subclass constructors, in practice
                    /// through New.
                    /// </summary>
                    protected Files() {
                    }
                }
            }
        }
    }
}
