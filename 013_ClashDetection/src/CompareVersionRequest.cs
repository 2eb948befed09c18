/*
 * Finds the sheet version that existed before a given UTC time. It first picks a project revision
 * from the sheet's own revisions. If that revision links to CDE storage, the storage's revision
 * list is loaded and searched by the same rule. The result, or null when nothing matches, arrives
 * through OnDone, either synchronously inside LoadOnce or later from the revision holder, so
 * subscribe before calling.
 */
using RevisionStory;
using System;
using System.Linq;

public class CompareVersionRequest
{
    public event Action<SheetRevision> OnDone;

    private bool loadCalled = false;
    private NN<ralveto.Project.Sheet> sheet;
    private DateTime dateUTC;

    public CompareVersionRequest(NN<ralveto.Project.Sheet> sheet, DateTime dateUTC)
    {
        this.sheet = sheet;
        this.dateUTC = dateUTC;
    }
    
    public void LoadOnce()
    {
        // A second call only logs an error and does nothing.
        if (loadCalled)
        {
            UnityEngine.Debug.LogError("Exception: CompareVersionRequest LoadOnce");
            return;
        }
        loadCalled = true;

        // Stays true only on paths that have neither reported a result nor started an async load;
        // those paths report null at the end.
        var hasDone = true;
        
        var projRevisionNN = GeneralHelper.CreateNN(GetDBRevisionByDate(sheet, dateUTC));
        if (projRevisionNN.HasValue)
        {
            var projRevision = projRevisionNN.Value;
            var cdeLink = SheetsHelper.GetCdeLink(sheet.nn.SelectRevision(projRevision.nn) as ralveto.Project.Sheet);
            if (cdeLink != null)
            {
                var cdeType = CdeHelper.GetCdeType(cdeLink);
                var revHolder = cdeType?.TryCreateRevisionsHolder(cdeLink.FileId);
                if(revHolder != null)
                {
                    //load
                    revHolder.OnChanged += (finished) => RevHolder_OnChanged(finished, revHolder, projRevision);
                    revHolder.LoadOnce();
                    hasDone = false;
                }
            }
            else
            {
                //не cde хранилище, поэтому версию в нем не найти, но надо вернуть ссылку на sheet для 2 режима сравнения
                var sR = new SheetRevision(sheet, projRevision, null);
                OnDone?.Invoke(sR);
                hasDone = false;
            }
        }
        if (hasDone)
            OnDone?.Invoke(null);
    }

    /// <summary>
    /// Notifications with finish false are ignored; only the finished list is searched.
    /// </summary>
    private void RevHolder_OnChanged(bool finish, IRevisionsHolder revHolder, NN<ralveto.db.ProjectRev> projRevision)
    {
        if (finish)
        {
            var list = System.Linq.Enumerable.ToList(revHolder.GetRevisions());
            var foundRev = GetCdeRevisionByDate(list, dateUTC);
            if (foundRev != null)
            {
                foundRev.SetSheetAndProjRevision(new SheetAndRev(sheet.nn, projRevision.nn));
                var cdeFile = foundRev.GetRevisionItem().nn.TryCreateCdeFile();
                var sheetCdeRev = CdeHelper.TryCreateSheetCdeRevision(cdeFile);
                var sR = new SheetRevision(sheet, projRevision, sheetCdeRev);
                OnDone?.Invoke(sR);
            }
            else
                OnDone?.Invoke(null);
        }
    }

    /// <summary>
    /// Returns the first revision, in the order given, whose date is strictly earlier than the
    /// cut-off, or null if there is none.
    /// </summary>
    private static IRevision GetCdeRevisionByDate(System.Collections.Generic.List<IRevision> revisions, DateTime issueCreatedDateUTC)
    {
        for (int i = 0; i < revisions.Count; i++)
        {
            if (revisions[i].GetData().dateTimeUtc < issueCreatedDateUTC)
                return revisions[i];
        }
        return null;
    }

    /// <summary>
    /// Sorts the revisions with RevisionsCompare and returns the first one created strictly before
    /// the cut-off. Non-cloud revisions count as created now, so they match only when the cut-off
    /// is later than the current time.
    /// </summary>
    private static ralveto.db.ProjectRev GetDBRevisionByDate(NN<ralveto.Project.Sheet> sheet, DateTime issueCreatedDateUTC)
    {
        var revs = sheet.nn.Revisions();
        if (revs.Count > 0)
        {
            revs.Sort(SheetsHelper.RevisionsCompare);
            for (int i = 0; i < revs.Count; i++)
            {
                var rev = GeneralHelper.CreateNN(revs[i]);
                if (rev.HasValue)
                {
                    var created = SheetsHelper.IsCloudRevision(rev.Value.nn) ? aux.TypeHelper.ConvertUnspecifiedUtc_To_Utc(rev.Value.nn.created) : DateTime.UtcNow;
                    if (created < issueCreatedDateUTC)
                        return rev.Value.nn;
                }
            }
        }
        return null;
    }
}
