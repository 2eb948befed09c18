/*
 * Plane cut mode for editing an issue's section: adds Done and Cancel buttons on top of the shared
 * plane behavior and raises them as events. Manager maps Done to reopening the issue's 3D editor
 * and Cancel to the issue tracker.
 */
using System;

namespace section
{
    public class PlaneModeEditIssue : PlaneModeSimple<ISectionPlaneUIEditIssue>
    {
        public event Action OnDone = () => { };
        public event Action OnCancel = () => { };

        public PlaneModeEditIssue(Context context)
            : base(context, context.view)
        {
            view.Show();
        }

        /// <summary>
        /// Base listeners are removed as well, so the base Close detaches every button.
        /// </summary>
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

        void HandleDone()
        {
            OnDone();
        }

        void HandleCancel()
        {
            OnCancel();
        }
    }
}
