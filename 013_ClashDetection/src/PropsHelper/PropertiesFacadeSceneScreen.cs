using UnityEngine;

namespace PropsHelper
{
	/// <summary>
	/// Stretches the panel over the whole parent rect after the base setup runs.
	/// </summary>
	public class PropertiesFacadeSceneScreen : PropertiesFacade
	{
		protected override void Awake()
		{
			base.Awake();

			// creating scene UI window:
			{
				var rt = this.transform as RectTransform;

				rt.pivot = new Vector2(0.5f, 0.5f);

				// Full stretch
				rt.anchorMin = Vector2.zero;    // (0, 0)
				rt.anchorMax = Vector2.one;     // (1, 1)

				// No offsets
				rt.offsetMin = Vector2.zero;    // Left / Bottom
				rt.offsetMax = Vector2.zero;    // Right / Top
			}
		}
	}
}
