// New in the build: written from its callers (the documents gallery, sheet import, the sheet viewer and its
// export to PDF, the sheet filters, viewports and presets that need a name not yet taken, hyperlinks to files and
// the toolbars that add a viewpoint).
using System.Collections.Generic;
using ralveto;

namespace aux
{
    public static class DocumentHelper
    {
        /// <summary>
        /// The name a document is shown and exported under: the last part of its path (the name the user
        /// renames in the gallery); a sheet with no path gives its "number - name".
        /// </summary>
        public static string GetFullName(this Project.IDocument doc)
        {
            if (doc == null)
                return string.Empty;
            if (doc.path != null && doc.path.Count > 0)
                return doc.path[doc.path.Count - 1];
            var sheet = (doc as Project.Sheet)?.sheet;
            return sheet != null ? sheet.GetName() : string.Empty;
        }

        /// <summary>
        /// The document's path joined with '/' (the documents tree uses it as the node id and splits it back).
        /// </summary>
        public static string FullPath(this Project.IDocument doc)
        {
            return doc.path == null ? string.Empty : string.Join("/", doc.path);
        }

        /// <summary>
        /// A description of the document: by default its title (the sheet's editable description); a key the
        /// document doesn't hold is looked up in the descriptions the CAD export gave the sheet ("Revision Number").
        /// </summary>
        public static string GetDescription(this Project.IDocument doc, string key = Project.Sheet.descKey)
        {
            var value = doc?.GetDesc(key);
            if (value != null)
                return value;
            var sheetDesc = (doc as Project.Sheet)?.sheet?.GetDesc();
            return sheetDesc != null && sheetDesc.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// The file the sheet was imported from; null for other documents.
        /// </summary>
        public static string GetSourceFileName(Project.IDocument doc)
        {
            return (doc as Project.Sheet)?.sheet?.GetSourceFilename();
        }

        /// <summary>
        /// The full name followed by the sheet's revision from the CAD export, "Name (Rev 3)"; the name
        /// alone when there is none.
        /// </summary>
        public static string GetFullNameWithRevision(Project.IDocument doc)
        {
            var name = doc.GetFullName();
            var revision = doc.GetDescription("Revision Number");
            return string.IsNullOrEmpty(revision) ? name : string.Format("{0} (Rev {1})", name, revision);
        }

        /// <summary>
        /// Opens a linked file with the program the system assigns to it.
        /// </summary>
        public static void Preview(string path)
        {
            UnityHelpers.OpenURL("file://" + path);
        }

        /// <summary>
        /// Copies a downloaded file into the CDE temp folder under its own name and opens it there with
        /// the program the system assigns to that name's extension (the download cache names files by
        /// hash). mimeType is the caller's note of the file's type; the extension decides. False when
        /// the file can't be copied or opened.
        /// </summary>
        public static bool TryOpenFileViaCDETmp(string path, string fileName, string mimeType = null)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return false;
            var copy = vim.CDETmp.Insert(path, string.IsNullOrEmpty(fileName) ? System.IO.Path.GetFileName(path) : fileName);
            return copy != null && UnityHelpers.OpenURL("file://" + copy);
        }

        /// <summary>
        /// Adds a viewpoint of the current view to the viewpoints tree, after its selection; a failure
        /// is logged.
        /// </summary>
        public static async void CreateNewViewpoint()
        {
            var tree = Singleton<global::ViewpointsTreeController>.Instance;
            if (tree == null)
                return;
            var res = await tree.CreateNewViewpointAsync(System.Threading.CancellationToken.None);
            if (!res.resInfo.IsOk)
                UnityEngine.Debug.LogWarning("Can't create a viewpoint: " + res.resInfo);
        }

        public static void SetDescription(this Project.IDocument doc, string description)
        {
            doc.SetDesc(Project.Sheet.descKey, description);
        }

        /// <summary>
        /// The name itself when none of the names holds it (case ignored), else the name followed by the
        /// first " (n)", n from 2, that none holds.
        /// </summary>
        public static string GenerateNewName(string name, List<string> existingNames)
        {
            var taken = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (existingNames != null)
                foreach (var existing in existingNames)
                    if (existing != null)
                        taken.Add(existing);
            if (!taken.Contains(name))
                return name;
            for (int n = 2; ; ++n)
            {
                var candidate = string.Format("{0} ({1})", name, n);
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }
    }
}
