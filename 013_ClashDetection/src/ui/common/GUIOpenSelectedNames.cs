/*
 * Small counter button: SetState shows it only for a positive count and writes that count into its
 * label, and clicks on its area are re-raised as clickCallback.
 */
namespace ui.common
{
	using System;
	using UnityEngine;
	using iGUI;
	using ui;

	public class GUIOpenSelectedNames : MonoBehaviour
	{
		[SerializeField] Element container;
		[SerializeField] Element area;
		[SerializeField] Element countLbl;

		public event Action clickCallback;

		void Awake()
		{
			area.clickCallback += Area_clickCallback;
		}

		void Area_clickCallback()
		{
			clickCallback?.Invoke();
		}

		public void SetState(int count)
		{
			// Zero or a negative count hides the button, but the label below is still updated.
			container.setEnabled(count > 0);
			countLbl.label.text = count.ToString();
		}

		public void SetY(float y)
		{
			container.setY(y);
		}
	}
}
