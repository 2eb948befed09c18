/*
 * Sets a separator row's label text and visibility and resizes its height element vertically; the
 * two serialized heights are exposed so callers can choose which one to pass to Refresh.
 */
using info;
using UnityEngine;
using ui6;

public class DelimeterView5 : BaseView5, IDelimiterView, IViewPrefab
{
	[SerializeField] RectTransform heightElement  = default;
	[SerializeField] GameObject labelElement = default;
	[SerializeField] ZText label  = default;

	[SerializeField] float heightWithText = default;
	[SerializeField] float heightWithoutText = default;

	public float HeightWithoutText => heightWithoutText;
	public float HeightWithText => heightWithText;

	public void Refresh(string text, bool labelVisible, float height ) {
		label.text = text;
		labelElement.SetActive(labelVisible);
		heightElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
	}
}
