/*
 * Moves a UI panel with pointer drags and keeps its anchored position across sessions in
 * PlayerPrefs, keyed by the GameObject name. The position is restored at Start and saved at the
 * end of each drag. When VRManager.VRForced is set, the component disables itself and skips the
 * restore.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;

namespace UnityEngine.UI
{
    /// <summary>
    /// Добавбление Dragable на UI Element.
    /// Отличается тем, что позиция сохраняется выставлется в PlayerPrefs.
    /// </summary>
    public class MoveablePanel : Dragable
    {
        private const string keyWindowPosition = "keyWindowPosition";
        public event Action OnEndDragEvent;

        private void RestorePosition(RectTransform rectTransform)
        {
            var pos      = rectTransform.anchoredPosition;
            // Keys join the constant, an axis letter and the GameObject name, e.g.
            // keyWindowPositionX.Toolbar for a panel named Toolbar, so panels with the same name
            // share a position.
            var xKey     = $"{keyWindowPosition}X.{name}";
            var yKey     = $"{keyWindowPosition}Y.{name}";
            // Missing keys fall back to the current position.
            pos.x               = PlayerPrefs.GetFloat(xKey, pos.x);
            pos.y               = PlayerPrefs.GetFloat(yKey, pos.y);
            rectTransform.anchoredPosition = pos;
            
            var screenPos = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, rectTransform.position);
            // If the panel's pivot maps outside the screen through the UI camera, the saved
            // position is replaced by the anchor origin.
            if( screenPos.x < 0 || screenPos.x > Screen.width || 
                screenPos.y < 0 || screenPos.y > Screen.height  )
            rectTransform.anchoredPosition = Vector2.zero;
        }

        private void SavePosition(RectTransform rectTransform)
        {
            var xKey = $"{keyWindowPosition}X.{name}";
            var yKey = $"{keyWindowPosition}Y.{name}";
            PlayerPrefs.SetFloat(xKey, rectTransform.anchoredPosition.x);
            PlayerPrefs.SetFloat(yKey, rectTransform.anchoredPosition.y);
        }

        protected override void Awake()
        {
            base.Awake();
            
            if (VRManager.VRForced)
            {
                enabled = false;
            };
        }

        protected override void Start()
        {
            if ( VRManager.VRForced )
                return;

            RestorePosition(transform as RectTransform);
        }

        public override void OnBeginDrag(PointerEventData data)
        {
            // The base drag handling is not called; only the begin-drag notification is raised.
            FireOnBeginDragWasOccurred(data);
        }

        public override void OnDrag(PointerEventData data)
        {
            (transform as RectTransform).anchoredPosition += data.delta;
            FireOnDragWasOccurred(data);
        }

        public override void OnEndDrag(PointerEventData data)
        {
            var rectTransform = transform as RectTransform;
            // The last delta is applied before OnEndDragEvent fires and before the save, so
            // listeners see the final position.
            rectTransform.anchoredPosition += data.delta;
            OnEndDragEvent?.Invoke();
            SavePosition(rectTransform);
            FireOnEndDragWasOccurred(data);
        }
    }
}
