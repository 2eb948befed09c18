/*
 * Shows a shared tooltip panel while the pointer is over this element. On enter it fills the text,
 * optionally localized, and moves the panel to a marker's position before activating it. Exit and
 * disable both hide the panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Daltalia.Localization;

namespace Stub
{
    public sealed class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private string _tooltipText = string.Empty;
        [SerializeField] private Text _textComponent;
        [SerializeField] private Transform _tooltipTransform;
        [SerializeField] private bool _locolizeText;
        [SerializeField] private Transform _tooltipPosition;

        public void OnPointerEnter(PointerEventData eventData)
        {
            _textComponent.text = _locolizeText ? LocalizationImpl.Instance.Localize(_tooltipText) : _tooltipText;
            _tooltipTransform.position = _tooltipPosition.position;
            _tooltipTransform.gameObject.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltipTransform.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the panel when this component is disabled, so it is not left showing.
        /// </summary>
        void OnDisable()
        {
            _tooltipTransform.gameObject.SetActive(false);
        }
    }
}
