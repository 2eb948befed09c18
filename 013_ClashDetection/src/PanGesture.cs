/*
 * Two-finger pan: while exactly two touches are active, each move computes CenterDelta, the
 * distance the midpoint of the two fingers travelled since their previous positions. A large
 * enough delta advances the state from Possible to Began, or keeps reporting Changed. Ending any
 * touch returns the gesture to Possible, and a cancel changes nothing.
 */
using System.Collections.Generic;

using UnityEngine;

public class PanGesture : Gesture
{
	public Vector2 CenterDelta { get; private set; }

	[SerializeField]
	private float distanceBeetwinFingers = 1.5f;

	bool GotEnoughTouchPoints()
	{
		return activeTouches.Count == 2;
	}

	public override bool IsRecognized(IList<TouchInput.Touch> touches)
	{
		if (touches.Count != 2)
			return false;

		// Pixel distance over Screen.dpi gives inches, so at 326 dpi the 1.5 default allows up to
		// 489 pixels between the fingers.
		if ((touches[0].position - touches[1].position).magnitude / Screen.dpi > distanceBeetwinFingers)
			return false;
		return true;
	}

	Vector2 getPointScreenPosition(int index)
	{
		// Clamps the index to 0 or 1, the only slots of a two-touch pan.
		if(index < 0)
		{
			index = 0;
		}
		else if(index > 1)
		{
			index = 1;
		}

		return activeTouches[index].Position;
	}

	Vector2 getPointPreviousScreenPosition(int index)
	{
		if(index < 0)
		{
			index = 0;
		}
		else if(index > 1)
		{
			index = 1;
		}

		return activeTouches[index].PreviousPosition;
	}
	#region Inherited methods
	
	protected override void touchesMoved(IList<TouchInput.Touch> touches)
	{
		if (!GotEnoughTouchPoints())
			return;

		Vector2 first = getPointScreenPosition(0);
		Vector2 second = getPointScreenPosition(1);

		Vector2 previousFirst = getPointPreviousScreenPosition(0);
		Vector2 previousSecond = getPointPreviousScreenPosition(1);

		Vector2 previousCenter = (previousFirst + previousSecond) * 0.5f;
		Vector2 center = (first + second) * 0.5f;

		// E.g. fingers moving from (0,0) and (100,0) to (10,0) and (110,0) give a delta of (10,0).
		CenterDelta = center - previousCenter;

		// Movement of 0.01 pixels or less changes no state.
		if (Mathf.Abs(CenterDelta.magnitude) > 0.01)
		{

			switch(State)
			{
			case GestureState.Possible:
			{

				SetState(GestureState.Began);
				break;
			}
			case GestureState.Began:
			case GestureState.Changed:
				{
				SetState(GestureState.Changed);
				break;
				}
			}
		}
	}

	protected override void touchesEnded(IList<TouchInput.Touch> touches)
	{

		SetState(GestureState.Possible);
	}


	

	protected override void touchesBegan(IList<TouchInput.Touch> touches)
	{

		SetState(GestureState.Began);
	}

	protected override void touchesCancelled(IList<TouchInput.Touch> touches)
	{
	}

	protected override void reset()
	{
	}

	protected override void onPossible()
	{
	}

	protected override void onBegan()
	{
		if (!IsRecognized(activeTouches))
			return;

		if(State == GestureState.Possible)
			SetState(GestureState.Began);
	}

	protected override void onChanged()
	{
	}

	protected override void onRecognized()
	{
	}

	protected override void onFailed()
	{
	}

	protected override void onCancelled()
	{
	}

	#endregion
}
