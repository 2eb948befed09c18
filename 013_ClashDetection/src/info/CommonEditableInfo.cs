/*
 * Base for info fields that open an editor. HandleEdit asks the subclass for edit data and opens
 * the editor with it. ReturnFromEditHandler closes the editor through the gui elements.
 * GetBaseEditData packs HandleEdit as the button action, together with the editable flag and the
 * subclass's background choice.
 */
namespace info
{
    public abstract class CommonEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER> : GenericBaseInfo<DATA, IClearableSetHandler<DATA>>
        where ACCESS_CHECKER : IAccessChecker
    {
        protected ACCESS_CHECKER accessChecker { get; private set; }

        protected CommonEditableInfo(ACCESS_CHECKER accessChecker) : base()
        {
            this.accessChecker = accessChecker;
        }

        protected abstract EDIT_DATA GetEditData();
        protected abstract void OpenEdit(EDIT_DATA editData);
        /// <summary>
        /// False here; the multi-edit subclass overrides it to true.
        /// </summary>
        protected virtual bool canSelectNoneOnEdit => false;
        protected abstract bool ShowSelectionBackground();

        protected void HandleEdit()
        {
            EDIT_DATA editData = GetEditData();
            OpenEdit(editData);
        }

        protected virtual void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            ge.CloseEditInfo();
        }

        protected bool HasChangeAccess()
        {
            return accessChecker.HasAccess();
        }

        /// <summary>
        /// By default the edit button is interactable exactly when the access checker grants
        /// access. Subclasses can override this.
        /// </summary>
        protected virtual bool EditButtonInteractable()
        {
            return HasChangeAccess();
        }

        protected GUIEditInfoFiled.Data GetBaseEditData()
        {
            var data = new GUIEditInfoFiled.Data()
            {
                EditHandler = HandleEdit,
                isEditable = EditButtonInteractable(),
                showSelectionBackground = ShowSelectionBackground()
            };

            return data;
        }
    }
}
