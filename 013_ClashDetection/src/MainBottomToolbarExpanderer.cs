/*
 * Computes the bottom toolbar height, 33, or 46 when the platform flag or inspector override adds
 * the 13-pixel gap. It pushes the height into every LayoutChangable found at Start; OnValidate
 * repeats the push and raises OnValidateWasFired.
 */
using UnityEngine;

public sealed class MainBottomToolbarExpanderer : MonoBehaviour
{
	[SerializeField]
	bool isTallToolbarForciblyEnabled;

	public static MainBottomToolbarExpanderer Instance
	{
		get
		{
			return aux.Singleton<MainBottomToolbarExpanderer>.Instance;
		}
	}

	public event System.Action OnValidateWasFired;
	const int iPadPro11BottomGap = 13;

	LayoutChangable[] expandableElements;

	public int BottomToolbarHeight
	{
		get
		{
			return 33 + BottomiPadOffsetHeight;
		}
	}

	public int BottomiPadOffsetHeight
	{
		get
		{
			if (!aux.PlatformHelper.IsBotomBarExtended && !isTallToolbarForciblyEnabled)
			{
				return 0;
			}

			return iPadPro11BottomGap;
		}
	}

	void Start()
	{
		expandableElements = FindObjectsOfType<LayoutChangable>();
		UpdateLayout();
	}

	void UpdateLayout()
	{
		// Null before Start, so earlier OnValidate calls do nothing.
		if (expandableElements != null)
		{
			foreach (var element in expandableElements)
			{
				element.Value = BottomToolbarHeight;
			}
		}
	}

	void OnValidate()
	{
		UpdateLayout();
		OnValidateWasFired?.Invoke();
	}
}
