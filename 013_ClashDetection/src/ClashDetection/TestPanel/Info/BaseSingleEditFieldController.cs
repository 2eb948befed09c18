/*
 * Base for expandable fields that edit one clash test through a separate edit view such as a
 * popup. Expand toggles and changes in the edit view's open state only mark the field dirty; the
 * view's tick event then does at most one refresh. The edit view counts as opened from this field
 * only when the last edit click succeeded and the subclass's visibility property is true, so an
 * edit view opened elsewhere does not mark this field. ReleaseView is only valid after SetView,
 * because Unsubscribe uses the combined property that Subscribe creates.
 */
using System;
using ClashDetection.TestPanel;
using info;

namespace ClashDetection.TestPanel.Info
{
    public abstract class BaseSingleEditFieldController<VIEW_DATA, VIEW> : BaseFieldController<VIEW_DATA, VIEW>, IExpandableFieldController
        where VIEW : class, ISingleEditFieldView<VIEW_DATA>
    {
        protected ClashTestDataWrapper clashTest;
        /// <summary>
        /// Set by expand changes and open-state changes, and cleared by the tick that redraws.
        /// </summary>
        protected bool isViewDirty = false;

        /// <summary>
        /// Created on the first Subscribe and reused across later SetView calls.
        /// </summary>
        private AllTrueProps isEditViewOpenFromHere;

        private Func<bool> accessChecker;
        private bool isBlockEditWhenNoAccess;
        
        private bool isExpanded = false;
        public bool IsExpanded
        {
            get { return isExpanded; }
            // Setting expansion from outside also marks the field dirty, so the next tick redraws
            // it.
            set
            {
                isExpanded = value;
                isViewDirty = true;
            }
        }

        private EventedProperty<bool> isEditBtnLastClickSuccess = new EventedProperty<bool>();

        public BaseSingleEditFieldController(ClashTestDataWrapper clashTest, Func<bool> accessChecker, bool isBlockEditWhenNoAccess = false)
        {
            this.clashTest = clashTest;
            this.accessChecker = accessChecker;
            this.isBlockEditWhenNoAccess = isBlockEditWhenNoAccess; 
        }

        protected abstract void TryOpenEditView(bool hasAccess);
        protected abstract IGetEventedProperty<bool> IsEditViewVisibleProp { get; }
        
        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            isViewDirty = false;
            // The view is made visible after base.SetView has done its first refresh.
            this.view.Visible = true;
            Subscribe();
        }
        
        public override void ReleaseView()
        {
            isViewDirty = false;
            view.Visible = false;
            Unsubscribe();
            base.ReleaseView();
        }
        
        protected virtual void Subscribe()
        {
            view.OnExpandClick += View_OnExpandClick;
            view.OnEditClick += View_OnEditClick;
            view.OnTick += View_OnTick;
            if (isEditViewOpenFromHere == null)
            {
                isEditViewOpenFromHere = new AllTrueProps(isEditBtnLastClickSuccess, IsEditViewVisibleProp);
            }
            isEditViewOpenFromHere.OnChanged += IsEditViewOpenFromHere_OnChanged;
        }

        protected virtual void Unsubscribe()
        {
            isEditViewOpenFromHere.OnChanged -= IsEditViewOpenFromHere_OnChanged;
            view.OnExpandClick -= View_OnExpandClick;
            view.OnEditClick -= View_OnEditClick;
            view.OnTick -= View_OnTick;
        }
        
        protected ClashTestFieldEditableInfo.RefreshData GetBaseData()
        {
            // A null checker or a false result means no access here, unlike the multi controllers,
            // which treat null as access.
            var hasAccess = accessChecker?.Invoke() == true;
            return new ClashTestFieldEditableInfo.RefreshData
            {
                isExpanded = isExpanded,
                isViewOnly = !hasAccess,
                isEditViewOpen = isEditViewOpenFromHere?.Value == true,
                isEditBlocked = isBlockEditWhenNoAccess && !hasAccess,
                warningCaption = GetWarningCaption(),
            };
        }

        protected virtual string GetWarningCaption()
        {
            return null;
        }
        
        private void View_OnExpandClick()
        {
            isExpanded = !isExpanded;
            isViewDirty = true;
        }

        private void View_OnEditClick()
        {
            var hasAccess = accessChecker?.Invoke() == true;
            TryOpenEditView(hasAccess);
            // The click counts as successful only if the edit view is visible right after the
            // subclass tried to open it.
            if (IsEditViewVisibleProp.Value)
            {
                isEditBtnLastClickSuccess.Value = true;
            }
        }

        private void View_OnTick()
        {
            if (isViewDirty)
            {
                // Once the combined property is false, for example after the popup closes, the
                // click flag is reset. A later popup opened elsewhere then does not count as
                // opened from here.
                if (!isEditViewOpenFromHere.Value)
                {
                    isEditBtnLastClickSuccess.Value = false;
                }
                isViewDirty = false;
                RefreshView();
            }
        }

        private void IsEditViewOpenFromHere_OnChanged(bool toggled)
        {
            // Both turning on and turning off only mark dirty; the redraw waits for the next tick.
            isViewDirty = true;
        }
    }
}
