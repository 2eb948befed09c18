/*
 * Section-box mode for editing an issue. It shows the issue view with the clash flag, applies the
 * box cut on Activate, and forwards the view's Done and Cancel clicks as OnDone and OnCancel
 * without passing any plane data.
 */
using vim;

namespace section
{
    public class BoxModeEditIssue : BoxModeSimple<IBoxUIEditIssue>
    {
        public event System.Action OnDone = () => { };
        public event System.Action OnCancel = () => { };

        public BoxModeEditIssue(Context context, bool isClash) : base(context, context.view)
        {
            // isClash is only forwarded to the view.
            view.Show(isClash);
        }

        public override void Activate()
        {
            box.CutObjectsByBoxOrCreateNewIfNoCut(null, true);
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            view.doneIssueEdit.onClick.RemoveListener(HandleDone);
            view.cancelIssueEdit.onClick.RemoveListener(HandleCancel);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            view.doneIssueEdit.onClick.AddListener(HandleDone);
            view.cancelIssueEdit.onClick.AddListener(HandleCancel);
        }

        private void HandleDone()
        {
            OnDone();
        }

        private void HandleCancel()
        {
            OnCancel();
        }
    }
}
