/*
 * Supplies company names to the assignee-property filter base class, taking the list of choices
 * from the CompaniesTracker singleton.
 */
using System.Collections.Generic;
using aux;
using services;
using static ralveto.Project;

namespace issue.filter {
public class AssigneeCompanyCoreFilter : AssigneePropertyCoreFilter {
    private readonly CompaniesTracker companiesTracker;

    public AssigneeCompanyCoreFilter() {
        companiesTracker = LSingleton<CompaniesTracker>.Instance;
    }

    protected override HashSet<string> GetAllItems() {
        return companiesTracker.Companies;
    }

    protected override string GetTeamUserProperty(TeamUser user) {
        // A null user yields an empty string, which the base filter matches against its not-set
        // entry.
        return user is null ? string.Empty : user.Company;
    }
}
}
