/*
 * Section-box mode for editing a saved set of cut planes. The constructor keeps the planes and
 * shows the view, and Activate restores them into the box and applies the cut. Done reports the
 * box's current planes through OnDone, while Cancel only raises OnCancel.
 */
using System.Collections.Generic;
using vim;

namespace section
{
    using Marker = vim.Marker;
    public class BoxModeEdit : BoxModeSimple<IBoxUIEdit>
    {
        public event System.Action<List<Marker.Plane>> OnDone = (_) => { };
        public event System.Action OnCancel = () => { };

        private List<Marker.Plane> planes;

        public BoxModeEdit(Context context, List<Marker.Plane> planes) : base(context, context.view)
        {
            this.planes = planes;
            view.Show();
        }

        public override void Activate()
        {
            // With null planes, the box is left as it is before cutting.
            if (planes != null) box.SetSectionBox(planes);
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
            var cutPlanes = MarkersHelper.GetCurrentCut_VimPlanes();
            // Only a complete set of six planes is reported, and any other count or a null list
            // becomes null; for example, 4 planes give OnDone(null).
            if (cutPlanes?.Count != 6)
                cutPlanes = null;
            OnDone(cutPlanes);
        }

        private void HandleCancel()
        {
            OnCancel();
        }
    }
}
