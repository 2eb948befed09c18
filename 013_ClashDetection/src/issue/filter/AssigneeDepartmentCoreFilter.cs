/*
 * Supplies department names to the assignee-property filter base class, taking the list of choices
 * from the DepartmentsTracker singleton.
 */
using System.Collections.Generic;
using aux;
using services;
using static ralveto.Project;

namespace issue.filter {
public class AssigneeDepartmentCoreFilter : AssigneePropertyCoreFilter {

	private readonly DepartmentsTracker departmentsTracker;

	public AssigneeDepartmentCoreFilter() {
		departmentsTracker = LSingleton<DepartmentsTracker>.Instance;
	}

	protected override HashSet<string> GetAllItems() {
		return departmentsTracker.Departments;
	}

	protected override string GetTeamUserProperty(TeamUser user) {
		// A null user yields an empty string, which the base filter matches against its not-set
		// entry.
		return user is null ? string.Empty : user.Department;
	}
}
}
