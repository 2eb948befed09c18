/*
 * Toggle-button version of the icon button connection, adding a state property for the on/off
 * look. The three-argument constructor takes interactability from TypeHelper.CreateTrueProp. Click
 * runs the stored action when one is set.
 */
using System;
using aux;

public class IconToggleButtonConnection : IIconToggleButtonConnection
{
	public IGetEventedProperty<bool> visible { get; private set; }
	public IGetEventedProperty<bool> interactable { get; private set; }
	public IGetEventedProperty<bool> state { get; private set; }
	/// <summary>
	/// Readable from outside, unlike the plain connection's private event.
	/// </summary>
	public Action clickAction { get; private set; }



	public IconToggleButtonConnection (IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, IGetEventedProperty<bool> state, Action clickAction)
	{
		this.visible = visible;
		this.interactable = interactable;
		this.state = state;
		
		this.clickAction = clickAction;
	}


	public IconToggleButtonConnection (IGetEventedProperty<bool> visible, IGetEventedProperty<bool> state, Action clickAction)
		: this (visible, TypeHelper.CreateTrueProp (), state, clickAction)
	{
	}


	public void Click ()
	{
		clickAction?.Invoke ();
	}
}
