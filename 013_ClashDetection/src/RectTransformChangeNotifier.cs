/*
 * Raises OnDimensionsChanged whenever its RectTransform resizes; CollectionController re-clamps
 * its scroll offset on it.
 */
using System;
using UnityEngine.EventSystems;

public sealed class RectTransformChangeNotifier : UIBehaviour 
{
	public event Action OnDimensionsChanged;

	protected override void OnRectTransformDimensionsChange()
	{
		OnDimensionsChanged?.Invoke();
	}
}
