/*
 * Reports whether the clash detection results hold any clash to highlight in 3D. Awake must run to
 * subscribe to selection changes; until Awake or Refresh runs, Value is false, and OnChanged fires
 * only when the value flips.
 */
using System;
using aux;
using ClashDetection.ResultsPanel;
using System.Linq;

public class SelectedClashDetectionClashExistsObserver
	: IGetEventedProperty<bool>
{
	public event Action<bool> OnChanged;

	public bool Value { get; private set; }

	public void Awake() {
		LSingleton<ResultPanelController>.Instance.OnSelectionChanged += HandleOnChanged;
		Refresh();
	}

	private void HandleOnChanged() {
		Refresh();
	}

	public void Refresh() {
		var oldValue = Value;

		var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
		Value = ClashHelper.GetEnumerationOfClashesToHightlightIn3D(clashes).Any();

		if (oldValue != Value) {
			OnChanged?.Invoke(Value);
		}
	}
}
