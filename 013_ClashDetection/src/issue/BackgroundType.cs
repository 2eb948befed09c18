/*
 * Issue background source kinds with fixed values; UNKNOWN is 0 and the default, and 1–3 and 11–19
 * have no member.
 */
namespace issue {
	public enum BackgroundType
	{
		UNKNOWN = 0,
		FROM_REVIT = 4,
		FROM_NAVIS = 5,
		FROM_NAVIS_CLASH = 6,
		FROM_ARCHICAD = 7,
		FROM_AUTOCAD = 8,
		FROM_TEKLA = 9,
		FROM_BCF = 10,
		EVVIREL_SCENE_3D_NO_ISSUE_PIN = 20,
		EVVIREL_SCENE_3D_WITH_ISSUE_PIN = 21,
		PHOTO = 22,
		ATTACH = 23,
		EVVIREL_CLASH = 24,
		EXTERNAL_3D_VIEW = 25,
		EXTERNAL_2D_MAP = 26
	}
}
