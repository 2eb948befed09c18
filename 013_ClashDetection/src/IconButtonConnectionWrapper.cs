/*
 * Shows whichever connection an evented property currently holds as one stable connection. Its own
 * visible and interactable properties are relinked to the new source on every change. Click goes
 * to the latest connection and does nothing while it is null.
 */
using aux;

public class IconButtonConnectionWrapper : IIconButtonConnection
{
	private IIconButtonConnection last;
	private IEventedProperty<bool> interactable;
	private LinkedProps<bool> interactableLink;

	private IEventedProperty<bool> visible;
	private LinkedProps<bool> visibleLink;


	IGetEventedProperty<bool> IIconButtonConnection.interactable { get { return interactable; } }
	IGetEventedProperty<bool> IIconButtonConnection.visible { get { return visible; } }


	public IconButtonConnectionWrapper(EventedProperty<IIconButtonConnection> prop)
	{
		visible = new EventedProperty<bool> ();
		visibleLink = new LinkedProps<bool> (null, visible, false);

		interactable = new EventedProperty<bool> ();
		interactableLink = new LinkedProps<bool> (null, interactable, false);

		if (prop != null)
		{
			prop.SetHandlerAndRefresh(Prop_OnChanged);
		}
	}


	/// <summary>
	/// A null connection hands a null source to both links.
	/// </summary>
	private void Prop_OnChanged (IIconButtonConnection newProp)
	{
		last = newProp;

		visibleLink.ChangeSource (last?.visible);
		interactableLink.ChangeSource (last?.interactable);
	}


	void IIconButtonConnection.Click ()
	{
		last?.Click ();
	}
}
