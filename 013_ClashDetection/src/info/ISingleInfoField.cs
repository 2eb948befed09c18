// New in the build: written from its callers (the single-issue and stamp-template info items hold
// their fields as a list of these and view or refresh them one by one).
namespace info {
	/// <summary>
	/// An info field in single-issue editing.
	/// </summary>
	public interface ISingleInfoField : ICommonInfoField {
	}
}
