/*
 * Presents a grouped message for failed detachments, labelled with the number of affected issue
 * ids followed by the ids themselves.
 */
using System.Collections.Generic;
using aux;

namespace messagesqueue
{
	public class ProcoreDetachErrorAggregatePresenter : 
		BaseMessagePresenter<ProcoreDetachErrorAggregate, ProcoreDetachErrorAggregateView>
	{
        public ProcoreDetachErrorAggregatePresenter(ProcoreDetachErrorAggregate data, ProcoreDetachErrorAggregateView prefab) : 
			base(data, prefab)
		{
            // The label is rebuilt whenever a new error joins the group, so the count and id list
            // stay current.
            data.OnErrorAdded += RefreshLocale;
		}

        protected override string GetLabelText()
        {
            List<int> ids = data.GetAffectedIssueIds();
            return string.Format(UserText.FailedToDetachXIssuesFromProcoreWithIdsY, ids.Count, 
                ListUtil.FormStringGeneric(ids, null, null));
        }

        protected override string GetSourceText()
        {
            return UserText.IssueTracker;
        }
    }
}
