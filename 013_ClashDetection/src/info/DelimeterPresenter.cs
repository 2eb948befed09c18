/*
 * Presenter for a group separator whose height depends on whether the group has a visible caption.
 * Both heights come from the view prefab. Refresh takes the group's caption, recomputes the height
 * and pushes the height and label to the view when one is attached.
 */
using ui.groups_list;
using ui6;

namespace info
{
    public class DelimeterPresenter : Presenter<IDelimiterView>, IDelimeterInGroup
    {

        private string visibleCaption;

        private float heightWithoutText;
        private float heightWithText;

        public float height { get; private set; }

        public string orderInGroup { get; private set; }

        public DelimeterPresenter(IDelimiterView viewPrefab) : base(viewPrefab)
        {
            heightWithoutText = viewPrefab.HeightWithoutText;
            heightWithText = viewPrefab.HeightWithText;

            // Set once to an empty string; this class never changes it.
            orderInGroup = "";

            RefershHeight();
        }

        public void Refresh(Group group)
        {
            visibleCaption = group.visibleCaption;
            RefershHeight();
        }

        private void RefershHeight()
        {
            // Only null counts as no caption. An empty string still selects the height with text.
            height = visibleCaption == null ? heightWithoutText : heightWithText;
            RefreshView();
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                // The label is shown only for a non-null caption; otherwise it gets empty text and
                // is hidden.
                var addLabel = visibleCaption != null;
                var labelText = addLabel ? visibleCaption : string.Empty;
                View.Refresh(labelText, addLabel, height);
            }
        }

        protected override void SubscribeForView() { }
        protected override void UnsubscribeFromView() { }
    }
}
