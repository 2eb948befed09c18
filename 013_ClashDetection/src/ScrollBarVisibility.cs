/*
 * Each frame, hides the scrollbar and its target graphic when its handle size is 1, meaning
 * nothing to scroll.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Scrollbar))]
public class ScrollBarVisibility : MonoBehaviour {

  Scrollbar scrollbar;

  void Awake() {
    scrollbar = GetComponent<Scrollbar>();
  }

  void Update() {
    var visible = Mathf.Abs(scrollbar.size - 1f) > 0.0001f;
    scrollbar.enabled = visible;
    scrollbar.targetGraphic.enabled = visible;
  }
}
