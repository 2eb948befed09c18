// Stand-in for the iTween Unity asset (tweening by hashtable arguments): ValueTo runs a value from "from" to "to"
// over "time" seconds and sends the onstart, onupdate and oncomplete messages to the target by name.
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Each ValueTo adds one iTween component that eases from "from" to "to" and sends its messages to
/// its own GameObject; unlike iTween, this stub ignores "delay", "onupdatetarget" and
/// "oncompletetarget", and defaults to easeInOutQuad rather than easeOutExpo.
/// </summary>
public class iTween : MonoBehaviour
{
	public enum EaseType
	{
		linear,
		easeInOutQuad,
	}

	public enum LoopType
	{
		none,
		loop,
	}

	Hashtable args;
	object from;
	object to;
	float time;
	float elapsed;
	bool ignoreTimeScale;
	bool started;
	EaseType easeType;
	LoopType loopType;

	/// <summary>Builds the argument table from name/value pairs; names are case-insensitive.</summary>
	public static Hashtable Hash(params object[] args)
	{
		var table = new Hashtable(args.Length / 2);
		for (int i = 0; i + 1 < args.Length; i += 2)
			table[((string)args[i]).ToLowerInvariant()] = args[i + 1];
		return table;
	}

	public static void ValueTo(GameObject target, Hashtable args)
	{
		var tween = target.AddComponent<iTween>();
		tween.args = args;
		tween.from = args["from"];
		tween.to = args["to"];
		tween.time = args.ContainsKey("time") ? Convert.ToSingle(args["time"]) : 1f;
		tween.ignoreTimeScale = args.ContainsKey("ignoretimescale") && (bool)args["ignoretimescale"];
		tween.easeType = args.ContainsKey("easetype") ? (EaseType)args["easetype"] : EaseType.easeInOutQuad;
		tween.loopType = args.ContainsKey("looptype") ? (LoopType)args["looptype"] : LoopType.none;
	}

	/// <summary>Stops every tween running on the target, without completion messages.</summary>
	public static void Stop(GameObject target)
	{
		foreach (var tween in target.GetComponents<iTween>())
			Destroy(tween);
	}

	void send(string key, object value)
	{
		var method = args[key] as string;
		if (!string.IsNullOrEmpty(method))
			gameObject.SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
	}

	void Update()
	{
		if (!started)
		{
			started = true;
			send("onstart", null);
		}
		elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
		float t = time > 0f ? Mathf.Clamp01(elapsed / time) : 1f;
		send("onupdate", interpolate(ease(t)));
		if (t < 1f)
			return;
		send("oncomplete", null);
		if (loopType == LoopType.loop)
			elapsed = 0f;
		else
			Destroy(this);
	}

	float ease(float t)
	{
		if (easeType == EaseType.linear)
			return t;
		return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
	}

	object interpolate(float t)
	{
		if (from is float)
			return Mathf.LerpUnclamped((float)from, (float)to, t);
		if (from is Vector2)
			return Vector2.LerpUnclamped((Vector2)from, (Vector2)to, t);
		if (from is Vector3)
			return Vector3.LerpUnclamped((Vector3)from, (Vector3)to, t);
		if (from is Color)
			return Color.LerpUnclamped((Color)from, (Color)to, t);
		if (from is Rect)
		{
			Rect a = (Rect)from, b = (Rect)to;
			return new Rect(Mathf.LerpUnclamped(a.x, b.x, t), Mathf.LerpUnclamped(a.y, b.y, t), Mathf.LerpUnclamped(a.width, b.width, t), Mathf.LerpUnclamped(a.height, b.height, t));
		}
		return t < 1f ? from : to;
	}
}
