/*
 * An input field for a length that displays and accepts the value in feet or metres, while callers
 * always read and write feet. IsFilled tracks whether the text is non-blank. Typing is limited to
 * digits and one decimal separator.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents {
  public class ProximityInputField : MonoBehaviour {
    [SerializeField]
    private InputField inputField;

    [SerializeField]
    private Text unitsCaption;

    private EventedProperty<bool> isFilled = new EventedProperty<bool>();
    private bool isCurrentUnitsFeets = true;

    public IGetEventedProperty<bool> IsFilled => isFilled;

    private void Awake() {
      inputField.onValueChanged.AddListener(InputField_ValueChangedHandler);
      // Seeds IsFilled from the initial text, since onValueChanged fires only on later edits.
      InputField_ValueChangedHandler(inputField.text);
      inputField.onValidateInput += ValidateInputHandler;
    }

    public void SetValue(float feets) {
      if (isCurrentUnitsFeets)
        inputField.text = feets.ToString();
      else {
        float v = feets / 3.28084f;
        inputField.text = v.ToString();
      }
    }

    public float GetFeets() {
      float v = 0;
      if (isCurrentUnitsFeets) {
        // A comma is replaced by a dot so both separators parse under the invariant culture.
        // Unparsable text, such as a lone separator, yields 0.
        if (!float.TryParse(inputField.text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
          v = 0;
      }
      else {
        float s = 0;
        if (!float.TryParse(inputField.text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out s))
          s = 0;

        // Metres to feet: typing 15.24 gives about 50 ft.
        v = s * 3.28084f;
      }

      return v;
    }

    public void SetUnits(bool feets) {
      isCurrentUnitsFeets = feets;
      if (feets)
        unitsCaption.text = "ft";
      else
        unitsCaption.text = "m";
    }

    private void InputField_ValueChangedHandler(string value) {
      isFilled.Value = !string.IsNullOrWhiteSpace(value);
    }

    private char ValidateInputHandler(string text, int charIndex, char addedChar) {
      if (addedChar >= '0' && addedChar <= '9')
        return addedChar;

      if ((addedChar == '.') || (addedChar == ',')) {
        if (text.IndexOfAny(new char[] { '.', ',' }) == -1)
          return addedChar;
      }

      // Returning '\0' makes the InputField drop the typed character, so minus signs, letters and
      // a second separator are rejected.
      return '\0';
    }
  }
}
