/*
 * A single clickable row in the scene list, built from column data as side-by-side cells placed
 * left to right. Clicks and right clicks on the row are passed on as events, and hover and
 * selected states are passed down to every cell.
 */
using System;
using ui;
using ui6;
using UnityEngine;
using SelInspector;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAddContainerElement : BaseView5
    {
        [SerializeField]
        private SceneAddElement addElementPrefab;

        [SerializeField]
        private MultiStateButton6 clickArea;

        [SerializeField]
        private RightClickArea rightClickArea;

        [SerializeField]
        private SelInspector.ButtonStateController buttonStateController;

        public event Action OnClick;
        public event Action OnRightClick;

        /// <summary>
        /// Cells currently shown, in column order. The array is replaced whenever the columns are
        /// rebuilt.
        /// </summary>
        SceneAddElement[] drawedElements = new SceneAddElement[0];

        void Awake()
        {
            clickArea.OnClick.AddListener( () => OnClick?.Invoke());
            rightClickArea.onRightClick += () => OnRightClick?.Invoke();
            RectTransform rect = transform as RectTransform;
            // Fixes the row height to the shared UI element height and keeps the current width.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, HelperV5.UIElementHeight);
        }

        public void SetIsHover(bool hover)
        {
            foreach (SceneAddElement element in drawedElements)
            {
                element.SetIsHover(hover);
            }
        }

        public void SetIsSelected(bool value)
        {
            // The click area shows state 1 when selected and 0 otherwise.
            clickArea.SetState(value ? 1 : 0);

            foreach (SceneAddElement element in drawedElements)
            {
                element.SetIsSelected(value);
            }
        }

        public void SetElements(ColumnData[] data)
        {
            ClearElements();
            drawedElements = new SceneAddElement[data.Length];

            for (var i = 0; i < drawedElements.Length; i++)
            {
                // Cells are spawned under the click area, so clicking anywhere on a cell counts as
                // a click on the row.
                drawedElements[i] = addElementPrefab.Spawn(clickArea.transform);
                drawedElements[i].SetText(data[i].Value);
                drawedElements[i].SetWidth(data[i].Width);
                drawedElements[i].SetTextAlign(data[i].AlignTextOnLeftSide);
            }

            RefreshPositions();
        }

        /// <summary>
        /// Expects at least as many widths as there are cells, matched by index.
        /// </summary>
        public void SetElementsWidth(float[] arr)
        {
            for (var i = 0; i < drawedElements.Length; i++)
            {
                drawedElements[i].SetWidth(arr[i]);
            }

            RefreshPositions();
        }

        /// <summary>
        /// Places each cell at the running sum of the widths before it; widths 50, 30 and 20 give x
        /// positions 0, 50 and 80.
        /// </summary>
        private void RefreshPositions()
        {
            float width = 0f;
            foreach (SceneAddElement element in drawedElements)
            {
                element.SetPosition(width);
                width += element.width;
            }
        }

        private void ClearElements()
        {
            for (var i = 0; i < drawedElements.Length; i++)
            {
                // Returns the cells to the spawn pool rather than destroying them.
                drawedElements[i].Recycle(true);
            }

            drawedElements = new SceneAddElement[0];
        }

        public ButtonStateController GetButtonController()
        {
            return buttonStateController;
        }
    }
}
