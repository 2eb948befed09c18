/*
 * Presenter for a "same properties" rule. It holds the chosen attribute and, once Create runs, a
 * pooled view. The view is filled with the attribute and the remembered interactability, selection
 * changes in the view are copied back into attrib, and delete clicks are forwarded as
 * OnDeleteRequested. GetData reads attrib whether or not a view exists, and Release recycles the
 * view.
 */
using System;
using UnityEngine;
using aux;
using AppProfiler;
using info;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5.Search;
using static vim.Marker;

namespace ClashDetection.IgnoreClashes
{
    public class SamePropertiesRulePresenter : IRulePresenter
    {
        public event Action OnDeleteRequested;

        public SamePropertiesRulePresenter(
            SamePropertiesRuleElement prefab, 
            AttribBase attr)
        {
            this.prefab = prefab;
            this.attrib = attr;
        }


        // IFilterable.

        public bool isFiltered { get; set; }


        // IDrawableCustomHeight.

        public float height => 97;


        // IRulePresenter.

        public bool IsFilled => attrib != null;

        /// <summary>
        /// Does nothing while a view exists. An interactability set before the view existed is kept
        /// in isInteractable and applied here.
        /// </summary>
        public void Create(Transform parent)
        {
            if (IsViewExist)
                return;

            view = prefab.Spawn(parent);
            view.Refresh(attrib);
            view.SetInteractable(isInteractable);

            SubscribeToEvents();
        }

        public void SetInteractable(bool value)
        {
            isInteractable = value;

            if (view != null)
                view.SetInteractable(value);
        }

        public IgnoreClashesRuleData GetData()
        {
            var data = new IgnoreClashesRuleData()
            {
                Type = eRuleType.SameProperties,
                Attrib = attrib
            };

            return data;
        }

        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                // Handlers are detached before recycling so a reused pooled element no longer
                // calls into this presenter.
                view.Recycle(true);
                view = null;
            }
        }


        public void SetPosition(float x, float y)
        {
            // y is negated, so a caller's offset of 97 places the view at anchored y -97.
            if (IsViewExist)
                view.SetPosition(x, -y);
        }


        // Private methods.

        public bool IsViewExist => view != null;

        private void SubscribeToEvents()
        {
            if (!IsViewExist)
                return;

            view.OnSelectionChanged += SelectionChangedHandler;
            view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
        }

        private void UnsubscribeFromEvents()
        {
            if (!IsViewExist)
                return;

            view.OnSelectionChanged -= SelectionChangedHandler;
            view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
        }

        // Handlers.

        private void SelectionChangedHandler()
        {
            if (!IsViewExist)
                return;

            // Leaves the field unchanged when the view reports the same attribute it already
            // holds.
            if (attrib == view.CurrentAttrib)
                return;

            attrib = view.CurrentAttrib;
        }

        

        private void DeleteRuleRequestHandler()
        {
            OnDeleteRequested?.Invoke();
        }

        SamePropertiesRuleElement prefab, view;
        bool isInteractable;
        AttribBase attrib;
    }
}
