/*
 * Searches the names and values of every category's properties against a text filter, marks each
 * match on its property presenter, and moves one highlighted match forward and back. Filter edits
 * and StartRefind both run RefreshFilter. RefreshFilter rebuilds a flat list of matches,
 * highlights the first one and raises RebuildIntervalRequested with that list. A change in the
 * scroll content's height raises the same event, but only while Update keeps ticking the height
 * observer. The prev and next buttons call SelectFinded, which keeps selectedIndex pointing into
 * the current list or at -1.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;

public class PropertiesFinder
{
	public event Action<List<FindedElement>> RebuildIntervalRequested;

	List<PropertiesCategoryPresenter> categories = new List<PropertiesCategoryPresenter>();
	/// <summary>
	/// Flat list of matches, in category order and then property order. A property can appear
	/// twice, once for its name and once for its value.
	/// </summary>
	List<FindedElement> findedElements;
	HeightChangeObserver contentHeightObserver;
	Context context;
	
	/// <summary>
	/// Index into findedElements of the highlighted match, or -1 when no match is highlighted.
	/// </summary>
	int selectedIndex = -1;
	FilterImpl<string> filter = new FilterImpl<string>();

	public PropertiesFinder(List<PropertiesCategoryPresenter> categories, Context context)
	{
        this.context = context;
		findedElements = new List<FindedElement>();
		this.categories = categories;
		contentHeightObserver = new HeightChangeObserver(context.ListBuilderScrollViewContent);
		contentHeightObserver.OnChanged += ContentHeight_ChangeHandler;

		context.SelectPrevFinded.onClick.AddListener(SelectPrev);
		context.SelectNextFinded.onClick.AddListener(SelectNext);

		filter.OnFilterChanged += RefreshFilter;
		filter.ConnectRequest(new StringFilterRequest5(context.FilterView, 0));
	}
	
	public void Clear()
	{
		context.FilterView.Clear();
	}

	private void ContentHeight_ChangeHandler()
	{
		RebuildIntervalRequested?.Invoke(findedElements);
	}
	
	public void Update()
	{

		contentHeightObserver.Tick();
	}
	
	public void StartRefind()
	{
		RefreshFilter();
	}
	
	private void RefreshFilter()
	{
		// The index is reset without calling DeselectElement because every property's find states
		// are rewritten below, and old indices no longer fit the rebuilt list.
		selectedIndex = -1;
		findedElements.Clear();
		if (!context.FilterView.IsNullOrEmpty)
		{
			foreach (var category in categories)
			{
				var currentCategory = category;
				category.ForEachProp(p => 
										{	
											if (filter.PassFilter(p.Name))
											{
												p.NameFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
												findedElements.Add(new FindedElement(currentCategory, p, FindedTarget.NAME));
											}
											else
											{
												p.NameFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
											}

											// The value is tested separately from the name, so a
											// property matching in both adds two entries, with the
											// name entry first.
											if (filter.PassFilter(p.Value))
											{
												p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
												findedElements.Add(new FindedElement(currentCategory, p, FindedTarget.VALUE));
											}
											else
											{
												p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
											}
										}
									);
			}
		}
		else
		{
			foreach (var category in categories)
			{
				category.ForEachProp(p =>
										{
											p.NameFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
											p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
										}
									);
			}
		}

		if (findedElements.Count > 0)
		{
			// Selecting entry 0 also opens its category and replaces the FINDED state set above
			// with SELECTED.
			SelectFinded(0);
		}

		RebuildIntervalRequested?.Invoke(findedElements);
		context.FindLayer.SetActive(findedElements.Count > 0);
	}

	public void SelectNext()
	{
		// With 3 matches and index 2 this gives Min(2, 3) = 2, which equals the current index, so
		// SelectFinded returns early and Next stops at the last match. With no matches it gives -1
		// and nothing changes.
		int nextIndex = Mathf.Min(findedElements.Count - 1, selectedIndex + 1);
		SelectFinded(nextIndex);
	}

	public void SelectPrev()
	{
		// Clamped to 0, so Prev at the start stays put; with no matches this yields -1.
		int nextIndex = Mathf.Max(Mathf.Min(0, findedElements.Count - 1), selectedIndex - 1);
		SelectFinded(nextIndex);
	}

	public void SelectFinded(int i)
	{
		if (selectedIndex == i)
		{
			return;
		}

		if (selectedIndex != -1)
		{
			// The previous match goes back to FINDED, so only one entry shows SELECTED.
			DeselectElement(findedElements[selectedIndex]);
		}
		// Shows a 1-based position: i = 0 with 3 matches passes 1 and 3, and i = -1 passes 0.
		context.FindedObjectsCountLabel.text = string.Format(aux.UserText.NumberOf, i + 1, findedElements.Count);
		
		selectedIndex = i;

		if (i != -1)
		{
			SelectElement(findedElements[selectedIndex]);
		}
	}
	
	private void SelectElement(FindedElement elt)
	{
		
		// A collapsed category is opened before the property is handed to the selection callback.
		if (!elt.Category.IsOpen)
		{
			elt.Category.SetIsOpen(true);
		}

		context.SelectPropertyPresenter(elt.Element);

		if (elt.FindedTarget == FindedTarget.NAME)
		{
			elt.Element.NameFindState = PropertiesPropertyPresenter.FindSelectState.SELECTED;
		}
		else
		{
			elt.Element.ValueFindState = PropertiesPropertyPresenter.FindSelectState.SELECTED;
		}
		
	}

	private void DeselectElement(FindedElement elt)
	{
		if (elt.FindedTarget == FindedTarget.NAME)
		{
			elt.Element.NameFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
		}
		else
		{
			elt.Element.ValueFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
		}
	}
	
	/// <summary>
	/// Holds the scene references and callbacks the finder uses. Because this is a struct it is
	/// copied into the finder, so fields changed later on the caller's copy are not seen here.
	/// </summary>
	public struct Context
	{
		/// <summary>
		/// Only the two callbacks are set here; the caller fills in the public UI fields.
		/// </summary>
		public static Context Create(Action setListBuilderDirtyAct, Action<PropertiesPropertyPresenter> selectPropertyAct) => new Context()
		{
			onSetListBuilderDirtyRequested = setListBuilderDirtyAct,
			onSelectPropertyPresenterRequested = selectPropertyAct,
		};

		public SimpleFilterViewImpl5 FilterView;
		public Text FindedObjectsCountLabel;
		public GameObject FindLayer;
		public RectTransform ListBuilderScrollViewContent;
		public Button SelectNextFinded;
		public Button SelectPrevFinded;

		Action onSetListBuilderDirtyRequested;
		Action<PropertiesPropertyPresenter> onSelectPropertyPresenterRequested;

		public void SetListBuilderDirty() => onSetListBuilderDirtyRequested?.Invoke();
		public void SelectPropertyPresenter(PropertiesPropertyPresenter presenter) => onSelectPropertyPresenterRequested?.Invoke(presenter);
	}

	public struct FindedElement
	{
		public PropertiesCategoryPresenter Category;
		public PropertiesPropertyPresenter Element;
		public FindedTarget FindedTarget;

		public FindedElement(PropertiesCategoryPresenter category, PropertiesPropertyPresenter elt, FindedTarget target)
		{
			Category = category;
			Element = elt;
			FindedTarget = target;
		}
	}

	public enum FindedTarget
	{
		NAME, VALUE
	}

	

}
