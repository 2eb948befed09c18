/*
 * CDE file result that also carries a version string and an optional version number.
 */
using UnityEngine;

namespace loader {
	public interface ICdeFileWithVersionResult : ICdeFileResult {
		string version { get; }
		long? versionNumber { get; }
	}
}
