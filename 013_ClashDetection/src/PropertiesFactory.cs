/*
 * Builds category and property presenters and supplies the views they bind to, raising
 * OnCreateNewCategory or OnCreateNewProperty for each presenter it creates. Prefabs, the favourite
 * element, the parent transform and the context dropdown are all taken from the PropertiesViewer
 * passed to the constructor. The favourite category uses one existing element that is only shown
 * and hidden, while other categories are spawned from a pool by prefab and recycled.
 */
using PropsHelper;
using System;
using static ralveto.Project.Props5.Search;
using aux;
using AppProfiler;
using UnityEngine;

public class PropertiesFactory
{
    public event Action<PropertiesCategoryPresenter> OnCreateNewCategory;
    public event Action<PropertiesPropertyPresenter> OnCreateNewProperty;

    private PropertiesElementCategory favoriteCategoryElement;
    private PropertiesElementCategory categoryPrefab;
    private PropertiesElementProps propertyPrefab;
    private RectTransform propertiesParentRectTransform;
    private AppProfiler.Dropdown categoryContextDropdown;

    public PropertiesFactory(PropertiesViewer viewer)
    {
        favoriteCategoryElement = viewer.FavoriteCategoryViewer;
        categoryPrefab = viewer.prefabCategory;
        propertyPrefab = viewer.prefabProps;
        propertiesParentRectTransform = viewer.PropertiesParentRT;
        categoryContextDropdown = viewer.CategoryDropDown;
    }

    public PropertiesCategoryPresenter CreateFavoriteCategory()
    {
        // The favourite category gets a fixed "Favorite" name type, while its displayed name comes
        // from UserText.
        var cat = new PropertiesCategoryPresenter(UserText.Properties_Favorite, this, categoryContextDropdown, new PropertyCondition.NameType("Favorite", "Favorite"));
        cat.IsFavorite = true;

        OnCreateNewCategory?.Invoke(cat);

        return cat;
    }

    public PropertiesCategoryPresenter CreateCategoryPresenter(PropertyCondition.NameType categoryNameType)
    {
        var cat = new PropertiesCategoryPresenter(categoryNameType.Value, this, categoryContextDropdown, categoryNameType);
        OnCreateNewCategory?.Invoke(cat);

        return cat;
    }

    public PropertiesElementCategory CreateCategoryElement(PropertiesCategoryPresenter category, Transform parent)
    {
        // Returns the same element for every favourite presenter, only reactivating it, so all
        // favourite presenters share one view.
        if (category.IsFavorite)
        {
            var res = favoriteCategoryElement;
            res.gameObject.SetActive(true);
            return res;
        }

        return ObjectPoolExtensions.Spawn(categoryPrefab, parent);
    }

    public void RecycleCategory(PropertiesElementCategory cat, bool isFavorite)
    {
        // Mirrors CreateCategoryElement: the shared favourite element is only deactivated, never
        // returned to the pool.
        if (isFavorite)
        {
            cat.gameObject.SetActive(false);
            return;
        }

        cat.CallRecycle();
    }

    public PropertiesPropertyPresenter CreateProperty(PropsHelper.PropertyData propData, bool IsEditable)
    {
        var p = new PropertiesPropertyPresenter(propData, propertyPrefab, this, propertiesParentRectTransform, IsEditable);
        OnCreateNewProperty?.Invoke(p);

        return p;
    }

    public PropertiesPropertyPresenter CreateFavoriteProperty(PropsHelper.PropertyData propData, string categoryName, string propName, bool IsEditable)
    {
        var p = new PropertiesPropertyPresenter(propData, propertyPrefab, this, propertiesParentRectTransform, IsEditable);
        // Favourite rows show the source category and property joined by an arrow, for example
        // Dimensions→Length.
        p.SetName(categoryName + "→" + propName);

        OnCreateNewProperty?.Invoke(p);

        return p;
    }
}
