/// <summary>
/// Interaction states the app can be in, with Undefined as the last member.
/// </summary>
public enum AppState
{
	Navigation,
	Manipulation,
	GuidePlaying,
	GuideRecordingNavigation,
	GuideRecordingManipulation,
	Loading,
	BigMap,
	OrbitViewNavigation,
	OrbitViewManipulation,
	Undefined
}
