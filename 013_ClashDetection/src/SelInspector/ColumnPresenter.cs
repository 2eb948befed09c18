/*
 * Binds one attribute column's header view to its width and click events. The width comes from the
 * shared ColumnsWidthDict at construction. Changes go through SetWidth, which clamps the value,
 * raises OnWidthChanged and pushes it to the view. Release detaches the view and recycles it
 * unless it is the main column.
 */
using System;
using ralveto.db;
using UnityEngine;
using ui6;

namespace SelInspector
{
    public class ColumnPresenter
    {
        public AttribBase attrib;
        private SelectionInspector.ColumnsWidthDict widthDict;

        public RectTransform RightBorderRT { get { return View.rightBorderRT; } }

        public RectTransform RectTransform { get { return View.rectTransform; } }
        public float Width { get; private set; }
        public float MinWidth { get { return 70; } }

        public SelectionInspectorElementHeaderColumn View { get; private set; }
        public event Action OnClick;
        public event Action OnWidthChanged;

        public ColumnPresenter(AttribBase att, SelectionInspector.ColumnsWidthDict wd, SelectionInspectorElementHeaderColumn _view)
        {
            this.attrib = att;
            this.widthDict = wd;
            this.View = _view;
            // Width is read before RefreshVisual so the view is sized from the dictionary value.
            // Later GetWidth calls read the dictionary again rather than this cached Width.
            this.Width = GetWidth();

            Subscribe();
            RefreshVisual();
        }

        public void SetWidth(float width)
        {
            // Values below 70 are raised to 70, e.g. SetWidth(40) stores 70.
            this.Width = Mathf.Max(MinWidth, width);
            OnWidthChanged?.Invoke();
            if (View != null)
            {
                View.Width = Width;
            }
        }

        public bool IsConsumeMouseByDrag(Vector2 mouse)
        {
            return View.IsConsumeMouseByDrag(mouse);
        }

        public void Release()
        {
            Unsubscribe();
            if (!View.MainColumn)
            {
                View.Recycle();
            }
            // After Release, View is null, so members that read it, such as RightBorderRT and
            // RectTransform, can no longer be used.
            View = null;
        }

        private void RefreshVisual()
        {
            string catName = attrib.category_display_name;
            string propName = "→" + attrib.display_name;
            View.SetLabel(catName, propName);
            View.Width = Width;
        }

        private void Subscribe()
        {
            View.OnClick += ClickHandler;
        }

        private void Unsubscribe()
        {
            View.OnClick -= ClickHandler;
        }

        private void ClickHandler()
        {
            OnClick?.Invoke();
        }

        public float GetWidth()
        {
            return widthDict.GetWidth(attrib);
        }
    }
}
