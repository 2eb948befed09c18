// New in the build: written from its caller (FeaturesHlp, which keeps collision detection opposite to fly mode).

namespace Features
{
	/// <summary>
	/// Whether the camera flies (no gravity, no walking on the ground). Off at start.
	/// </summary>
	public class FlyMode
	{
		public bool Enabled { get; set; }
	}
}

/// <summary>
/// Whether the camera collides with the scene. On at start, as fly mode is off.
/// </summary>
public class CollisionsDetector
{
	public bool Enabled { get; set; } = true;
}
