/*
 * Keeps a sorted set of local calendar dates on which sheets' last revisions were synced, for a
 * drop-down. The constructor subscribes to project and document events and builds the set at once.
 * Project-level changes rebuild it from all sheets, while added or changed documents only merge in
 * new dates, so a date whose sheets are gone stays until the next full rebuild. OnChanged fires
 * after every rebuild and after a merge that adds a date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;

public class LastSheetRevisionUpdateDatesCollector
{
    public event System.Action OnChanged = () => { };

    /// <summary>
    /// Key and value are the same date, so the list acts as an ascending sorted set.
    /// </summary>
    SortedList<DateTime, DateTime> dates = new SortedList<DateTime, DateTime>();

    public LastSheetRevisionUpdateDatesCollector()
    {
        LoadedProject.OnProjectPropertiesWereChanged += LoadedProject_OnProjectPropertiesWereChanged;
        var mgr = aux.Singleton<ProjectManager>.Instance;
        mgr.Prj4_AddedDocuments += HandleAddedDocs;
        mgr.Prj4_ChangedDocuments += HandleChangedDocuments;
        LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;

        FullRefersh();
    }

    /// <summary>
    /// Reversing puts the newest date first and "Pending" is appended last; keys 1 Mar and 5 Mar
    /// give the 5 Mar string, then 1 Mar, then "Pending".
    /// </summary>
    public List<string> GetSortedDates()
    {
        var allDates = dates.Keys.ToList();
        allDates.Reverse();
        var strings = allDates.ConvertAll(date => SheetsHelper.GetDateStringFixedCulture(date));
        strings.Add("Pending");
        return strings;
    }

    //when project shows that it is loaded something -> refersh the drop down
    void LoadedProject_OnProjectPropertiesWereChanged(ralveto.Project obj)
    {
        FullRefersh();
    }

    //when project shows that it is loaded something -> refersh the drop down
    void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
    {
        FullRefersh();
    }

    void FullRefersh()
    {
        dates.Clear();
        var sheets = SheetsHelper.GetSheets();
        AddDates(sheets);
        OnChanged();
    }

    //when project revision date changes -> update the list
    void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
        // Changes whose document is not a Sheet fail the as-cast and are filtered out as null.
        var sheets = docChanges.Select(d => d.doc as ralveto.Project.Sheet).Where(s => s != null).ToList();

        if (AddDates(sheets))
            OnChanged();
    }

    //when project is added -> update the list
    void HandleAddedDocs(List<ralveto.Project.IDocument> docs)
    {
        var sheets = docs.Select(d => d as ralveto.Project.Sheet).Where(s => s != null).ToList();

        if (AddDates(sheets))
            OnChanged();
    }

    /// <summary>
    /// Returns true only when at least one date was not already present; sheets with no synced date
    /// are skipped.
    /// </summary>
    bool AddDates(List<ralveto.Project.Sheet> sheets)
    {
        bool isSomethingChanged = false;

        for (int i = 0; i < sheets.Count; i++)
        {
            var d = SheetsHelper.IsLastRevisionSynced_UTC(sheets[i]);
            if (d != null)
            {
                // Converting to local time before taking .Date buckets by local day; 23:30 UTC
                // falls on the next day in a UTC+2 zone.
                var date = d.Value.ToLocalTime().Date;
                if (!dates.ContainsKey(date))
                {
                    dates.Add(date, date);
                    isSomethingChanged = true;
                }
            }
        }

        return isSomethingChanged;
    }
}
