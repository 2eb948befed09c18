/*
 * Wraps one fixed connection. Its visibility and interactability combine the connection's own
 * properties with an extra restriction through AllTrueProps. Clear unsubscribes both combinations,
 * and Click forwards to the wrapped connection when there is one.
 */
using aux;

public class IconButtonConnectionWrapper2 : IIconButtonConnection
{
	private IIconButtonConnection last;
	private AllTrueProps visible;
	private AllTrueProps interactable;


	public IconButtonConnectionWrapper2 (
		IIconButtonConnection prop,

		IGetEventedProperty<bool> extraVisiblityRestriction,
		IGetEventedProperty<bool> extraInteractableRestriction
		)
	{
		last = prop;
		// A null connection passes null sources into AllTrueProps.
		visible = new AllTrueProps (prop?.visible, extraVisiblityRestriction);
		interactable = new AllTrueProps (prop?.interactable, extraInteractableRestriction);
	}


	public void Clear ()
	{
		visible.UnsubscribeAndClear (false);
		interactable.UnsubscribeAndClear (false);
	}


	IGetEventedProperty<bool> IIconButtonConnection.interactable { get { return interactable; } }
	IGetEventedProperty<bool> IIconButtonConnection.visible { get { return visible; } }


	void IIconButtonConnection.Click ()
	{
		last?.Click ();
	}

}
