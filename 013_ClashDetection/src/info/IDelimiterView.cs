/*
 * Delimiter view prefab giving two heights and a refresh by text, label visibility and height.
 */
using ui6;

namespace info
{
	public interface IDelimiterView : IViewPrefab
	{
		float HeightWithText { get; }
		float HeightWithoutText { get; }
		void Refresh(string text, bool labelVisible, float height);
	}
}
