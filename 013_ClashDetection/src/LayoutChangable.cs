/*
 * Holds an integer layout value; a change marks layout dirty, and Update applies UpdateLayout
 * once, only while the transform is visible, so changes made while hidden wait.
 */
using UnityEngine;

abstract class LayoutChangable : MonoBehaviour
{
	protected int _value = 0;

	bool _doesNeedUpdateLayout;

	public int Value
	{
		get
		{
			return _value;
		}

		set
		{
			if (_value == value)
			{
				return;
			}

			_value = value;
			FireNeedUpdateLayout();
		}
	}

	protected abstract void UpdateLayout();

	void Update()
	{
		if (!UIHelper.IsVisible(transform))
		{
			return;
		}

		if (!_doesNeedUpdateLayout)
		{
			return;
		}

		UpdateLayout();
		_doesNeedUpdateLayout = false;
	}

	void FireNeedUpdateLayout()
	{
		_doesNeedUpdateLayout = true;
	}
}
