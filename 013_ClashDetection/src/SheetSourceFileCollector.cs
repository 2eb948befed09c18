/*
 * Maintains the set of distinct, non-empty source file names of the current sheets. The set is
 * rebuilt from scratch whenever documents are added, removed or changed and when the loaded
 * project changes, and OnChanged follows each rebuild. The constructor runs the first rebuild
 * before subscribing, when OnChanged has no handlers yet, so the call is null-conditional.
 */
using System.Collections.Generic;
using aux;
using ralveto;

public class SheetSourceFileCollector
{
    private HashSet<string> sourceFiles;

    public event System.Action OnChanged;

    public SheetSourceFileCollector()
    {
        Refresh();

        var prsMgr = Singleton<ProjectManager>.Instance;
        prsMgr.Prj4_AddedDocuments += HandleAddedSheets;
        prsMgr.Prj4_RemovedDocuments += HandleRemovedSheets;
        prsMgr.Prj4_ChangedDocuments += HandleChangedDocuments;

        LoadedProject.OnProjectWasChanged += Instance_LoadedProjectChanged;
    }

    private void HandleChangedDocuments(List<Project.DocumentChange> docChanges)
    {
        Refresh();
    }

    void HandleAddedSheets(List<Project.IDocument> docs)
    {
        Refresh();
    }

    void HandleRemovedSheets(List<Project.IDocument> docs)
    {
        Refresh();
    }

    void Instance_LoadedProjectChanged(Project from, Project to)
    {
        Refresh();
    }

    /// <summary>
    /// Returns the live set; a refresh assigns a new set instead of editing it, so a set returned
    /// earlier keeps its old contents.
    /// </summary>
    public HashSet<string> GetAll()
    {
        return sourceFiles;
    }

    private void Refresh()
    {
        var sheets = SheetsHelper.GetSheets();

        sourceFiles = new HashSet<string>();
        foreach (var sheet in sheets)
        {
            var sname = DocumentHelper.GetSourceFileName(sheet);
            // Sheets whose source name is null or empty are skipped, and repeated names collapse
            // in the set.
            if (!string.IsNullOrEmpty(sname))
            {
                sourceFiles.Add(sname);
            }
        }

        OnChanged?.Invoke();
    }
}
