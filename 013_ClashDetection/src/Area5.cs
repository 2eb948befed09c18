/*
 * Republishes the Selectable pointer callbacks as C# events, and each handler drops the event
 * while the component is inactive or not interactable. Clicks go through Press, which raises
 * either a single-click event or a double-click event depending on the time since the last
 * recorded click and on which button was used. Subscribers attach to the events, and ResetEvents
 * detaches them all at once.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Area5 : Selectable, IPointerClickHandler
{
	/// <summary>
	/// Seconds between clicks, measured with unscaled time so that a time scale of zero does not
	/// change how double clicks are detected.
	/// </summary>
	private const	float	doubleclickThreshold	=	0.3f;
	private			float	lastClickTime;
	private			PointerEventData.InputButton	lastClickButton;
					
	public event System.Action<PointerEventData>	onPointerDownWasOccurred;
	public event System.Action<PointerEventData>	onPointerUpWasOccurred;
	
	public event System.Action<PointerEventData>	onPointerClickWasOccurred;
	public event System.Action<PointerEventData>	onPointerDoubleClickWasOccurred;

	public event System.Action<PointerEventData>	onPointerEnterWasOccurred;
	public event System.Action<PointerEventData>	onPointerExitWasOccurred;

	private void Press(PointerEventData eventData)
	{
		// Only a single click records its time and button, so a double click does not restart the
		// window. For example, clicks at 10.0, 10.2 and 10.25 give one click and two double
		// clicks, because each later click is within 0.3 of 10.0. A different button inside the
		// window raises nothing.
		if(UnityEngine.Time.unscaledTime - lastClickTime < doubleclickThreshold)
		{
			if(lastClickButton != eventData.button)
				return;

			onPointerDoubleClickWasOccurred?.Invoke(eventData);
		}
		else
		{
			onPointerClickWasOccurred?.Invoke(eventData);
			lastClickTime = UnityEngine.Time.unscaledTime;
			lastClickButton = eventData.button;
		}
	}

	/// <summary>
	/// Raises only the single-click event, with null event data, so subscribers must accept null.
	/// It does not touch the double-click timing.
	/// </summary>
	public void FireOnClick()
	{
		onPointerClickWasOccurred?.Invoke(null);
	}

	protected Area5()
	{
	}

	/// <summary>
	/// Sets all six events to null. Virtual so that subclasses can clear their own events as well.
	/// </summary>
	public virtual void ResetEvents()
	{
		onPointerEnterWasOccurred				=	null;
		onPointerExitWasOccurred				=	null;

		onPointerClickWasOccurred				=	null;
		onPointerDoubleClickWasOccurred			=	null;
		
		onPointerDownWasOccurred				=	null;
		onPointerUpWasOccurred					=	null;
	}
	
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if(!IsActive() || !IsInteractable())
            return;

		Press(eventData);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        if(!IsActive() || !IsInteractable())
            return;

		base.OnPointerUp(eventData);
		
		onPointerUpWasOccurred?.Invoke(eventData);
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        if(!IsActive() || !IsInteractable())
            return;

        base.OnPointerDown(eventData);
		
		onPointerDownWasOccurred?.Invoke(eventData);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        if(!IsActive() || !IsInteractable())
            return;

		base.OnPointerEnter(eventData);

		onPointerEnterWasOccurred?.Invoke(eventData);
    }
	
    public override void OnPointerExit(PointerEventData eventData)
    {
        if(!IsActive() || !IsInteractable())
            return;

		base.OnPointerExit(eventData);

		onPointerExitWasOccurred?.Invoke(eventData);
    }
}
