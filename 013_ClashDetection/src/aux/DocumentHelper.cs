// New in the build: written from its callers (the documents gallery, sheet import, the sheet viewer and its
// export to PDF, the sheet filters, viewports and presets that need a name not yet taken; the viewpoint buttons,
// the native-open export, file links in texts).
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

        public static void SetDescription(this Project.IDocument doc, string description)
        {
            doc.SetDesc(Project.Sheet.descKey, description);
        }

        /// <summary>
        /// The sheet's element id in the CAD model it was exported from (shown in the document info); null for a
        /// document without sheet data.
        /// </summary>
        public static string GetInternalId(this Project.IDocument doc)
        {
            var sheet = (doc as Project.Sheet)?.sheet;
            return sheet == null ? null : sheet.id.ToString();
        }

        /// <summary>
        /// GetFullName followed by the sheet's revision number in brackets, when the sheet has one.
        /// </summary>
        public static string GetFullNameWithRevision(this Project.IDocument doc)
        {
            var name = GetFullName(doc);
            var revision = (doc as Project.Sheet)?.sheet?.GetRevision();
            return string.IsNullOrEmpty(revision) ? name : string.Format("{0} ({1})", name, revision);
        }

        /// <summary>
        /// Creates a viewpoint of the current view through the viewpoints tree (placed by its selection), queued as
        /// the tree's other operations are.
        /// </summary>
        public static void CreateNewViewpoint()
        {
            var controller = ui6.windows.ViewpointTreeView.Instance?.Controller;
            if (controller == null)
                return;
            WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Create viewpoint", cancelToken => controller.CreateNewViewpointAsync(cancelToken));
        }

        /// <summary>
        /// Opens a downloaded file with the program the system has for it. The file is copied first, under
        /// filename, into a temporary folder, so the program gets the document's own name and extension rather than
        /// the cache file's. mimeType is not needed to open it this way. False when there is no file or it can't be
        /// opened.
        /// </summary>
        public static bool TryOpenFileViaCDETmp(string path, string filename, string mimeType = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return false;
                var target = path;
                if (!string.IsNullOrEmpty(filename))
                {
                    var dir = System.IO.Path.Combine(UnityEngine.Application.temporaryCachePath, "CDE", System.Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(dir);
                    target = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(filename));
                    System.IO.File.Copy(path, target, true);
                }
                return UnityHelpers.OpenURL(new System.Uri(target).AbsoluteUri);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Opens a file link of a text ("file://...", maybe in double quotes) with the system's program for it.
        /// </summary>
        public static bool Preview(string url)
        {
            return !string.IsNullOrEmpty(url) && UnityHelpers.OpenURL(url.Trim('"'));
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
