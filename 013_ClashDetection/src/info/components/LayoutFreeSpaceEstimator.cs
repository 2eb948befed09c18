/*
 * Base for components that turn a row's total width into the width and height left for a label.
 */
using UnityEngine;

namespace info.components
{
	public abstract class LayoutFreeSpaceEstimator : MonoBehaviour
	{
		public abstract Vector2 GetEstimateFreeSpace(float totalAvailableWidth);
	}
}
