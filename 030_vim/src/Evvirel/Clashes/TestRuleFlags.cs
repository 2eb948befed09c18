// New in the build: written from its callers (013 SceneBuilder.ClashesPairRules and TreeModelScene.RunClashesTestAsync).
using System;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Options of a clash test beside its test type.
	/// </summary>
	[Flags]
	public enum TestRuleFlags
	{
		None = 0,
		/// <summary>RequireNumObjects of the rule counts only when this is set.</summary>
		RequireNumObjects = 1,
		/// <summary>Keep only the best match of a pair (the max-distance mode).</summary>
		BestMatchOnly = 2,
	}
}
