/*
 * Access state of a test: editing, locked, no permission, local, or OK.
 */
namespace ClashDetection.TestPanel
{
	public enum eAccessState
	{
		Editing,
		LockedByUser,
		NoPermission,
		LocalTest,
		OK
	}
}
