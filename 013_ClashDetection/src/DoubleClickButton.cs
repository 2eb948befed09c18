/*
 * Turns a Button's clicks into single and double clicks, and separately forwards raw pointer
 * clicks for listeners that need PointerEventData.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public sealed class DoubleClickButton : MonoBehaviour, IPointerClickHandler
{
	public event Action<PointerEventData> OnPointerClickWasOccurred;

	[NonSerialized, HideInInspector] public Button button;

	private DateTime lastClick;
	private int lastClickFrameCount;
	private float delta = 0.35f;

	[HideInInspector] public Button.ButtonClickedEvent onClick;
	[HideInInspector] public Button.ButtonClickedEvent onDoubleClick;


	void Awake ()
	{
		button = GetComponent <Button>();
		// Hook into the Button's OnClick event
		button.onClick.AddListener(ClickHandler);
	}


	/// <summary>
	/// A click counts as double when less than 0.35 s or fewer than two frames have passed since
	/// the last single click. For example, clicks at 10.0 s and 10.2 s give a click and then a
	/// double click. Only single clicks update the stored time and frame, so a third quick click is
	/// still timed from the first.
	/// </summary>
	private void ClickHandler ()
	{
		double deltaClick = ( DateTime.Now - lastClick ).TotalSeconds;
		var frameDelta = Time.frameCount - lastClickFrameCount;
		if (deltaClick < delta || frameDelta < 2) {
			// Double click
			if (onDoubleClick != null)
			{
				onDoubleClick.Invoke();
			}
		}
		else
		{
			// Click
			if (onClick != null)
			{
				onClick.Invoke();
			}
			lastClick = DateTime.Now;
			lastClickFrameCount = Time.frameCount;
		}
	}


	public void OnPointerClick (PointerEventData eventData)
	{
		if (OnPointerClickWasOccurred != null)
		{
			OnPointerClickWasOccurred.Invoke(eventData);
		}
	}
}
