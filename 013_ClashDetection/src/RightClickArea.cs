/*
 * Raises onRightClick when a UI pointer click on this object comes from the right mouse button;
 * left and middle clicks are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class RightClickArea : MonoBehaviour, IPointerClickHandler
{
	public event Action onRightClick;

	public void OnPointerClick(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Right)
		{
			this.onRightClick?.Invoke();
		}
	}
}
