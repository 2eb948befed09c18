// SheetCDEDate.Loader: the modified dates of the sheets' files on their CDE (written from its callers: the
// documents gallery, the document preview and SheetsHelper.GetCompleteDateInfo_UTC). A sheet linked to a CDE file
// gets a Date: loading until its CDE answers, then the file's modified date, or offline / the error the CDE gave.
// Sheets are asked for per CDE and folder (ICde.RequestLoadModifiedDateForFilesInFolder answers for a whole folder).
using System;
using System.Collections.Generic;
using ralveto;

namespace SheetCDEDate
{
    public class Loader
    {
        public static Loader Instance => aux.LSingleton<Loader>.Instance;

        public event Action OnChanged;

        readonly Dictionary<string, Date> dates = new Dictionary<string, Date>();
        DateTime lastRefreshedAll = DateTime.MinValue;

        /// <summary>
        /// The date of the sheet's CDE file; null when the sheet has no CDE file (or it was never refreshed).
        /// </summary>
        public Date? GetCdeDate_UTC(Project.Sheet sheet)
        {
            if (sheet == null || string.IsNullOrEmpty(sheet.CdeFileId))
                return null;
            return dates.TryGetValue(sheet.UUID, out var date) ? date : (Date?)null;
        }

        public TimeSpan GetTimeSinceLastRefreshedAll()
        {
            return DateTime.UtcNow - lastRefreshedAll;
        }

        public void RefreshAll()
        {
            lastRefreshedAll = DateTime.UtcNow;
            RefreshSome(SheetsHelper.GetSheets());
        }

        public void RefreshSome(IEnumerable<Project.Sheet> sheets)
        {
            foreach (var sheet in sheets)
            {
                string fileId = sheet.CdeFileId;
                var cde = string.IsNullOrEmpty(fileId) ? null : CdeHelper.GetCdeType(sheet.CdeProvider);
                var cdeNN = cde.CreateNN();
                if (!cdeNN.HasValue)
                    continue;
                string uuid = sheet.UUID;
                dates[uuid] = new Date { cde = cdeNN.Value, otherCdeStatus = OtherDateStatus.IS_LOADING };
                cde.RequestLoadModifiedDateForFilesInFolder(fileId, (res, modified) =>
                {
                    var date = new Date { cde = cdeNN.Value };
                    if (res.IsSucceeded && modified != null && modified.TryGetValue(fileId, out var value))
                        date.dateCdeModified = value;
                    else if (res.res == amazon.lib.Result.Offline)
                        date.otherCdeStatus = OtherDateStatus.OFFLINE;
                    else
                    {
                        date.otherCdeStatus = OtherDateStatus.ERROR;
                        date.errorString = res.IsSucceeded ? null : res.UserInfo;
                    }
                    // A date asked for before the project closed is dropped.
                    if (dates.ContainsKey(uuid))
                    {
                        dates[uuid] = date;
                        OnChanged?.Invoke();
                    }
                });
            }
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Forgets every date, without telling the listeners (the project is closing).
        /// </summary>
        public void ClearOnProjectClose_Silent()
        {
            dates.Clear();
            lastRefreshedAll = DateTime.MinValue;
        }
    }
}
