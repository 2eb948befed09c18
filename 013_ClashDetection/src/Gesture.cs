/*
 * Base state machine for touch gestures. The public Touches* methods keep activeTouches up to date
 * and then call protected virtual hooks, which by default move the state to Began, Changed, Ended
 * or Cancelled; subclasses override the hooks to decide transitions themselves. Every accepted
 * state change goes through the State setter, which records PreviousState, runs the matching on*
 * hook and only then raises StateChanged, so listeners are notified after the hook has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GestureStateChangeEventArgs : EventArgs {
	public Gesture.GestureState PreviousState;
	public Gesture.GestureState State;
	/// <summary>
	/// Initializes a new instance of the <see cref="GestureStateChangeEventArgs"/> class.
	/// </summary>
	/// <param name="state">State.</param>
	/// <param name="previousState">Previous state.</param>
	public GestureStateChangeEventArgs(Gesture.GestureState state, Gesture.GestureState previousState) {
		State = state;
		PreviousState = previousState;
	}
}

public class Gesture : MonoBehaviour {


	public enum GestureState
	{
		Possible,
		Began,
		Changed,
		Ended,//No restart
		Cancelled,
		Failed,//No restart
		/// <summary>
		/// Recognized shares Ended's value, so the setter's Ended case also covers Recognized.
		/// </summary>
		Recognized = Ended,
	}

	private EventHandler<GestureStateChangeEventArgs> stateChangedInvoker;



	public event EventHandler<GestureStateChangeEventArgs> StateChanged
	{
		add {
			stateChangedInvoker += value;
		}
		remove {
			stateChangedInvoker -= value;
		}
	}

	public int executionID = 0;

	private GestureState state;

	public GestureState State
	{
		get {
			return state;
		}
		private set {
			PreviousState = state;
			state = value;
			switch(value)
			{
			case GestureState.Possible:
				onPossible();
				break;
			case GestureState.Began:
				onBegan();
				break;
			case GestureState.Changed:
				onChanged();
				break;
			case GestureState.Ended:
				onRecognized();
				break;
			case GestureState.Failed:
				onFailed();
				break;
			case GestureState.Cancelled:
				onCancelled();
				break;
			}
			
			if (stateChangedInvoker != null)
				stateChangedInvoker(this, new GestureStateChangeEventArgs(state, PreviousState));
		}
	}

	public GestureState PreviousState { get; private set; }

	public List<TouchInput.Touch> activeTouches = new List<TouchInput.Touch>();

	public List<TouchInput.Touch> ActiveTouchesCopy
	{
		get {
			// Returns a fresh list on each read, so callers may change it without affecting
			// activeTouches.
			return new List<TouchInput.Touch>(activeTouches);
		}
	}

	#region Public methods
	public virtual bool IsRecognized(IList<TouchInput.Touch> touches)
	{
		return false;
	}
	#endregion

	public void SetState(GestureState value)
	{
		setState(value);
	}

	public void Reset()
	{
		activeTouches.Clear();
		reset();
	}

	public void TouchesBegan(IList<TouchInput.Touch> touches)
	{
		activeTouches.AddRange(touches);
		touchesBegan(touches);
	}

	public void TouchesMoved(IList<TouchInput.Touch> touches)
	{
		// Moves that arrive while idle or after the gesture ended go through TouchesBegan first,
		// so the touches are added and touchesBegan runs before touchesMoved.
		if (State == GestureState.Possible || State == GestureState.Ended)
		{
			//Тачи приехавшие после Recognized обрабатываются как новый жест
			TouchesBegan(touches);
		}
		touchesMoved(touches);
	}

	public void TouchesEnded(IList<TouchInput.Touch> touches)
	{
		// Drops each active touch that the ended list reports as contained, using the list's
		// Contains.
		activeTouches.RemoveAll(touches.Contains);
		touchesEnded(touches);
	}

	public void TouchesCancelled(IList<TouchInput.Touch> touches)
	{
		activeTouches.RemoveAll(touches.Contains);
		touchesCancelled(touches);
	}

	#region Methods for subclasses

	protected void setState(GestureState value)
	{
		// Repeats of the current state are dropped, except Changed: Began to Began raises nothing,
		// while Changed to Changed fires the hook and StateChanged again, so each move is
		// reported.
		if (value == state && state != Gesture.GestureState.Changed)
			return;
		State = value;
	}

	protected virtual void touchesBegan(IList<TouchInput.Touch> touches)
	{
		SetState(GestureState.Began);
	}

	protected virtual void touchesMoved(IList<TouchInput.Touch> touches)
	{
		SetState(GestureState.Changed);
	}

	protected virtual void touchesEnded(IList<TouchInput.Touch> touches)
	{
		SetState(GestureState.Ended);
	}

	protected virtual void touchesCancelled(IList<TouchInput.Touch> touches)
	{
		SetState(GestureState.Cancelled);
	}

	#endregion

	#region Overridden

	protected virtual void reset()
	{

	}

	protected virtual void onPossible() { }


	protected virtual void onBegan() { }

	protected virtual void onChanged() { }

	protected virtual void onRecognized() { }

	protected virtual void onFailed() { }

	protected virtual void onCancelled() { }

	#endregion
}
