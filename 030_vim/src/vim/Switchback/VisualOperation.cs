// New in the build: written from its callers (vim.Switchback.From3d_Request / FromClash_Request / ToIssue_Request; 001, 013).
namespace vim.Switchback
{
	/// <summary>
	/// What the receiving side does with the entities of a switchback request. Pass is the value
	/// used when the field is absent.
	/// </summary>
	public enum VisualOperation
	{
		Pass = 0,
		None,
		Select,
		SelectAndHighlightUnrelated,
		Isolate,
		IsolateInTransparency,
		IsolateInTransparencyHalf,
		HiddenExcept,
		Hide,
		Unhide,
		Require,
		Unrequire,
		// the Navisworks plug-in's names (015)
		ShowOnly = HiddenExcept,
		ShowExceptThis = Hide,
		IsolateThisOnly = Isolate,
		IsolateIsolatedOnly = 12,
		IsolateClashed = 13,
		IsolateAllModels = 14,
	}
}
