/*
 * Copies the colours and font of the StyleController on the same object onto a list of dependent
 * Elements, so they match the element that controller styles. Start subscribes to the controller's
 * ColorsChanged and FontChanged events and applies the current values at once, and OnDestroy
 * removes both handlers.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(StyleController))]
    public class ComplexElementController : MonoBehaviour
    {
        [SerializeField]
        private Element[] dependensies;

        protected StyleController controller;

        protected virtual void Start()
        {
            controller = GetComponent<StyleController>();
            controller.ColorsChanged += UpdateColor;
            controller.FontChanged += UpdateFont;

            // Applied once here because the events only report later changes; without this the
            // dependents keep their own look until the first change.
            UpdateColor(controller.VisibleElement.labelColor, controller.VisibleElement.backgroundColor);
            UpdateFont(controller.VisibleElement.Style.font, controller.VisibleElement.Style.fontSize);
        }

        private void OnDestroy()
        {
            // Start may not have run for this component, leaving controller unset, and then there
            // is nothing to unsubscribe.
            if (controller == null) { return; }

            controller.ColorsChanged -= UpdateColor;
            controller.FontChanged -= UpdateFont;
        }

        void UpdateColor(Color labelColor, Color backgroundColor)
        {
            if (dependensies == null) { return; }

            foreach (var element in dependensies)
            {
                if (element == null) { continue; }
                element.backgroundColor = backgroundColor;
                element.LabelColor = labelColor;
            }
        }

        private void UpdateFont(Font font, int fontSize)
        {
            if (dependensies == null) { return; }

            foreach (var element in dependensies)
            {
                if (element == null) { continue; }
                element.Style.font = font;
                element.Style.fontSize = fontSize;
            }
        }
    }
}
