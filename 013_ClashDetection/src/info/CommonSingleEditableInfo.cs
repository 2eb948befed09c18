/*
 * Base for fields that edit a single item. When an edit returns, the base closes the editor and
 * then ApplyChanges handles the value. The selection background is never shown.
 */
namespace info
{
    public abstract class CommonSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER> : CommonEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER>, ISingleInfoField
        where ACCESS_CHECKER : IAccessChecker
    {
        protected bool isMultiple;
        protected abstract void ApplyChanges(EDITED_DATA editedData);

        protected CommonSingleEditableInfo(ACCESS_CHECKER accessChecker) : base(accessChecker)
        {
        }

        protected override void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            base.ReturnFromEditHandler(editedData);
            ApplyChanges(editedData);
        }

        protected override bool ShowSelectionBackground()
        {
            return false;
        }
    }
}
