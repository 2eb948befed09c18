/*
 * Filters markers by the Assigned value. When nothing is selected, every marker passes. Otherwise
 * the Assigned value is looked up in the selected set, or the base class's notSetUserId when
 * Assigned is empty.
 */
using System.Linq;
using vim;
using aux;
using services;
using static ralveto.Project;

namespace issue.filter
{
    using Marker = vim.Marker;
    public class AssigneeCoreFilter : BaseUsersCoreFilter
    {
        public AssigneeCoreFilter() : base(true)
        {
        }
        
        public override bool MatchFilter(Marker data)
        {
            if (!selectedMails.Any())
            {
                return true;
            }
            
            bool found;
            if (string.IsNullOrEmpty(data.Assigned))
            {
                found = selectedMails.Contains(notSetUserId);
            }
            else
            {
                found = selectedMails.Contains(data.Assigned);
            }            
           
            // OR mode keeps a marker whose assignee is selected. Any other mode keeps one whose
            // assignee is not selected.
            return filterMode == IssueFilterMode.OR & found || filterMode != IssueFilterMode.OR & !found;
        }        
    }
}
