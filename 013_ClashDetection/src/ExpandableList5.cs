/*
 * Drop-down list: the expand button and every element button toggle the container's visibility,
 * and an optional ExternalClick5 toggles it when the user clicks elsewhere. Elements are
 * reparented into the container.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExpandableList5 : MonoBehaviour
{
	[SerializeField] private Button expandButton;
	[SerializeField] private GameObject container;
	[SerializeField] private ExternalClick5 containerExternalClick;

	[SerializeField] private List <Button> sceneElements;


	private void Awake ()
	{
		expandButton.onClick.AddListener(Toggle);

		if (containerExternalClick)
		{
			// Registering the expand button as an inside area keeps one click on it from toggling
			// twice, once by the button and once as an external click.
			containerExternalClick.AddArea (expandButton.transform as RectTransform);
			containerExternalClick.OnExternalClick += Toggle;
		}

		foreach (var b in sceneElements)
		{
			Add (b.transform, b);
		}
	}


	public void Add(Transform trans, Button element)
	{
		trans.SetParent(container.transform, false);

		element.onClick.AddListener(Toggle);
	}


	public void Toggle ()
	{
		ToggleVisible (!container.activeSelf);
	}


	public void ToggleVisible (bool visible)
	{
		container.SetActive (visible);
	}


	/// <summary>
	/// Editor-time auto-fill looks for the ExternalClick5 on the container first, then among its
	/// children.
	/// </summary>
	void OnValidate()
	{
		if (containerExternalClick == null && container != null)
		{
			containerExternalClick = container.GetComponent<ExternalClick5>();
		}

		if (containerExternalClick == null && container != null)
		{
			containerExternalClick = container.GetComponentInChildren<ExternalClick5>();
		}
	}
}
