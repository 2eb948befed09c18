/*
 * Builds the sorting options list: an unread-first toggle followed by a primary and a secondary
 * picker. Each picker adds a header, an ascending tumbler and its item rows to one custom-height
 * list. The pickers come from a factory in Awake, and their change events and the toggle all feed
 * DispatchSelectedOptionsChanged. That method raises OnSelectedOptionsChanged with true for user
 * actions and false when ApplySortingPreset sets values in code. The current choice is read back
 * as a SortingPreset, and a language change recaptions everything and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using ui6;
using UnityEngine;
using Daltalia;

public class MarkerSortingFilter : MonoBehaviour
{
	[SerializeField] private iGUIElement container;
	[SerializeField] private SortingOptionsPickerHeader headerPrefab;
	[SerializeField] private TumblerPrefab tumblerPrefab;
	[SerializeField] private ToggleStrokeButton itemPrefab;
	[SerializeField] private CustomHeightListBuilderIGUI listBuilder;
	[SerializeField] private SortingOptionsUnreadToggle unreadFirst;

	private issue.sorting.SortingOptionsPicker primaryOptionsPicker;
	private issue.sorting.SortingOptionsPicker secondaryOptionsPicker;

	public event Action<bool> OnSelectedOptionsChanged;

	public issue.sorting.ISortingOptionsProvider PrimaryOptionsProvider => primaryOptionsPicker;
	public issue.sorting.ISortingOptionsProvider SecondaryOptionsProvider => secondaryOptionsPicker;
	public bool UnreadFirst => unreadFirst.IsOn;

	private void Awake()
	{
		unreadFirst.OnClick += HandleUnreadFirstToggled;

		// Pools for the header and item prefabs are created before the factory builds pickers from
		// them.
		ObjectPoolExtensions.CreatePool(headerPrefab);
		ObjectPoolExtensions.CreatePool(itemPrefab);

		// The factory is disposed once both pickers are made. The pickers themselves are kept in
		// fields.
		using (var factory = new issue.sorting.SortingOptionsPickerFactory(headerPrefab,
													tumblerPrefab, itemPrefab)) {

			primaryOptionsPicker = factory.Create();
			secondaryOptionsPicker = factory.Create();
		}

		primaryOptionsPicker.OnAscendingChanged += HandlePrimaryAscendingChanged;
		primaryOptionsPicker.OnSortingTypeChanged += HandlePrimarySortingTypeChanged;
		secondaryOptionsPicker.OnAscendingChanged += HandleSecondaryAscendingChanged;
		secondaryOptionsPicker.OnSortingTypeChanged += HandleSecondarySortingTypeChanged;

		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;

		// This first call sets all captions and builds the list for the first time.
		RefreshLocale();
	}

	public void SetContainersPassive(bool passive)
	{
		listBuilder.SetScrollContainerPassive(passive);
	}

	public void ApplySortingPreset(issue.sorting.SortingPreset preset)
	{
		// Presets are normalised first, so Unread is never left as a primary or secondary type.
		preset = FixOldfPreset(preset);

		primaryOptionsPicker.SetSortingType(preset.primary.type);
		primaryOptionsPicker.SetAscending(preset.primary.isAscending);
		secondaryOptionsPicker.SetSortingType(preset.secondary.type);
		secondaryOptionsPicker.SetAscending(preset.secondary.isAscending);
		if (preset.unreadFirst) {
			unreadFirst.SetOn();
		} else {
			unreadFirst.SetOff();
		}

		// false tells listeners that the change came from code rather than from the user.
		DispatchSelectedOptionsChanged(false);
	}

	private issue.sorting.SortingPreset FixOldfPreset(issue.sorting.SortingPreset preset)
	{
		// Берем произвольное изменение с 5.8 - параметры сортировки больше не опциональные,
		// а позицианные. Поэтому при запольнении unreadFirst параметры primary и secondary
		// сдвигаются.
		if (preset.primary.type == issue.sorting.SortingType.Unread) {
			// Example: primary Unread with secondary X gives unreadFirst true, primary X and the
			// default secondary. If both are Unread, unreadFirst is true and both become defaults.
			preset.unreadFirst = true;
			if (preset.secondary.type == issue.sorting.SortingType.Unread) {
				preset.primary = issue.sorting.SortingPreset.DEFAULT.primary;
			} else {
				preset.primary = preset.secondary;
			}
			preset.secondary = issue.sorting.SortingPreset.DEFAULT.secondary;
		}
		// Reached with Unread still in secondary only when primary was not Unread. The secondary
		// is reset to its default, and unreadFirst is left unchanged.
		if (preset.secondary.type == issue.sorting.SortingType.Unread) {
			preset.secondary = issue.sorting.SortingPreset.DEFAULT.secondary;
		}
		return preset;
	}

	public void SetActive(bool active)
	{
		// The scroll position is reset to the top on every call, including deactivation.
		container.setEnabled(active);
		listBuilder.IsActive = active;
		listBuilder.ScrollToTop();
	}

	/// <summary>
	/// Wraps the pickers' current state and the toggle's IsOn into a new preset. IsCurrentPreset
	/// compares against this preset.
	/// </summary>
	public issue.sorting.SortingPreset GetSelectedOptionsAsPreset() =>
		new issue.sorting.SortingPreset(primaryOptionsPicker, secondaryOptionsPicker, unreadFirst.IsOn);

	public bool IsCurrentPreset(issue.sorting.SortingPreset sortingPreset) =>
		sortingPreset.IsSame(GetSelectedOptionsAsPreset());

	private void RefreshLocale()
	{
		primaryOptionsPicker.RefreshLocale(UserText.Primary);
		secondaryOptionsPicker.RefreshLocale(UserText.Secondary);
		unreadFirst.SetCaption(UserText.UnreadFirst);

		RebuildList();
	}

	private void RebuildList()
	{
		// Entry order is the on-screen order: the toggle, then the primary block, then the
		// secondary block.
		var allDrawables = new List<IDrawableCustomHeight>();
		allDrawables.Add(unreadFirst);

		allDrawables.Add(primaryOptionsPicker.HeaderPresenter);
		allDrawables.Add(primaryOptionsPicker.TumblerPresenter);
		foreach (var p in primaryOptionsPicker.ItemPresenters) {
			allDrawables.Add(p);
		}

		allDrawables.Add(secondaryOptionsPicker.HeaderPresenter);
		allDrawables.Add(secondaryOptionsPicker.TumblerPresenter);
		foreach (var p in secondaryOptionsPicker.ItemPresenters) {
			allDrawables.Add(p);
		}

		listBuilder.LinkList(new ElementsHolderCustom<IDrawableCustomHeight>(allDrawables));
	}

	private void HandlePrimaryAscendingChanged(bool value) =>
		DispatchSelectedOptionsChanged(true);

	private void HandleSecondaryAscendingChanged(bool value) =>
		DispatchSelectedOptionsChanged(true);

	private void HandlePrimarySortingTypeChanged(issue.sorting.SortingType value)
	{
		// Choosing a new type resets the direction to that type's default before listeners are
		// notified.
		primaryOptionsPicker.SetAscending(issue.sorting.SortingTypeExtensions.GetDefaultAscending(value));
		DispatchSelectedOptionsChanged(true);
	}

	private void HandleSecondarySortingTypeChanged(issue.sorting.SortingType value)
	{
		secondaryOptionsPicker.SetAscending(issue.sorting.SortingTypeExtensions.GetDefaultAscending(value));
		DispatchSelectedOptionsChanged(true);
	}

	private void HandleUnreadFirstToggled() =>
		DispatchSelectedOptionsChanged(true);

	private void DispatchSelectedOptionsChanged(bool byDirectUserAction)
	{
		OnSelectedOptionsChanged?.Invoke(byDirectUserAction);
	}
}
