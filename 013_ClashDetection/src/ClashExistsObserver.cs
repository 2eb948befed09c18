/*
 * Mirrors ClashOperation.Exists as an evented bool: it reads the value on construction, rereads it
 * on each ClashOperation change, and raises OnChanged only when the value flips.
 */
using System;
using aux;

public class ClashExistsObserver
	: IGetEventedProperty<bool>
{
	public ClashExistsObserver() {
		LSingleton<ClashOperation>.Instance.OnChanged += HandleOnChanged;
		Refresh();
	}
	
	public event Action<bool> OnChanged;
	
	public bool Value { get; private set; }
	
	private void HandleOnChanged() {
		Refresh();
	}
	
	private void Refresh() {
		var oldValue = Value;
		Value = LSingleton<ClashOperation>.Instance.Exists;
		
		if (oldValue != Value) {
			OnChanged?.Invoke(Value);
		}
	}
}
