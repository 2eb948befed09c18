/*
 * Drives the viewpoints context menu, a canvas toggled by the expand button or opened at a screen
 * point. Its three action buttons each raise their event and then close the menu. Initialize must
 * run once to wire the click handlers and build the Escape hotkey list that Consume and Fill use.
 * Update must run each frame so that a left or right click outside the menu closes it. Expansion
 * is read straight from the canvas's enabled flag.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static aux.UnityHelpers;

[Serializable]
public sealed class ViewpointsContextMenuController : IToggleConsumer
{
  [SerializeField] MultistateArea5 expandElement;
  [Header("Context menu")]
  [SerializeField] Canvas holder;
  [Space]
  [SerializeField] Area5 setHomeElement;
  [SerializeField] Area5 deleteElement;
  [SerializeField] Area5 createPerLevelElement;

  /// <summary>
  /// Used when the expand button toggles the menu and when a screen point cannot be mapped into the
  /// container.
  /// </summary>
  readonly Vector2 defaultContexMenuAnchoredPosition = new Vector2(0, -2);
  /// <summary>
  /// Scaled by ui3Scale in screen2menu before being applied.
  /// </summary>
  readonly float menuOffset = 18;
  IEnumerable<TriggerData> hotkeys;

  public Selectable setHomeElementBlocker => setHomeElement;
  public Selectable deleteElementBlocker => deleteElement;
  public Selectable createPerLevelElementBlocker => createPerLevelElement;

  public bool IsExpanded
  {
    get => holder.enabled; 
    set
    {
      // Returns early so an already open menu is not moved back to the default position.
      if (IsExpanded == value)
        return;

      Vector2 anchoredPoint = defaultContexMenuAnchoredPosition;
      ShowMenu(value, anchoredPoint);
      // Read after ShowMenu, so the button state follows the canvas flag.
      expandElement.State = IsExpanded ? 1 : 0;
    }
  }

  public void ShowMenu(Vector2 screenPoint)
  {
    Vector2 anchoredPoint = screen2menu(screenPoint);
    ShowMenu(true, anchoredPoint);
  }

  void ShowMenu(bool isExpanded, Vector2 anchoredPoint)
  {
    holder.enabled = isExpanded;
    // Closing leaves the last position untouched.
    if (isExpanded)
      (holder.transform as RectTransform).anchoredPosition = anchoredPoint;
  }

  public event Action OnSetHome;
  public event Action OnDelete;
  public event Action OnCreatePerLevel;

  public void Initialize ()
  {
    expandElement.Area.onPointerClickWasOccurred += _ => IsExpanded = !IsExpanded;
    setHomeElement.onPointerClickWasOccurred += _ =>
    {
      OnSetHome?.Invoke();
      // Each action raises its event before closing the menu.
      IsExpanded = false;
    };
    deleteElement.onPointerClickWasOccurred += _ =>
    {
      OnDelete?.Invoke();
      IsExpanded = false;
    };
    createPerLevelElement.onPointerClickWasOccurred += _ =>
    {
      OnCreatePerLevel?.Invoke();
      IsExpanded = false;
    };

    InitializeHotkeys();
  } // initialize

  public void Update()
  {
    if (IsExternalClick)
      IsExpanded = false;
  } // update

  bool IsExternalClick
  {
    get
    {
      // Precedence is (neither left nor right down) or middle down, so any frame with the middle
      // button pressed counts as no external click.
      if (!Input.GetMouseButtonDown (0) && !Input.GetMouseButtonDown (1) || Input.GetMouseButtonDown (2))
        return false;

      if (RectTransformUtility.RectangleContainsScreenPoint (holder.transform as RectTransform, Input.mousePosition))
        return false;

      // Excluding the expand button lets its own click handler do the toggling instead of Update
      // closing the menu first.
      if (RectTransformUtility.RectangleContainsScreenPoint (expandElement.Area.transform as RectTransform, Input.mousePosition))
        return false;

      return true;
    } // get
  } // IsExternalClick

  public Vector2 screen2menu (Vector2 screenPoint)
  {
    RectTransform containerRect = expandElement.Area.transform as RectTransform;
    Vector2 result = Vector2.zero;
    // If the point cannot be mapped, the menu opens at the default position.
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(containerRect, screenPoint, UICamera, out result))
      return defaultContexMenuAnchoredPosition;

    RectTransform rectTransform = holder.transform as RectTransform;
    float offset = menuOffset * ui3Scale;
    // Example: menuOffset 18 and ui3Scale 2 give an offset of 36. A menu 200 wide and a local
    // point (10, -50) then give (174, -14).
    result.x += rectTransform.rect.width - offset;
    result.y += offset;

    return result;
  } // screen2menu
  
  #region INPUT

  void InitializeHotkeys()
  {
    hotkeys = GetTriggers();
  }

  IEnumerable<TriggerData> GetTriggers()
  {
    List<TriggerData> result = new List<TriggerData>();

    // Escape closes the menu.
    result.Add(new TriggerData("External click", () => IsExpanded = false,
      new HotKeyConfig(KeyCode.Escape)    
    ));  

    return result;
  } // GetTriggers

  /// <summary>
  /// Dispatches input against the hotkey list built in Initialize.
  /// </summary>
  public void Consume(IReusableData inputData) => Strategy.Consume(inputData, hotkeys);
  /// <summary>
  /// Input is only routed here while the menu is open.
  /// </summary>
  bool IToggleConsumer.IsActive => IsExpanded;

  public void Fill(Input2Log log)
  {
    log.Add(nameof(ViewpointsContextMenuController));
    TriggerData.Fill(log, hotkeys, logTabs: true);
  }

  #endregion INPUT
}
