/*
 * Routes 3D scene input from mouse, touch and an Xbox gamepad to whichever IClicks3DConnection is
 * connected at the moment. The constructor builds one handler object per device, giving each a
 * predicate that decides whether that device may act right now, and wires the handler's events to
 * private methods here. Those methods check that no UI element is focused or hovered, then forward
 * to the connection or act directly (tooltip, teleport cursor, teleport). Tick must be called
 * every frame for mouse and touch. Gamepad clicks arrive through the GamepadButtonsHolded event
 * instead.
 */
using System;
using System.Linq;
using UnityEngine;
using V50;
using static ralveto.Project.Props5;
using settings;
using application.logic;
using aux;

public class Clicks3D
{
	/// <summary>
	/// Device handlers are created once in the constructor. Tick drives mouse and touch; the Xbox
	/// handler is not ticked and is fed by the gamepad event.
	/// </summary>
	private MouseClicks3D mouseClicks;
	private TouchClicks3D touchClicks;

	private XBoxClicks3D xboxClicks;

	/// <summary>
	/// The cursor last set through SetCursor. It is static, so it is shared across instances.
	/// </summary>
	public static CursorManager.CURSOR cursor { get; private set;}
	
	/// <summary>
	/// Only one connection receives input at a time. Null means clicks, context menus, tooltips and
	/// teleports are all dropped.
	/// </summary>
	IClicks3DConnection currentConnection;

	public static Clicks3D Instance
	{
		get { return LSingleton<Clicks3D>.Instance; }
	}

	private static T singleton<T>() where T : MonoBehaviour
	{
		return Singleton<T>.Instance;
	}

	/// <summary>
	/// Handlers must exist before Subscribe, because OnGamepadButtonsHolded calls into xboxClicks.
	/// </summary>
	public Clicks3D()
	{
		InitMouseClicks();
		InitTouchClicks();
		InitXBoxClicks();
		
		Subscribe();
	}

	public void HandleUserMovedCameraWithKeys()
	{
		mouseClicks.HandleUserMovedCameraWithKeys();
	}
	
	public void ConnectHandler(IClicks3DConnection connection)
	{
		if (connection != currentConnection)
		{
			currentConnection = connection;
		}
	}
	
	/// <summary>
	/// Only the connection currently held can clear itself. A late disconnect from a replaced
	/// handler leaves the newer one in place.
	/// </summary>
	public void DisconnectHandler(IClicks3DConnection connection)
	{
		if (currentConnection != null && currentConnection == connection)
		{
			currentConnection = null;
		}
	}
	
	public void Tick()
	{
		// While UI has focus or hover, or navigation mode is on, any teleport cursor and 3D
		// tooltip are removed each frame. The device ticks below still run.
		if(UIHelper.IsAnyElementFocusedOrHovered || NavigationManager.IsThisNavigationMode)
		{
			ClearTeleportCursor();
			Tooltip3D.Instance.Hide();
		}
		
		mouseClicks.Tick();
		touchClicks.Tick();
	}
	
	public void ClickOnIssueFromMap(Vector2 cameraPos)
	{
		Hit3D hit = Clicks3DHelper.GetHitByCamPos(cameraPos);
		Clicks3DHelper.IssueClick(hit);
	}

	public void VR_Click(Ray ray)
	{
		if(!VRGUI.IsGUIVisible())
			currentConnection?.HandleClickVR(ray);
	}

	public void VR_SecondClick(Ray ray)
	{
		if(!VRGUI.IsGUIVisible())
			currentConnection?.HandleSecondClickVR(ray);
	}

	private void Subscribe()
	{
		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
	}

