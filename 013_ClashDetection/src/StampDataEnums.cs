/*
 * Contract for a stamp list element that combines drawing, filtering, toggling and selection, plus
 * the kinds of stamp category.
 */
using UnityEngine;

public interface IStampListElement : ui6.IDrawable, ui6.IFilterable, ui6.ITogglable, ui6.IHasToggleState, UIHelper.IExist, ui6.IHasMultiSelectedState
{
    string id { get; }

    vim.MarkerPreset TryGetCategoryData();
    vim.MarkerPreset TryGetStampData();
}

public enum StampCategoryType
{
    Regular,
    Copy,
    Recent,
    NoCategory
}
