/*
 * Two stamp modes implement IStampMode3D with no behaviour. Close, Consume and Fill do nothing,
 * and margins start at the default value. Both hide the list and filters, forbid navigation, turn
 * the gesture system off and hide the UI. They differ only in IsClick3DHandlerOrBlocker, which is
 * true for the pasted-texture markup mode and false for the empty mode.
 */
using input2;
using UnityEngine;
using UnityEngine.Events;

public class DrawPastedTextureMarkupStamp3DMode : EmptyGestureHandler, IStampMode3D
{
	IGetEventedProperty<RectOffsetStruct> IStampMode3D.marginsProp => marginsProp;
	EventedProperty<RectOffsetStruct> marginsProp = new EventedProperty<RectOffsetStruct>();

	public void Close()
	{
	}

	public bool IsListVisible => false;
	public bool IsFiltersVisible => false;
	public bool IsNavigationAllowed => false;
	public bool IsClick3DHandlerOrBlocker => true;

	public IClicks3DConnection clicks3DHandler => null;

	public bool IsGestureSystemActive => false;

	public bool UIShouldBeVisible => false;

	public void Consume(IReusableData inputData)
	{
	}

	public void Fill(Input2Log log)
	{
	}
}

public class EmptyStamp3DMode : EmptyGestureHandler, IStampMode3D
{
	EventedProperty<RectOffsetStruct> marginsProp = new EventedProperty<RectOffsetStruct>();
	IGetEventedProperty<RectOffsetStruct> IStampMode3D.marginsProp => marginsProp;

	public void Close()
	{
	}

	public bool IsListVisible => false;
	public bool IsFiltersVisible => false;
	public bool IsNavigationAllowed => false;
	public bool IsClick3DHandlerOrBlocker => false;

	public IClicks3DConnection clicks3DHandler => null;

	public bool IsGestureSystemActive => false;

	public bool UIShouldBeVisible => false;

	public void Consume(IReusableData inputData)
	{
	}

	public void Fill(Input2Log log)
	{
	}
}
