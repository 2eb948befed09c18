/*
 * View for a picker's section header: it holds the serialized row height and sets the title
 * label's text.
 */
using aux;
using ui;
using ui.common;
using ui6;
using UnityEngine;

public class SortingOptionsPickerHeader : BaseViewIGUI
{
	[SerializeField] public float height;

	[SerializeField] private Element titleLabel;

	public void SetCaption(string caption) =>
		titleLabel.Title = caption;
}
