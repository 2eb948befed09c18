/*
 * Records touch events into per-finger sequences while enabled. A Began touch opens a sequence for
 * its finger unless one is already open, other non-final phases append to the open sequence, and
 * Ended or Canceled appends the last touch and closes it. Closed sequences stay in sequences until
 * ClearData, and exceptions from the handling are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TouchListener : MonoBehaviour
{
	public string dataPath = string.Empty;
	public Color[] fingerColors;
	public bool drawTouches;

	/// <summary>
	/// Open sequences by finger id; each list here is also held in sequences, so appends show up in
	/// both.
	/// </summary>
	IDictionary<int, IList<TouchInput.Touch>> currentSequences = new Dictionary<int, IList<TouchInput.Touch>> (LitJson.IntComparer.Instance);
	IList<IList<TouchInput.Touch>> sequences = new List<IList<TouchInput.Touch>> ();



	public void OnEnable()
	{
		Events.Subscribe<TouchEvent>(OnTouch);
	}

	public void OnDisable()
	{
		Events.Unsubscribe<TouchEvent>(OnTouch);
	}

	void OnTouch(TouchEvent e)
	{
		TouchInput.Touch touch = e.touch;
		try
		{
			if(touch.phase == TouchPhase.Began)
			{
				NewSequence(touch);
			}
			else if(touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
			{
				EndSequence(touch);
			}
			else
			{
				UpdateSequence(touch);
			}
		}
		catch(Exception ex)
		{
			DebugConsole.Log("{0}",ex);
		}
	}

	void NewSequence(TouchInput.Touch touch)
	{
		if(currentSequences.ContainsKey(touch.fingerId))
			return;
		IList<TouchInput.Touch> sequence = new List<TouchInput.Touch>();
		sequence.Add(touch);
		currentSequences.Add(touch.fingerId,sequence);
		sequences.Add(sequence);
	}

	void EndSequence(TouchInput.Touch touch)
	{
		IList<TouchInput.Touch> sequence = null;
		if(currentSequences.TryGetValue(touch.fingerId,out sequence))
		{
			sequence.Add(touch);
			currentSequences.Remove(touch.fingerId);
		}
	}

	void UpdateSequence(TouchInput.Touch touch)
	{
		IList<TouchInput.Touch> sequence = null;
		if(currentSequences.TryGetValue(touch.fingerId,out sequence))
		{
			sequence.Add(touch);
		}
	}

	public void ClearData()
	{
		sequences.Clear();
		currentSequences.Clear();
	}


}
