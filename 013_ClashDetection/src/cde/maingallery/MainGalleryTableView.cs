using System.Collections.Generic;
using UnityEngine;

namespace cde.maingallery
{
    /// <summary>
    /// The main gallery table: the row cell prefabs, and the scrolled content in which the rows are
    /// drawn one under another.
    /// </summary>
    public class MainGalleryTableView : MonoBehaviour, IMainGalleryTablePrefabs
    {
        [SerializeField] MainGalleryNameItem namePrefab;
        [SerializeField] MainGalleryPropertyItem propPrefab;
        [SerializeField] UnityEngine.UI.ScrollRect scrollRect;
        [SerializeField] RectTransform content;

        public MainGalleryNameItem Name => namePrefab;
        public MainGalleryPropertyItem Prop => propPrefab;

        public bool IsVisible => gameObject.activeInHierarchy;

        public void SetVisible(bool value) => gameObject.SetActive(value);

        /// Draws the rows in their order.
        public void Show<T>(List<T> rows) where T : IMainGalleryRowPresenter
        {
            float y = 0;
            foreach (var row in rows)
            {
                row.Create(content);
                row.SetPosition(0, y);
                y += row.height;
            }
            content.sizeDelta = new Vector2(content.sizeDelta.x, y);
        }

        public void Clear<T>(List<T> rows) where T : IMainGalleryRowPresenter
        {
            foreach (var row in rows)
                row.Release();
        }

        /// Scrolls so that the row is in view.
        public void ScrollTo<T>(List<T> rows, T row) where T : IMainGalleryRowPresenter
        {
            float y = 0, total = 0;
            foreach (var r in rows)
            {
                if (ReferenceEquals(r, row))
                    y = total;
                total += r.height;
            }
            float viewport = scrollRect.viewport != null ? scrollRect.viewport.rect.height : 0;
            if (total <= viewport)
                return;
            scrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(y / (total - viewport));
        }
    }
}
