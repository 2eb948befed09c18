/*
 * Default scene-input handler. It always allows tooltips and teleport, sends clicks to
 * Clicks3DHelper, and turns second clicks (screen or VR) into a parameterless OnSecondClick and
 * context menus into OnContextMenu with the position.
 */
using UnityEngine;
using V50;
using settings;
using static ralveto.Project.Props5;

//  Описываем действия, которые следует выполнить при возникновении событий в 3D сцене

public class Clicks3DConnectionDefault: IClicks3DConnection
{
	public event System.Action OnSecondClick;
	
	public event System.Action<Vector2> OnContextMenu; 

	public bool Allows3DTooltip()
    {
        return true;
    }

    public bool AllowsTeleport()
    {
        return true;
    }

	public void HandleClick(Vector2 positionUI)
	{
		Clicks3DHelper.Click(positionUI);
	}

	public void HandleSecondClick(Vector2 positionUI)
	{
		OnSecondClick?.Invoke();
	}
	
	public void HandleContextMenu(Vector2 positionUI)
	{
		OnContextMenu?.Invoke(positionUI);
	}

	public void HandleClickVR(Ray ray)
	{
		Clicks3DHelper.ClickVR(ray);
	}
	
	public void HandleSecondClickVR(Ray ray)
	{
		OnSecondClick?.Invoke();
	}
}
