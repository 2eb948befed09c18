/*
 * Plain data source for an icon button: visibility and interactability properties plus a click
 * action. The one-argument constructor fills both properties from TypeHelper.CreateTrueProp.
 */
using System;
using aux;

public class IconButtonConnection : IIconButtonConnection
{
	public IGetEventedProperty<bool> visible { get; private set; }
	public IGetEventedProperty<bool> interactable { get; private set; }
	
	private event Action clickAction;


	public IconButtonConnection (IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, Action clickAction)
	{
		this.visible = visible;
		this.interactable = interactable;

		this.clickAction = clickAction;
	}


	public IconButtonConnection(Action clickAction)
		: this (TypeHelper.CreateTrueProp (), TypeHelper.CreateTrueProp (), clickAction)
	{
	}


	public void Click ()
	{
		clickAction?.Invoke ();
	}
}
