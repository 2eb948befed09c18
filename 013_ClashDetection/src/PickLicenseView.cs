/*
 * Renders one license entry: it shows the name, shows a warning when the license's authorization
 * is not valid, and reflects selection through the interactive area's state. It exposes that
 * area's pointer clicks as its own event.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PickLicenseView : MonoBehaviour, IView5
{
	[SerializeField] RectTransform rect;
	[SerializeField] MultistateArea5 interactiveArea;
	
	[Space]
	[SerializeField] Text titleElement;
	[SerializeField] Text warningElement;
	
	/// <summary>
	/// Forwards subscriptions directly to the interactive area, so ResetEvents also clears handlers
	/// added through this event.
	/// </summary>
	public event Action<PointerEventData> OnPointerClickWasOccurred 
	{
		add { interactiveArea.Area.onPointerClickWasOccurred += value; }
		remove { interactiveArea.Area.onPointerClickWasOccurred -= value; }
	}
	
	public bool reparentOnRecycle
	{
		get { return true; }
	}

	public void ResetEvents()
	{
		interactiveArea.Area.ResetEvents();
	}

	public void Repaint(float y)
	{
		// Lays entries out downward, with y measured from the top of the content.
		rect.anchoredPosition = new Vector2(0, -y);
	}

	public void Refresh(vim.UserInfo.License license, bool selected)
	{
		gameObject.name = $"license: {license.name}, region: {license.region}, id: {license.id}";
		
		titleElement.text = license.name;

		var warningActive = !license.isValidAuth;
		warningElement.gameObject.SetActive( warningActive );
		
		// State 1 is selected and state 0 is unselected.
		interactiveArea.State = selected ? 1 : 0;
	}
}
