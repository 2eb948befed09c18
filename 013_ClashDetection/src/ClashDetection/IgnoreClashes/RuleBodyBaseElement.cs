/*
 * Base UI row for an ignore rule. It reports its rect height, positions itself by anchored
 * position, and re-raises delete-button clicks as OnDeleteButtonClicked. Interactability is shown
 * by hiding or showing the delete button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


namespace ClashDetection.IgnoreClashes
{
    public class RuleBodyBaseElement : MonoBehaviour
    {
        // Events.

        public event Action OnDeleteButtonClicked;
        // Accessors.

        public float Height => rectTrasnform.rect.height;


        // Public methods.

        public void SetPosition(float x, float y)
        {
            rectTrasnform.anchoredPosition = new Vector2(x, y);
        }

        public virtual void SetInteractable(bool value)
        {
            buttonDelete.gameObject.SetActive(value);
        }


        // Protected methods.

        protected virtual void Awake()
        {
            // A subclass that overrides Awake must call this base version, or delete clicks are
            // never forwarded.
            buttonDelete.onClick.AddListener(() =>
            {
                OnDeleteButtonClicked?.Invoke();
            });
        }


        // Fields.

        [SerializeField] private RectTransform rectTrasnform;
        [SerializeField] private Button buttonDelete;
    }
}