	private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
		if (ev.buttons.Contains(GamepadButtons.X))
		{
			xboxClicks.HandlePress();
		}
	}
	
	/// <summary>
	/// Gamepad clicks count only in forced VR with the VR GUI hidden.
	/// </summary>
	private bool DetectXBoxInteractions()
	{
		return 
			VRManager.VRForced && 
			!VRGUI.IsGUIVisible() && 
			ClicksAllowedInCurrentMode();
	}
	
	private bool DetectMouseInteractions()
	{
		// Rejected when the app window is unfocused or the pointer is outside it. Any active touch
		// also disables mouse handling, so touch and mouse never act together.
		if (!Application.isFocused || InputHelper.IsMouseOutsideWindow) return false; 
		return Input.mousePresent && Input.touchCount == 0 && ClicksAllowedInCurrentMode();
	}

	/// <summary>
	/// Second predicate given to MouseClicks3D. It is false for the Naviswork and Hybrid navigation
	/// modes and true for every other mode.
	/// </summary>
	private bool DetectMouseClickOnMouseDown()
	{
		NavigationModeEnum navigationMode = Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;

		if (navigationMode == NavigationModeEnum.Naviswork) return false;
		if (navigationMode == NavigationModeEnum.Hybrid) return false;

		return true;
	}

	private bool DetectTouchInteractions()
	{
		// Multi-touch (two or more fingers) is excluded here, so gestures such as pinches never
		// become clicks.
		return TouchInput.TouchablePlatform && Input.touchCount <= 1 && ClicksAllowedInCurrentMode();
	}

	private bool ClicksAllowedInCurrentMode()
	{
		// No 3D clicks on the map screen or before a SceneBuilder exists. All three device
		// predicates share this rule.
		if (singleton<FeaturesController>().CurrentState == ScreensEnum.MAP_SCREEN) return false;
		if (SceneBuilder.Instance == null) return false;
		return true;
	}
	
	private void InitTouchClicks()
	{
		touchClicks = new TouchClicks3D(DetectTouchInteractions);
		touchClicks.OnClick += Click;
		// On touch, a long press opens the context menu; with a mouse, a right-click does.
		touchClicks.OnLongPress += HandleShowContextMenu;
		touchClicks.OnSecondClick += SecondClick;
		touchClicks.OnTeleportClick += HandleTeleportClick;
	}

	private void InitXBoxClicks()
	{
		xboxClicks = new XBoxClicks3D(DetectXBoxInteractions);
		xboxClicks.OnClick += XboxClicks_OnClick;
		xboxClicks.OnSecondClick += XboxClicks_OnSecondClick;
	}

	private void XboxClicks_OnSecondClick()
	{
		var ray = UnityHelpers.GetCameraForwardRay();
		// A null ray means nothing is sent to the connection.
		if (ray.HasValue)
		{
			currentConnection?.HandleSecondClickVR(ray.Value);
		}
	}

	private void XboxClicks_OnClick()
	{
		var ray = UnityHelpers.GetCameraForwardRay();
		if (ray.HasValue)
		{
			currentConnection?.HandleClickVR(ray.Value);
		}
	}
 
	private void InitMouseClicks()
	{
		mouseClicks = new MouseClicks3D(DetectMouseInteractions, DetectMouseClickOnMouseDown);
		mouseClicks.OnClick += Click;
		mouseClicks.OnSecondClick += SecondClick;
		mouseClicks.OnRightClick += HandleMouseRightClick;
		mouseClicks.OnHoverStart += HandleMouseHoverStart;
		mouseClicks.OnHoverEnd += HandleMouseHoverEnd;
		mouseClicks.OnTeleportCursorShow += HandleMouseTeleportCursorShow;
		mouseClicks.OnTeleportCursorHide += HandleMouseTeleportCursorHide;
		mouseClicks.OnTeleportClick += HandleTeleportClick;
	}
	
	private bool AnyCtrlPressed()
	{
		return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
	}
	
	private void HandleMouseRightClick(Vector2 positionUI)
	{
		// Ctrl + right-click suppresses the context menu.
		if(!AnyCtrlPressed())
			HandleShowContextMenu(positionUI);
	}
	
	private void HandleMouseHoverStart(Vector2 positionUI)
	{
		// A tooltip needs no UI block, navigation mode off, and a connection that allows tooltips.
		if (NoUIBlock && !NavigationManager.IsThisNavigationMode && currentConnection != null && currentConnection.Allows3DTooltip())
			Show3DTooltip(positionUI);
	}

	private void Click(Vector2 positionUI)
	{
		if(NoUIBlock)
			currentConnection?.HandleClick(positionUI);
	}

	private void SecondClick(Vector2 positionUI)
	{
		if(NoUIBlock)
			currentConnection?.HandleSecondClick(positionUI);
	}

    private void HandleMouseHoverEnd()
	{
		Hide3DTooltip();
	}

	private void HandleMouseTeleportCursorShow()
	{
		if (NoUIBlock)
			SetCursor(CursorManager.CURSOR.eTELEPORT_CLICK);
	}
	
	private void HandleTeleportClick(Vector2 positionUI)
	{
		if (NoUIBlock && currentConnection != null && currentConnection.AllowsTeleport())
		{
			// The UI position is converted to camera coordinates before building the ray.
			// Afterwards UndoRedo3D is told the camera changed.
			Vector2 posCam = positionUI.AdoptUIToCamera();
			Clicks3DHelper.TeleportByRay(UnityHelpers.Camera3d.ScreenPointToRay(posCam));
			UndoRedo3D.Instance.NotifyCameraChanged();
		}
	}
	
	private void HandleMouseTeleportCursorHide()
	{
		ClearTeleportCursor();
	}

	private void ClearTeleportCursor()
	{
		// Resets only the teleport cursor, so a cursor set for another purpose is not overwritten.
		if (CursorManager.LastCursor == CursorManager.CURSOR.eTELEPORT_CLICK)
		{
			SetCursor(CursorManager.CURSOR.eNONE);
		}
	}
	
	private void SetCursor(CursorManager.CURSOR val)
	{
		cursor = val;
		CursorManager.SetCursor(val);
	}

	private void HandleShowContextMenu(Vector2 positionUI)
	{
		if(NoUIBlock)
			currentConnection?.HandleContextMenu(positionUI);
	}

	private void Show3DTooltip(Vector2 positionUI)
	{
		// Objects and clashes take priority over issues. An object whose entity ID resolves empty
		// under the current selection-resolution setting shows no tooltip and does not fall back
		// to issue props.
		Hit3D hit = Clicks3DHelper.GetHitByCamPos(positionUI.AdoptUIToCamera());

		var validObj = Clicks3DHelper.TryGetClickedObjectOrClash(hit);
		if (validObj != null)
		{
			SelectionResolver.SelectionResolutionType selectionResolution = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
			EntityID entityId = SceneBuilder.Instance.TreeModel.EntityIDbyObj(validObj.Value.nn, selectionResolution);

			if (!entityId.IsEmpty)
			{
				Tooltip3D.Instance.LoadAndShowObjectProps(positionUI, entityId);
			}
		}
		else if (hit != null && hit.hitType == Hit3DType.ISSUE)
		{
			if (hit.issueObj?.issue != null)
			{
				Tooltip3D.Instance.ShowIssueProps(positionUI, hit.issueObj.issue);
			}
		}
	}
	
	private void Hide3DTooltip()
    {
        Tooltip3D.Instance.Hide();	    
    }
	
	/// <summary>
	/// True when no UI element is focused or hovered. Every forwarding method checks it so clicks
	/// over UI don't reach the scene.
	/// </summary>
	private static bool NoUIBlock {
		get { return !UIHelper.IsAnyElementFocusedOrHovered; }
	}
}
