/*
 * A list row for a viewpoint node. Icon clicks go to the base click handler, and update-button
 * clicks go to OnUpdateDataWasClicked after the collection is focused. Refresh re-reads the node
 * on each call: it greys out the row when the node's raw data is invalid, and shows the home
 * marker when the node is the manager's home viewpoint. It shows the update button only when the
 * node is the applied viewpoint and the project permits viewpoint updates.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using documents;
using static aux.EnumUtil;

public sealed class ViewpointNodeView : DocumentNodeView
{
  [Header("common")]
  [SerializeField] CanvasGroup blocker;
  [Header("viewpoints attributes")]
  [SerializeField] RectTransform homeElement;
  [SerializeField] Area5 iconElement;
  [SerializeField] Area5 updateElement;
  [SerializeField] UpdateButtonAnimationController animationController;

  protected override void Start ()
  {
    base.Start ();
    iconElement.onPointerClickWasOccurred += FireWasClicked;
    updateElement.onPointerClickWasOccurred += FireUpdateDataWasClicked;
  }

  public override bool Refresh (INode node)
  {
    if (!base.Refresh (node))
      return false;

    ViewpointNode data = node as ViewpointNode;
    // A node that is not a ViewpointNode leaves the blocker interactable, and then Refresh reports
    // false.
    blocker.interactable = data?.IsRawDataValid ?? true;

    if (data == null)
      return false;

    ViewpointsManager vm = Scene.vimRoot?.ViewpointsManager;

    bool isHome = vm?.HomeViewPoint == data;
    homeElement.gameObject.SetActive (isHome);

    // With no loaded project, the update is treated as not permitted.
    var isPermit = LoadedProject.Instance?.IsEnable(vim.Marker.OP.UpdateViewpoint) ?? false;
    var isApplied = vm?.AppliedViewPoint == data;
    updateElement.gameObject.SetActive (isPermit && isApplied);

    return true;
  }

  public event Action<INode, PointerEventData.InputButton> OnUpdateDataWasClicked;

  void FireUpdateDataWasClicked (PointerEventData data)
  {
    FocusCollection ();
    OnUpdateDataWasClicked?.Invoke (Node, data.button);
  }

  public override void Release ()
  {
    base.Release ();

    // Clearing subscribers keeps a reused view from notifying old listeners.
    OnUpdateDataWasClicked = null;
  }

  public void ActivateUpdateAnimation() => animationController.Animate();
  public void StopUpdateAnimation() => animationController.Stop();
}
