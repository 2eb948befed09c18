/*
 * Filters markers by RFI status against a set of selected statuses. Each status gets a string id,
 * its integer value as text. One dictionary maps ids to statuses and the other maps statuses to
 * captions that are still to be localized. ConvertIds sorts incoming ids into known and unknown
 * ones and, when asked, replaces the selection with the known ones. GetDatas lists every status
 * with its selection flag, and MatchFilter lets every marker pass while nothing is selected.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using vim;

namespace issue.filter.procore
{
    using Marker = vim.Marker;
    public class ProcoreRFIStatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor,
        IListFilterDataProvider<LocalizableData>
    {
        Dictionary<string, ProcoreStatus.RFI> statusIdToEnum;
        /// <summary>
        /// Every status enum value needs an entry here, because GetDatas looks one up for each
        /// status.
        /// </summary>
        Dictionary<ProcoreStatus.RFI, string> statusEnumTocaption = new Dictionary<ProcoreStatus.RFI, string>
        {
            { ProcoreStatus.RFI.Draft, DraftStatusCaption },
            { ProcoreStatus.RFI.Open, "StatusOpen" },
            { ProcoreStatus.RFI.Accepted, AcceptedReplyStatusCaption },
            { ProcoreStatus.RFI.Closed, "Closed" }
        };
        private const string DraftStatusCaption = "Draft";
        private const string AcceptedReplyStatusCaption = "Accepted reply";
        HashSet<ProcoreStatus.RFI> selected = new HashSet<ProcoreStatus.RFI>();

        public ProcoreRFIStatusCoreFilter()
        {
            statusIdToEnum = new Dictionary<string, ProcoreStatus.RFI>();
            // A status whose integer value is 2 gets the id "2".
            foreach (ProcoreStatus.RFI statusType in System.Enum.GetValues(typeof(ProcoreStatus.RFI)))
                statusIdToEnum[ConvertToId(statusType)] = statusType;
        }

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var selectedIds = GetFoundIds();
            foreach (var tuple in statusIdToEnum)
                yield return new ListFilterData<LocalizableData>
                {
                    id = tuple.Key,
                    isSelected = selectedIds.Contains(tuple.Key),
                    orderString = tuple.Key,
                    specificData = new LocalizableData { caption = statusEnumTocaption[tuple.Value], shouldLocalize = true },
                };
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings,
            out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            // The selection is replaced only when filling from ids; otherwise the call just sorts
            // the ids.
            if (fillSelectedDataFromIds)
                selected.Clear();
            foreach (string id in ids)
            {
                if (statusIdToEnum.TryGetValue(id, out var statusType))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                        selected.Add(statusType);
                }
                else
                    missings.Add(id);
            }
        }

        public override bool MatchFilter(Marker data)
        {
            if (!selected.Any())
                return true;
            var procoreStatus = ProcoreHelper.GetProcoreStatus(data);
            // Once a selection exists, a marker without an RFI status fails in both modes.
            if (procoreStatus == null || !procoreStatus.Value.HasValue)
                return false;
            bool isMatched = selected.Contains(procoreStatus.Value.Value);
            // OR keeps markers with a selected status and NOT keeps the rest; any other mode gives
            // false.
            return filterMode == IssueFilterMode.OR && isMatched ||
                   filterMode == IssueFilterMode.NOT && !isMatched;
        }

        public static string ConvertToId(ProcoreStatus.RFI statusType) => ((int)statusType).ToString();
    }
}
