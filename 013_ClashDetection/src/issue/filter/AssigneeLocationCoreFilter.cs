/*
 * Supplies location names to the assignee-property filter base class, taking the list of choices
 * from the LocationsTracker singleton.
 */
using System.Collections.Generic;
using aux;
using services;
using static ralveto.Project;

namespace issue.filter {
public class AssigneeLocationCoreFilter : AssigneePropertyCoreFilter {
	private readonly LocationsTracker locationsTracker;

	public AssigneeLocationCoreFilter() {
		locationsTracker = LSingleton<LocationsTracker>.Instance;
	}

	protected override HashSet<string> GetAllItems() {
		return locationsTracker.Locations;
	}

	protected override string GetTeamUserProperty(TeamUser user) {
		// A null user yields an empty string, which the base filter matches against its not-set
		// entry.
		return user is null ? string.Empty : user.Location;
	}

}
}
