/*
 * One color row: shows a color swatch and, in edit mode, opens the color picker from either the
 * swatch or the edit button. The picker's save writes back through SetColor, so the stored color
 * is always fully opaque. Cancel and close leave the color unchanged.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashIssueViewSettings
{
    public class SelectColorRowElement : MonoBehaviour
    {
        [SerializeField] private Button ButtonColor;
        [SerializeField] private Button ButtonEdit;
        [SerializeField] private Image SelectedColorImage;
            
        public Color Color { get; private set; }

        private void Awake()
        {
            ButtonColor.onClick.AddListener(EditColorButtonClickedHandler);
            ButtonEdit.onClick.AddListener(EditColorButtonClickedHandler);
        }

        public void SetIsEditMode(bool value)
        {
            ButtonEdit.gameObject.SetActive(value);
            ButtonColor.interactable = value;
        }

        public void SetColor(Color value)
        {
            value.a = 1; // Opacity to 100%
            Color = value;
            SelectedColorImage.color = value;
        }

        private void EditColorButtonClickedHandler()
        {
            System.Action doOnCancel = () => { };
            System.Action doOnClose = () => { };
            System.Action<Color32> doOnSave = (Color32 color) => SetColor(color);
            // The picker starts from the current color.
            ColorPickerScreen.Instance.Open(Color, doOnCancel, doOnClose, doOnSave);
        }
    }
}
