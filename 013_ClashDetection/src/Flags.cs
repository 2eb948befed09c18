/*
 * Keeps a list of boolean flags and reduces them to one combined Value, with each subclass
 * choosing the rule: all true, any true, or all false. Set compares Value before and after writing
 * a flag and raises OnChanged only when the combined result flips.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;


public abstract class Flags : IGetEventedProperty<bool>, IHasValue<bool>
{
	public event Action<bool> OnChanged;

	protected List<bool> flags;

	public Flags(int count)
	{
		flags = new List<bool>(count);
		for (int i = 0; i < count; i++)
		{
			flags.Add(false);
		}
	}

	public Flags(params bool[] list)
	{
		flags = new List<bool>(list);
	}

	public void Set(int flagIndex, bool flag, bool silent = false)
	{
		// An out-of-range index is logged and ignored, so the flags and listeners are left
		// untouched.
		if (flagIndex < 0 || flagIndex >= flags.Count)
		{
			Debug.LogError("flag out of range " + flagIndex + " " + flags.Count);
				return;
		}

		// Value is read before the write so that changing one flag without changing the combined
		// result raises no event. For example, in FlagsAnyTrue, setting a second flag true while
		// one is already true leaves Value true and stays silent.
		var current = Value;
		flags[flagIndex] = flag;

		var newValue = Value;

		if (!silent && current != newValue && OnChanged != null)
			OnChanged(newValue);
	}

	public bool Get(int flagNum)
	{
	    if (flagNum >= 0 && flagNum < flags.Count)
	        return flags[flagNum];

	    Debug.LogError("flag out of range " + flagNum + " " + flags.Count);

	    return false;
	}


	public abstract bool Value
	{
		get;
	}
}

public class FlagsAllTrue : Flags
{
	public FlagsAllTrue(int count) : base(count) {}
	public FlagsAllTrue(params bool[] list) : base(list) {}
	public override bool Value
	{
		get
		{
			for (int i = 0; i < flags.Count; i++)
			{
				if (!flags[i])
					return false;
			}
			// With zero flags, the loop never runs and the result is true.
			return true;
		}
	}
}

public class FlagsAnyTrue : Flags
{
	public FlagsAnyTrue(int count) : base(count) {}
	public FlagsAnyTrue(params bool[] list) : base(list) {}
	public override bool Value
	{
		get
		{
			for (int i = 0; i < flags.Count; i++)
			{
				if (flags[i])
					return true;
			}
			return false;
		}
	}
}

public class FlagsAllFalse : Flags
{
	public FlagsAllFalse(int count) : base(count) {}
	public FlagsAllFalse(params bool[] list) : base(list) {}
	public override bool Value
	{
		get
		{
			for (int i = 0; i < flags.Count; i++)
			{
				if (flags[i])
					return false;
			}
			return true;
		}
	}
}
