/*
 * Starts each kind of multi-operation; the 2D sheet one may take a target sheet and path, both
 * null when omitted.
 */
using System.Collections.Generic;

namespace cde.multioperations
{
    public interface IMultiOperationsAPI
    {
        void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView);
        void StartMAOOperation();
        void StartExportOperation();
        void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet = null, List<string> targetPath = null);
    }
}
