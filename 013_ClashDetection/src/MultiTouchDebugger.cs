/*
 * Debug overlay that draws TouchTexture and the finger id at each tracked touch. It listens to the
 * multi-touch controller's began, moved and ended events and keeps the latest touch per finger id
 * in dummies: began adds or replaces, moved updates only known fingers, and ended removes them.
 * The handlers do nothing while the component is disabled, and the subscriptions are removed in
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(TouchController))]
public class MultiTouchDebugger : MonoBehaviour
{
	public Texture2D TouchTexture;

	public Color FontColor;

	MultiTouchController touchController;
	Dictionary<int, TouchInput.Touch> dummies = new Dictionary<int, TouchInput.Touch>();


	void Awake()
	{

		touchController = GetComponent<MultiTouchController>();

		touchController.TouchesBegan += OnTouchesBegan;
		touchController.TouchesMoved += OnTouchesMoved;
		touchController.TouchesEnded += OnTouchesEnded;
		
	}

	void OnDestroy()
	{
		if (touchController != null)
		{
			touchController.TouchesBegan -= OnTouchesBegan;
			touchController.TouchesMoved -= OnTouchesMoved;
			touchController.TouchesEnded -= OnTouchesEnded;
		}
	}

	void OnGUI()
	{
		if (TouchTexture == null)
		{
			return;
		}
		GUI.color = FontColor;
		foreach (var dummy in dummies)
		{
			var _x = dummy.Value.Position.x;
			var _y = dummy.Value.Position.y;
			
			// Centres the texture on the touch, with the label to its right and 9 pixels up.
			GUI.DrawTexture(new Rect(_x - TouchTexture.width / 2, _y - TouchTexture.height / 2, TouchTexture.width, TouchTexture.height),  TouchTexture, ScaleMode.ScaleToFit);
			GUI.Label(new Rect(_x + TouchTexture.width, _y - 9, 60, 25), dummy.Value.fingerId.ToString());
		}
	}

	void updateDummy(TouchInput.Touch dummy)
	{
		dummies[dummy.fingerId] = dummy;
	}

	void OnTouchesBegan(object sender, MultiTouchEventArgs e)
	{
		if (!enabled)
			return;
		foreach(var touch in e.TouchPoints)
		{
			TouchInput.Touch dummy;
			if(!dummies.TryGetValue(touch.fingerId, out dummy))
			{
				dummies.Add(touch.fingerId, touch);
			}
			else
			{
				updateDummy(touch);
			}
		}
	}

	void OnTouchesMoved(object sender, MultiTouchEventArgs e)
	{
		if (!enabled)
			return;
		foreach(var touch in e.TouchPoints)
		{
			
			TouchInput.Touch dummy;
			if(!dummies.TryGetValue(touch.fingerId, out dummy))
			{
				// An unknown finger ends the handler, so later touches in the same batch are not
				// updated.
				return;
			}
			updateDummy(touch);
		}
	}

	void OnTouchesEnded(object sender, MultiTouchEventArgs e)
	{
		if (!enabled)
			return;
		foreach(var touch in e.TouchPoints)
		{
			TouchInput.Touch dummy;
			if(!dummies.TryGetValue(touch.fingerId, out dummy))
			{
				// Likewise, the first unknown finger leaves the rest of the batch in dummies.
				return;
			}
			dummies.Remove(touch.fingerId);
		}
	}
}
