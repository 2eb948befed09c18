/*
 * Holds the dragged-column ghost: the anchor is placed at a world position, the visual is resized,
 * and the anchor's GameObject is shown or hidden.
 */
using System;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    [Serializable]
    public class DragColumnGhost
    {
        [SerializeField] RectTransform ghostAnchor;
        [SerializeField] RectTransform ghostVisual;

        bool isActive;

        Vector2 anchorPos;
        public void SetPosition(Vector2 position)
        {
            ghostAnchor.position = position;
        }
        public void SetSize(Vector2 size)
        {
            ghostVisual.sizeDelta = size;
        }
        public void SetIsActive(bool value)
        {
            // Only a change of state touches the GameObject.
            if (isActive != value)
            {
                isActive = value;
                ghostAnchor.gameObject.SetActive(value);
            }
        }
    }
}
