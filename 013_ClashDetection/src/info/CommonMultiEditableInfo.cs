/*
 * Base for fields that edit several items at once. When an edit returns, the editor is closed, the
 * value is saved through SaveChanges and the view is refreshed. Init records the subclass's apply
 * order as an int.
 */
namespace info
{
    public abstract class CommonMultiEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER> : CommonEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER>
        where ACCESS_CHECKER : IAccessChecker
    {
        public int applyOrder { get; private set; }

        protected abstract InfoFieldsApplyOrder GetApplyOrder();
        protected override bool canSelectNoneOnEdit => true;
        protected abstract void SaveChanges(EDITED_DATA editedData);

        protected CommonMultiEditableInfo(ACCESS_CHECKER accessChecker) : base(accessChecker)
        {
        }

        protected override void Init()
        {
            base.Init();
            // applyOrder stays 0 until Init runs, and it is read only after the base
            // initialization.
            applyOrder = (int)GetApplyOrder();
        }

        protected override void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            base.ReturnFromEditHandler(editedData);
            SaveChanges(editedData);
            RefreshViewData(true);
        }

    }
}
