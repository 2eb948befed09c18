/*
 * Binds one selected value to a Tumbler view. CurrentSelectedValue is kept even while no view
 * exists. When the view subscribes, the options are loaded with that value's index preselected.
 * User changes are forwarded through OnSelectedValueChanged only when the comparer says the value
 * differs.
 */
using System;
using System.Collections.Generic;
using ui6;

public class TumblerPresenter<T> : CustomHeightPresenter<TumblerPrefab>
{
	public T CurrentSelectedValue { get; private set; }
	public event Action<T> OnSelectedValueChanged;

	private List<Tumbler.RefreshData<T>> options;
	private ITumblerValueAccessor<T> valueAccessor;
	private IEqualityComparer<T> equalityComparer;
	
	public TumblerPresenter(TumblerPrefab prefab, List<Tumbler.RefreshData<T>> options, IEqualityComparer<T> equalityComparer = null)
		: base(prefab, prefab.tumbler.height)
	{
		// Without a comparer, EqualityComparer<T>.Default is used.
		this.equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
		this.options = options;
	}

	public void SetSelectedValue(T value)
	{
		CurrentSelectedValue = value;
		if (IsViewExist)
		{
			// Matching with the comparer gives the option's own instance, which the model's
			// IndexOf (default equality) can then find. A value that is not among the options is
			// passed as is.
			var index = options?.FindIndex(x => equalityComparer.Equals(x.value, value)) ?? -1;
			valueAccessor?.SetSelectedValue(index >= 0 ? options[index].value : value);
		}
	}

	protected override void RefreshView()
	{
		SetSelectedValue(CurrentSelectedValue);
	}

	protected override void SubscribeForView()
	{
		// A value that is not among the options gives -1, so no toggle starts out on.
		var index = options?.FindIndex(x => equalityComparer.Equals(x.value, CurrentSelectedValue)) ?? -1;
		valueAccessor = View.tumbler.Load(options, index);
		if (valueAccessor != null)
			valueAccessor.SelectedValueChanged += OnValueChanged;
	}

	protected override void UnsubscribeFromView()
	{
		if (valueAccessor != null)
			valueAccessor.SelectedValueChanged -= OnValueChanged;
		valueAccessor = null;

		View.tumbler.Clear();
	}

	/// <summary>
	/// This guard stops an echo: a model change equal to the stored value does not raise the event
	/// again.
	/// </summary>
	private void OnValueChanged(T value)
	{
		if (!equalityComparer.Equals(value, CurrentSelectedValue))
		{
			CurrentSelectedValue = value;
			OnSelectedValueChanged?.Invoke(value);
		}
	}
}
