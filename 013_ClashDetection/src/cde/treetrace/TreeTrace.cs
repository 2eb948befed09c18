/*
 * Rebuilds the whole trail row on every refresh: a new path builder, a new selected item, a width
 * change, or the builder's own OnRefresh. Refresh releases the old views, collects the elements in
 * trail order, hides leading folders until the row fits the container, then spawns one pooled view
 * per element and routes its click to OnElementClick. Builders passed in are owned here: replacing
 * or clearing one unsubscribes and disposes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace cde.treetrace
{
    /// <summary>
    /// The trail of the folder on show: home, the storage's root, its folders, a loading or error
    /// mark and the selected item, one element view each (the prefab for the element's type), in a
    /// row. When they don't fit the width, the first folders give way to one "..." element that
    /// names them.
    /// </summary>
    public class TreeTrace : MonoBehaviour, ITreeTraceView
    {
        [Serializable]
        public class ElementPrefab
        {
            public TreeTraceElementType type;
            public TreeTraceElementView prefab;
        }

        [SerializeField] private RectTransform container;
        [SerializeField] private List<ElementPrefab> elementPrefabs = new List<ElementPrefab>();
        [SerializeField] private float spacing;

        private ITreeTracePathBuilder builder;
        private ElementWithTitle selected;
        /// <summary>
        /// Kept in step with clickHandlers, index for index, so that each view's handler can be
        /// removed again when it is released.
        /// </summary>
        private readonly List<TreeTraceElementView> views = new List<TreeTraceElementView>();
        private readonly List<Action> clickHandlers = new List<Action>();

        public event Action<ITreeTraceElement> OnElementClick;

        public void Clear()
        {
            // Passing null disposes the current builder, so the trail stays empty until
            // RefreshPathBuilder is called again.
            SetBuilder(null);
            selected = null;
            ReleaseViews();
        }

        public void RefreshPathBuilder(ITreeTracePathBuilder newBuilder)
        {
            SetBuilder(newBuilder);
            Refresh();
        }

        public void SetSelectedElement(ElementWithTitle element)
        {
            selected = element;
            Refresh();
        }

        public void HandleAvailableWidthChanged()
        {
            Refresh();
        }

        private void SetBuilder(ITreeTracePathBuilder newBuilder)
        {
            if (builder != null)
            {
                // The old builder is unsubscribed before it is disposed, so it cannot call Refresh
                // on this view afterwards.
                builder.OnRefresh -= Refresh;
                builder.Dispose();
            }
            builder = newBuilder;
            if (builder != null)
                builder.OnRefresh += Refresh;
        }

        private TreeTraceElementView PrefabFor(ITreeTraceElement element)
        {
            // An element type with no prefab gives null; such an element gets no view and counts
            // as zero width.
            return elementPrefabs.Find(p => p.type == element.ElementType)?.prefab;
        }

        private float WidthOf(ITreeTraceElement element)
        {
            var prefab = PrefabFor(element);
            if (prefab == null)
                return 0;
            // Each element's width includes one spacing. Only titled elements pass a title; all
            // others measure with null.
            return prefab.GetPreferredWidth((element as ElementWithTitle)?.Title) + spacing;
        }

        private void Refresh()
        {
            ReleaseViews();
            var elements = new List<ITreeTraceElement>();
            var path = builder?.GetElements();
            int firstFolder = 0, folderCount = 0;
            if (path != null)
            {
                if (path.Home != null)
                    elements.Add(path.Home);
                if (path.CdeRoot != null)
                    elements.Add(path.CdeRoot);
                // Folders start after whichever of home and root are present, so this index is 0,
                // 1 or 2.
                firstFolder = elements.Count;
                folderCount = path.Folders.Count;
                elements.AddRange(path.Folders);
                if (path.Loading != null)
                    elements.Add(path.Loading);
                if (path.Error != null)
                    elements.Add(path.Error);
            }
            if (selected != null)
                elements.Add(selected);

            // Truncation runs before any view is spawned, so hidden folders never get a view.
            Truncate(elements, firstFolder, folderCount);

            foreach (var element in elements)
            {
                var prefab = PrefabFor(element);
                if (prefab == null)
                    continue;
                var view = prefab.GAME_OBJ.Spawn(container).GetComponent<TreeTraceElementView>();
                view.Refresh(element);
                // Each handler captures its own element, so a click reports the element its view
                // shows.
                Action handler = () => OnElementClick?.Invoke(element);
                view.OnClick += handler;
                views.Add(view);
                clickHandlers.Add(handler);
            }
        }

        /// The first folders are put behind one "..." element until the row fits; the last folder stays.
        private void Truncate(List<ITreeTraceElement> elements, int firstFolder, int folderCount)
        {
            float available = container.rect.width;
            float total = 0;
            foreach (var element in elements)
                total += WidthOf(element);
            // With fewer than two folders nothing can be hidden, because the last folder always
            // stays; the row may then overflow.
            if (total <= available || folderCount < 2)
                return;

            var multiDot = new MultiDotTruncationElement();
            // The "..." width is added once, before any folder is hidden. Example: 350 wide in
            // 300, "..." 30, folders 80 each: 380, then 300 after hiding one folder, which fits.
            total += WidthOf(multiDot);
            int hidden = 0;
            // The loop never hides the last folder, even when the row is still too wide.
            while (total > available && hidden < folderCount - 1)
            {
                var folder = (CollapsableElement)elements[firstFolder + hidden];
                multiDot.AddElementBehind(folder.Title);
                total -= WidthOf(folder);
                hidden++;
            }
            elements.RemoveRange(firstFolder, hidden);
            elements.Insert(firstFolder, multiDot);
        }

        private void ReleaseViews()
        {
            for (int i = 0; i < views.Count; i++)
            {
                // The handler is removed before the view is recycled, so a pooled view that gets
                // reused cannot fire a click for an old element.
                views[i].OnClick -= clickHandlers[i];
                views[i].BeforeRelease();
                views[i].CallRecycle();
            }
            views.Clear();
            clickHandlers.Clear();
        }
    }
}
