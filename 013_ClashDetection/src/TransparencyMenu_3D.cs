/*
 * Shows a fixed popup with three transparency levels and a reset entry at a UI mouse position.
 * Awake titles the four buttons once and binds each to its level, with null meaning reset. Show
 * stores the caller's handler, and a button click hides the menu and passes its level to that
 * handler. A mouse press outside the menu also hides it.
 */
using UnityEngine;
using iGUI;
using aux;
using ui.common;
using System;
using input2;

public class TransparencyMenu_3D: MonoBehaviour, IToggleConsumer
{
  private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
  
  [SerializeField] private iGUIElement container;
  [SerializeField] private iGUIElement movableContainer;
  [SerializeField] private Element blocker;
  [SerializeField] private Area msgArea;
  [SerializeField] private Element Transparency25;
  [SerializeField] private Element Transparency50;
  [SerializeField] private Element Transparency75;
  [SerializeField] private Element ResetTransparency;

  private const int ItemsCount = 4;

  /// <summary>
  /// Set by Show and cleared by Hide, so a click after Hide finds no handler.
  /// </summary>
  private Action<TransparencyV5.Level?> handleTransparencyAction;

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
    
    InitButtons();
  }

  public void Show(Vector2 mousePosUI, Action<TransparencyV5.Level?> handleTransparency)
  {
    VisibleProp.Value = true;
    handleTransparencyAction = handleTransparency;
    
    RefreshMenu(mousePosUI);
  }

  public void Hide()
  {
    VisibleProp.Value = false;
    handleTransparencyAction = null;
  }

  private void InitButtons()
  {
    InitButton(Transparency25, TransparencyV5.Level.T_25);
    InitButton(Transparency50, TransparencyV5.Level.T_50);
    InitButton(Transparency75, TransparencyV5.Level.T_75);
    InitButton(ResetTransparency, null);
  }

  private void InitButton(Element btn, TransparencyV5.Level? level)
  {
    string title;
    if (level != null)
    {
      title = TransparencyV5.GetLocalizedTransparencyCaption((TransparencyV5.Level)level);
    }
    else
    {
      title = TransparencyV5.GetLocalizedResetTransparencyCaption();
    }
    
    btn.Title = title;
    btn.clickCallback += () => { HideAndRunAction(level); };
  }

  void HideAndRunAction(TransparencyV5.Level? level)
  {
    // Copied first because Hide clears the field.
    var handler = handleTransparencyAction;
    Hide();
    
    handler?.Invoke(level);
  }

  void RefreshMenu(Vector2 mousePosUI)
  {
    // Four entries of 24 each give 96, so setHeight receives 106.
    int height = ItemsCount * 24;
    
    movableContainer.setHeight(height + 5 + 5); // 5 и 5 - это ширина по 5 пикселей, закладывается самим iGui.

    var mousePosOnScreen = mousePosUI.screen2ui3();
    var posOnScreen = mousePosOnScreen;

    // Near the right edge the menu opens to the left of the cursor.
    if (mousePosOnScreen.x >= UnityHelpers.ui3ScreenWidth - movableContainer.positionAndSize.width)
    {
      posOnScreen.x -= movableContainer.positionAndSize.width;
    }

    // Near the bottom the menu opens fully above the cursor, with no toolbar offset: with screen
    // height 1080 and container height 106, y 1000 reaches 974 and becomes 894.
    if (mousePosOnScreen.y >= UnityHelpers.ui3ScreenHeight - movableContainer.positionAndSize.height)
    {
      posOnScreen.y -= movableContainer.positionAndSize.height;
    }

    movableContainer.setPosition(posOnScreen);
  }

  public void Consume(IReusableData inputData)
  {
    inputData.ConsumeAllData();
  }

  public void Fill(Input2Log log)
  {
    log.Add("TransparencyMenu_3D");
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
      // Any mouse button pressed outside the container closes the menu without calling the
      // handler.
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

  private bool IsMouseOver(Vector2 mouse)
  {
    // Maps the adapted mouse position into the space of the container's unscaled absolute
    // rectangle.
    mouse = mouse.screen2ui3();
    return movableContainer.getAbsoluteRectNonScaled().Contains(mouse);
  }
}
