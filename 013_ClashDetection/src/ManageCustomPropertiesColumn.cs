/*
 * Holds one resizable table column; its width is stored as the LayoutElement's minWidth, clamped
 * to at least 120 and set from StartWidth in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class ManageCustomPropertiesColumn : MonoBehaviour
{
	[SerializeField] private float StartWidth = 178;
	private float minWidth = 120;

	public RectTransform rightBorder;
	public LayoutElement layoutElement;

	public float Width => layoutElement.minWidth;

	private void Awake()
	{
		SetWidth(StartWidth);
	}

	public void SetWidth(float w)
	{
		layoutElement.minWidth = Mathf.Max(w, minWidth);
	}
}
