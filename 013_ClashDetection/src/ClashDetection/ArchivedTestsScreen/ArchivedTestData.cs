/*
 * Copies the display values of one archived clash test out of the test object when it is
 * constructed, and converts both timestamps to local time. The deleted time and author come from
 * the test's Revision, and the totals are sums over its Stat. For example, 5 clashing plus 3
 * resolved clashes give a TotalClashes of 8.
 */
using System;

using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.ArchivedTestsScreen
{
	public struct ArchivedTestData
	{
		public string Name;
		public int Number;

		public DateTime DeletedAt;
		public string DeletedBy;

		public DateTime CreatedAt;
		public string CreatedBy;

		public int TotalClashes;
		public int ClashGroupsTotal;
		public int ClashGroupsClashing;
		public int Issues;

		public IClashesTest ClashTest;

		public ArchivedTestData(IClashesTest test)
		{
			ClashTest = test;
			Name = test.Name;
			Number = test.Revision.Number;
			DeletedAt = test.Revision.Created.ToLocalTime();
			DeletedBy = test.Revision.Autor;
			CreatedAt = test.Created.ToLocalTime();
			CreatedBy = test.Autor;
			TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved;
			ClashGroupsTotal = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved;
			ClashGroupsClashing = test.Revision.Stat.GroupsClashing;
			Issues = test.Revision.Stat.Issue;
		}
	}
}
