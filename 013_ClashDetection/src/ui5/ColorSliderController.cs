/*
 * Slider version of ColorPropertyController. Refresh paints the gradient with the full-brightness
 * base color and sets the rect picker on the same object to the combined color. When the user
 * moves that picker, the new color is fed back through ChangeModel.
 */
using UnityEngine;

namespace ui5 {
  [RequireComponent(typeof(uCP.GetColorInRect))]
  sealed public class ColorSliderController : ColorPropertyController {
    uCP.GetColorInRect _colorPicker;

    [SerializeField]
    private uCP.GradationRect colorRect;

    protected override void Refresh() {
      colorRect.Color = BaseColor;
      colorPicker.Color = Color;
    }

    private uCP.GetColorInRect colorPicker {
      get {
        if ( _colorPicker == null )
          _colorPicker = GetComponent<uCP.GetColorInRect>();
        return _colorPicker;
      }
    }

    protected override void Start() {
      base.Start();

      colorPicker.OnColorWasChanged += () => {
        ChangeModel( colorPicker.Color );
      };
    }
  }
}
