/*
 * Receiver of a loaded version string and its optional numeric version.
 */
namespace loader {
	public interface IVersionTarget {
		void HandleLoadedVersion(string version, long? versionNumber);
	}
	
}
