/*
 * Builds the Box gallery table. The generic table presenter gets the Box comparer, and each item
 * model becomes one row presenter built with the name and property prefabs given at construction.
 */
namespace cde.maingallery
{
    using System.Collections.Generic;

    public class BoxTablePresenter : MainGalleryTablePresenter<BoxItemModel, BoxRowPresenter>
    {
        private IMainGalleryTablePrefabs prefabs;

        public BoxTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(BoxItemComparer.Instance)
        {
            this.prefabs = prefabs;
        }

        protected override List<BoxRowPresenter> CreatePresentersFor(List<BoxItemModel> items)
        {
            var presenters = new List<BoxRowPresenter>();

            foreach (var item in items)
            {
                // One row per item, in the order of the list passed in.
                presenters.Add(new BoxRowPresenter(item, prefabs.Name, prefabs.Prop));
            }

            return presenters;
        }
    }
}
