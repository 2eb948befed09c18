/*
 * Builds the Forge gallery table. The generic table presenter gets the Forge comparer, and each
 * Forge item model becomes one row presenter built with the name and property prefabs supplied at
 * construction.
 */
namespace cde.maingallery
{
    using System.Collections.Generic;

    public class ForgeTablePresenter : MainGalleryTablePresenter<IForgeItemModel, ForgeRowPresenter>
    {
        private IMainGalleryTablePrefabs prefabs;

        public ForgeTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(ForgeItemComparer.Instance)
        {
            this.prefabs = prefabs;
        }

        protected override List<ForgeRowPresenter> CreatePresentersFor(List<IForgeItemModel> items)
        {
            var presenters = new List<ForgeRowPresenter>();

            foreach (var item in items)
            {
                // Rows follow the order of the incoming list.
                presenters.Add(new ForgeRowPresenter(item, prefabs.Name, prefabs.Prop));
            }

            return presenters;
        }
    }
}
