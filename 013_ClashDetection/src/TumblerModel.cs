/*
 * Holds a list of values and a selected index. SetSelectedIndex raises both change events, while
 * SetSelectedValue raises only SelectedIndexChanged. Refresh swaps in a new list and index without
 * raising anything.
 */
using System.Collections.Generic;
using System;

public class TumblerModel<T> : ITumblerValueAccessor<T>, ITumblerIndexAccessor
{
	private List<T> values = new List<T>();

	public T CurrentSelectedValue
	{
		get
		{
			// An out-of-range index, including the -1 left by Clear, gives default(T).
			if (CurrentSelectedIndex < 0 || CurrentSelectedIndex >= values.Count)
				return default(T);
			return values[CurrentSelectedIndex];
		}
	}

	public event Action<T> SelectedValueChanged;
	public event Action SelectedIndexChanged;

	public int CurrentSelectedIndex { get; private set; }

	/// <summary>
	/// The old list is emptied first, then the caller's list is adopted by reference, not copied.
	/// </summary>
	public void Refresh(List<T> values, int index)
	{
		Clear();
		CurrentSelectedIndex = index;
		this.values = values;
	}

	public void SetSelectedIndex(int index)
	{
		if (CurrentSelectedIndex != index)
		{
			CurrentSelectedIndex = index;
			SelectedIndexChanged?.Invoke();
			SelectedValueChanged?.Invoke(values[CurrentSelectedIndex]);
		}
	}

	/// <summary>
	/// A value missing from the list (IndexOf gives -1) is ignored. Only SelectedIndexChanged fires
	/// here, so value listeners are not told about changes made in code.
	/// </summary>
	public void SetSelectedValue(T value)
	{
		var index = values.IndexOf(value);
		if (index >= 0 && CurrentSelectedIndex != index)
		{
			CurrentSelectedIndex = index;
			SelectedIndexChanged?.Invoke();
		}
	}

	public void Clear()
	{
		values.Clear();
		CurrentSelectedIndex = -1;
	}
}
