/*
 * Keeps the union of tags across all sheets and exposes it, as the multi-tag panel does through a
 * singleton. Every document add, remove or change and every project switch recomputes the whole
 * set and then raises OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;

public class SheetsTagsCollector
{
    public event System.Action OnChanged = () => { };

    private HashSet<string> tags;

    public SheetsTagsCollector()
    {
        tags = ComputeTags();

        aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += HandleAddedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        LoadedProject.OnProjectWasChanged += Instance_LoadedProjectChanged;
    }

    private void HandleChangedDocuments(List<Project.DocumentChange> docChanges)
    {
        tags = ComputeTags();
        OnChanged();
    }

    void HandleAddedSheets(List<Project.IDocument> docs)
    {
        tags = ComputeTags();
        OnChanged();
    }

    void HandleRemovedSheets(List<Project.IDocument> docs)
    {
        tags = ComputeTags();
        OnChanged();
    }

    void Instance_LoadedProjectChanged(Project from, Project to)
    {
        tags = ComputeTags();
        OnChanged();
    }

    /// <summary>
    /// Returns the current set; a recompute replaces it with a new one, so an earlier returned set
    /// is not updated.
    /// </summary>
    public HashSet<string> GetAll()
    {
        return tags;
    }

    /// <summary>
    /// Lets callers raise OnChanged without recomputing the tags.
    /// </summary>
    public void FIRE_tagsChanged()
    {
        OnChanged();
    }

    HashSet<string> ComputeTags()
    {
        var sheets = SheetsHelper.GetSheets();

        var all = new HashSet<string>();
        foreach (var sheet in sheets)
        {
            // Sheets with a null tag list are skipped; a tag used on several sheets appears once.
            if (sheet.tags != null)
            {
                foreach (var tag in sheet.tags)
                {
                    all.Add(tag);
                }
            }
        }

        return all;
    }
}
