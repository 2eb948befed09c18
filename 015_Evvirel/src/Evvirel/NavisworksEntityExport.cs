/*
 * Turns one host model item into an entity. StartEntity opens the entity and stores every property
 * of every category. It passes each property to an id generator chosen by the model type and, when
 * appearance rendering is on, to a material storage, then pushes the item onto the generator's
 * path. DoneEntity pops the generator and material state before closing the entity, so each
 * StartEntity must be matched by one DoneEntity in nested order.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Writes each model item's property categories (its name and type are the host's "Item" category) into the
    /// entity storage; the properties also feed the id generator of the model's source type and the material storage.
    /// </summary>
    public sealed class NavisworksEntityExport : EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        internal readonly MaterialStorage _materialStorage = new MaterialStorage();
        private readonly bool _renderAppearance;

        public NavisworksEntityExport(EntityStorage storage, SceneType modelType, bool renderAppearance)
            : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(modelType, storage);
            _renderAppearance = renderAppearance;
        }

        public int StartEntity(ModelItem modelItem)
        {
            var itemId = StartEntity();
            _materialStorage.StartEntity();

            foreach (var category in modelItem.PropertyCategories)
            {
                // The material storage gets the display name, else the internal name, else an
                // empty string, so it is never given null.
                _materialStorage.UpdateLastCategoryName(category.DisplayName ?? category.Name ?? "");
                foreach (var property in category.Properties)
                {
                    var value = property.Value.ToDisplayString();
                    AddNativeProperty(itemId, category.Name, category.DisplayName, property.Name, property.DisplayName, value);
                    var attrib = TempAttrib;
                    _evvirelIdGenerator.OnAttribute(attrib, value);
                    if (_renderAppearance)
                        _materialStorage.OnAttribute(attrib, value);
                }
            }

            // The path item is pushed only after every property went through OnAttribute, so
            // during those calls this item is not yet on the path.
            _evvirelIdGenerator.PushPathItemFor(itemId, _evvirelIdGenerator.ResolveNodeType(modelItem));
            return itemId;
        }

        /// <summary>
        /// This hides rather than overrides the base method, so the pops run only when the call is
        /// made through a NavisworksEntityExport reference.
        /// </summary>
        public new void DoneEntity()
        {
            _evvirelIdGenerator.PopPathItem();
            _materialStorage.PopEntity();
            base.DoneEntity();
        }

        public void StoreLevels(string gridSystemName, LevelDefCollection levels)
        {
            storage.AddLevelsGrids(gridSystemName, levels, null);
        }
    }
}
