/*
 * Places an overlay at a normalized anchor point and hit-tests screen positions against its click
 * area, reporting a click only while the container is active.
 */
using UnityEngine;

public class OverlayButton2D : MonoBehaviour {

  [SerializeField] GameObject container;
  [SerializeField] RectTransform containerRect;
  [SerializeField] RectTransform clickArea;

  public void SetPosition(Vector2 pos) {
    containerRect.anchorMin = pos;
    containerRect.anchorMax = pos;
    containerRect.anchoredPosition = Vector2.zero;
  }
  
  public bool IsClicked(Vector2 pos) {
    if(container.activeSelf) {
      if(RectTransformUtility.RectangleContainsScreenPoint(clickArea, pos)) {
        return true;
      }
    }
    return false;
  }
}
