/*
 * On each Changed state of the PanGesture on this object, moves the AdvancedCamera against the pan
 * along the camera's up and right axes; a delta of (10,0) with sensivity 10 moves it 1 unit
 * opposite camera right.
 */
using UnityEngine;
using aux;

public class PanGestureHandler : MonoBehaviour
{
	public float sensivity = 10f;

	void Start()
	{
		GetComponent<PanGesture>().StateChanged += OnStateChanged;
	}

	void Update()
	{

	}

	private void OnStateChanged(object sender, GestureStateChangeEventArgs e)
	{
		var panGesture = sender as PanGesture;
		var state = e.State;
		switch(state)
		{
		case Gesture.GestureState.Began:
		{
			
			break;
		}
		case Gesture.GestureState.Changed:
		{
			Vector2 delta = -panGesture.CenterDelta;
			var forward = (delta.y * UnityHelpers.CameraTransform.up) + (delta.x * UnityHelpers.CameraTransform.right);
			forward *= this.sensivity / 100;
			Singleton<AdvancedCamera>.Instance.Move(forward);
			break;
		}
			}
	}
}
