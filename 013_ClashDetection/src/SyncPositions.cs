/*
 * Makes this RectTransform copy the anchored x and/or y of a target each frame, as set by two
 * inspector flags.
 */
using UnityEngine;

public class SyncPositions : MonoBehaviour
{
	[SerializeField]
	private RectTransform target;

	[SerializeField]
	private bool x;

	[SerializeField]
	private bool y;

	private RectTransform rectTransform;

	private void Awake()
	{
		rectTransform = base.transform as RectTransform;
	}

	private void Update()
	{
		if (!(target == null))
		{
			Vector2 anchoredPosition = rectTransform.anchoredPosition;
			if (x)
			{
				anchoredPosition.x = target.anchoredPosition.x;
			}
			if (y)
			{
				anchoredPosition.y = target.anchoredPosition.y;
			}
			// The position is written only when a synced axis really differs, which avoids setting
			// it again every frame.
			if ((x && !Mathf.Approximately(rectTransform.anchoredPosition.x, anchoredPosition.x)) || (y && !Mathf.Approximately(rectTransform.anchoredPosition.y, anchoredPosition.y)))
			{
				rectTransform.anchoredPosition = anchoredPosition;
			}
		}
	}
}
