/*
 * Toggle5 subclass that shows its state by swapping the sprite of an Image.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SpriteToggle5 : Toggle5 {
  [SerializeField]
  private Image image;
  [SerializeField]
  private Sprite spriteOff;
  [SerializeField]
  private Sprite spriteOn;

  /// <summary>
  /// In the editor, when no Image is assigned, this takes the sibling Image and uses its current
  /// sprite for both states.
  /// </summary>
  protected override void OnValidate() {
    if (image == null) {
      image = GetComponent<Image>();
      spriteOff = image.sprite;
      spriteOn = image.sprite;
    }

    base.OnValidate();
  }

  protected override void Awake() {
    base.Awake();

    if (image == null) {
      image = GetComponent<Image>();
    }
  }

  protected override void RefreshView() {
    // _state comes from Toggle5.
    image.sprite = _state ? spriteOn : spriteOff;
  }

}
