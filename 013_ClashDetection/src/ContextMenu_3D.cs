/*
 * Shows a popup menu of actions at a UI mouse position and closes it again. Show sets the
 * visibility property, whose change handler enables the container, then spawns one button per
 * action with delimiter lines between groups, and sizes and places the movable container from the
 * total height. Clicking a button hides the menu, which recycles every spawned element, and then
 * runs that button's action. A mouse press outside the container while the menu is visible also
 * hides it.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using aux;
using ui.common;
using System;
using input2;
using vim;
using Daltalia.Localization;
using settings;
using Vector2 = UnityEngine.Vector2;


public class ContextMenu_3D: MonoBehaviour, IToggleConsumer
{
  private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
  
  [SerializeField] private iGUIElement container;
  [SerializeField] private iGUIElement movableContainer;
  [SerializeField] private Element blocker;
  [SerializeField] private Area msgArea;
  [SerializeField] private iGUIElement elementsContainer;
  [SerializeField] private Element buttonPrefab;
  [SerializeField] private iGUIElement delimeterPrefab;

  /// <summary>
  /// Spawned elements of the current menu, kept so Hide can recycle them.
  /// </summary>
  private List<Element> buttons = new List<Element>();
  private List<iGUIElement> lines = new List<iGUIElement>();

  private const int LINE_DELIMETER_HEIGHT = 11;

  /// <summary>
  /// Adjacent entries with different GroupID values are separated by a delimiter line.
  /// </summary>
  public struct DropdownActon
  {
    public string Title;
    public Action Action;

    public int GroupID;

    public DropdownActon(string name, Action action = default, int groupID = default)
    {
      Title = name;
      Action = action;
      GroupID = groupID;
    }

    public void Invoke()
    {
      Action?.Invoke();
    }
  }

  #region IToggle

  public bool IsVisible
  {
    get
    {
      return VisibleProp.Value;
    }
  }
  
  public bool IsActive
  {
    get { return IsVisible; }
  }
  #endregion

  void Awake()
  {
    blocker.clickCallback += () => { };
    
    VisibleProp.OnChanged += VisibleProp_OnChanged;
    iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
  }

  public void Show(Vector2 mousePosUI, List<DropdownActon> actions)
  {
    VisibleProp.Value = true;
    
    RefreshMenu(mousePosUI, actions);
  }

  public void Hide()
  {
    VisibleProp.Value = false;
    RecycleUIElements();
  }

  void HideAndRunAction(DropdownActon actionData)
  {
    Hide();
    actionData.Action?.Invoke();
  }

  void RefreshMenu(Vector2 mousePosUI, List<DropdownActon> actions)
  {
    int height = AddActions(actions);
    Position(mousePosUI, height);
  }

  /// <summary>
  /// Lays out entries from top to bottom and returns the total height. For GroupIDs 0, 0, 1 with
  /// button height H, the buttons sit at 0 and H, a line at 2H and the last button at 2H + 11, for
  /// a total of 3H + 11. An empty list returns 0.
  /// </summary>
  private int AddActions(List<DropdownActon> actions)
  {
    int y = 0;
    int? prevId = null;
    
    foreach (var action in actions)
    {
      if (prevId == null)
      {
        prevId = action.GroupID;
      }
      else if (prevId != action.GroupID)
      {
        y += AddLine(y, LINE_DELIMETER_HEIGHT);
        prevId = action.GroupID;
      }

      y += AddAction(y, HelperV5.UIElementHeight, action);
    }

    return y;
  }

  void Position(Vector2 mousePosUI, int height)
  {
    movableContainer.setHeight(height + 5 + 5); // 5 и 5 - это ширина по 5 пикселей, закладывается самим iGui.

    var mousePosOnScreen = mousePosUI.screen2ui3();
    var posOnScreen = mousePosOnScreen;

    // Near the right edge the menu opens to the left of the cursor: with screen width 1920, menu
    // width 200 and x 1800, x becomes 1600.
    if (mousePosOnScreen.x >= UnityHelpers.ui3ScreenWidth - movableContainer.positionAndSize.width)
    {
      posOnScreen.x -= movableContainer.positionAndSize.width;
    }

    // diff is how far the menu would run past the screen bottom, less the bottom toolbar offset.
    // With screen height 1080, offset 0, height 250 and y 900, diff is 70, so y becomes 830.
    float diff = mousePosOnScreen.y + movableContainer.positionAndSize.height -
                 (UnityHelpers.ui3ScreenHeight - MainBottomToolbarExpanderer.Instance.BottomiPadOffsetHeight);
    if (diff >= 0)
    {
      posOnScreen.y -= diff;
    }

    movableContainer.setPosition(posOnScreen);
  }

  private int AddAction(int y, int height, DropdownActon actionData)
  {
    Element btn = buttonPrefab.Spawn(elementsContainer.transform);

    btn.positionAndSize.position = new Vector2(0, y);
    btn.setPositionAndSize(new Rect(0, y, btn.positionAndSize.width, height));
    btn.Title = actionData.Title;
    // The lambda captures this entry's struct copy, so the action is still available after Hide
    // recycles the button and removes its listeners.
    btn.clickCallback += () => { HideAndRunAction(actionData); };

    buttons.Add(btn);

    return height;
  }

  int AddLine(int y, int height)
  {
    var delimeter = delimeterPrefab.Spawn(elementsContainer.transform);
    delimeter.positionAndSize.position = new Vector2(0, y);
    lines.Add(delimeter);

    return height;
  }
  
  void RecycleUIElements()
  {
    lines.ForEach(e => e.Recycle(true));
    lines.Clear();
    
    buttons.ForEach(e =>
    {
      e.RemoveClickListeners();
      e.Recycle(true);
    });
    buttons.Clear();
  }

  public void Consume(IReusableData inputData)
  {
    inputData.ConsumeAllData();
  }

  public void Fill(Input2Log log)
  {
    log.Add("ContextMenu_3D");
  }

  void VisibleProp_OnChanged(bool value)
  {
    container.enabled = value;
  }


  private void Update()
  {
    HideOnOutsideClick();
  }

  private void HideOnOutsideClick()
  {
    if (IsVisible)
    {
      if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
      {
        var mouse = ((Vector2)Input.mousePosition).AdoptScreenToUI();

        if (!IsMouseOver(mouse))
        {
          Hide();
        }
      }
    }
  }

  /// <summary>
  /// Puts the mouse position into the same space as the container's unscaled absolute rectangle
  /// before testing it.
  /// </summary>
  private bool IsMouseOver(Vector2 mouse)
  {
    mouse = mouse.screen2ui3();
    return movableContainer.getAbsoluteRectNonScaled().Contains(mouse);
  }
}
