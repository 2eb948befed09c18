/*
 * Row widget that shows a sheet name, version number and provider icon, sets a line toggle state
 * and a selection background, and re-raises its button clicks as OnClick.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SheerCompareVersioinUI : MonoBehaviour
{
	public event Action OnClick;

	[SerializeField] GameObject container;
	[SerializeField] GameObject background;
	[SerializeField]  ui5.ColorToggle5 lineToggle;
	[SerializeField] Button button;
	[SerializeField] Text nameLabel;
	[SerializeField] Text versionNumberLabel;
	[SerializeField] Image providerImage;

	void Awake()
	{
		// Registered once in Awake; with no subscribers the click is ignored.
		button.onClick.AddListener(() =>
		{
			OnClick?.Invoke();
		});
	}

	public void Init(bool isRed)
	{
		lineToggle.SetState(isRed);
	}

	public void SetVisible(bool visible)
	{
		container.SetActive(visible);
	}

	public void Toggle(bool selected)
	{
		background.SetActive(selected);
	}

	public void SetNameAndVersion(string sheetName, string versionNumber, ICde cde)
	{
		// Null strings are shown as empty text.
		nameLabel.text = sheetName ?? "";
		versionNumberLabel.text = versionNumber ?? "";
		SetProvider(cde);
	}

	/// <summary>
	/// Without a cde the icon override is cleared; a cde without its own sprite gets the default
	/// sprite.
	/// </summary>
	void SetProvider(ICde cde)
	{
		Sprite provider = null;
		if (cde != null)
		{
			provider = cde.GetSprite24() ?? Singleton<SerializedDataHolder>.Instance.defaultCdeSprite24;
		}

		providerImage.overrideSprite = provider;
	}
}
