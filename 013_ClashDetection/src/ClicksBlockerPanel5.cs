/*
 * Makes its image catch raycasts only while some message is visible, registering the image as a
 * graphic blocker with the gesture handler and following the visibility observer from Awake until
 * OnDestroy.
 */
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

public class ClicksBlockerPanel5 : MonoBehaviour
{
	[SerializeField]
	Image img;
	[SerializeField]
	GUIGesturesHandler5 gestureHandler;

	bool BlockRaycasts
	{
		get
		{
			return img.raycastTarget;
		}

		set
		{
			img.raycastTarget = value;
		}
	}

	public IGestureHandler GetBloker()
	{
		return gestureHandler;
	}

	void Awake()
	{
		gestureHandler.AddGraphicBlocker(img);
		var msgVisiblityOb = LSingleton<IGUIMsg_VisibilityObserver>.Instance;
		msgVisiblityOb.OnChanged += IGUIMsg_VisibilityObserver_OnChangedS;
		// Applied once with the current value, so the state is right before the first change
		// event.
		IGUIMsg_VisibilityObserver_OnChangedS(msgVisiblityOb.Value);
	}

	void OnDestroy()
	{
		LSingleton<IGUIMsg_VisibilityObserver>.Instance.OnChanged -= IGUIMsg_VisibilityObserver_OnChangedS;
	}

	void IGUIMsg_VisibilityObserver_OnChangedS(bool anyMsgVisible)
	{
		BlockRaycasts = anyMsgVisible;
	}
}
