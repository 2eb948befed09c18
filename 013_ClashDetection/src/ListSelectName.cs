/*
 * Shows a filterable, scrollable list of named items and reports the clicked one through
 * OnSelected. Refresh replaces the whole item set and marks each new model as filtered or not
 * against the current search. Each model's click is routed back to HandleClick. LateUpdate then
 * fits the container height to the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class ListSelectName : FilteredScroll<NamesListBuilder, SelectNameModel, SelectNameView>
{
    public Action<IGotName> OnSelected = (IGotName a) => { };
	[SerializeField] private RectTransform listContainer;
	[SerializeField] float maxHeight = 210;

	class ItemSearchRequest : SearchRequest5<SelectNameModel>
	{
		public override bool MatchFilter(SelectNameModel item)
		{
			if (StringRequest == string.Empty)
				return true;

			// A non-empty request passes a name only when the base wildcardRegex matches it and
			// the name is not equal to the request ignoring case, so a name typed out in full is
			// hidden.
			if (!item.name.nameStr.ToLower().Equals(StringRequest.ToLower()) && wildcardRegex.IsMatch(item.name.nameStr))
				return true;

			return false;
		}

		public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, false) { }
    }

    private ItemSearchRequest request;

	public override void Init()
	{
		request = new ItemSearchRequest(filterInput);

		ConnectRequest(request);

		base.Init();
	}
	public void Clear()
	{
		Refresh(new List<IGotName>());
	}
	public void Refresh(List<IGotName> names)
	{
		request.RefreshValue();

        // Every old model is released before items is emptied and rebuilt.
        items.ForEach((it) => it.Release());

		items.Clear();

		for(int i = 0; i < names.Count; i++)
		{
			SelectNameModel newitem = new SelectNameModel(names[i]);
			newitem.OnClick += () => HandleClick(newitem);

			// Filtering is decided once per model here, against whatever the request holds at
			// refresh time.
			newitem.isFiltered = !filter.PassFilter(newitem);

			items.Add(newitem);
		}
		this.listBuilder.SetDirty();
    }

    private void LateUpdate()
    {
        if (!listBuilder.IsActive)
			return;

        // Height is capped at maxHeight. With the default 210, content of 500 gives 210 and
        // content of 120 gives 120.
        var availableHeight = Mathf.Min(maxHeight, listBuilder.GetContentHeight());
		listContainer.sizeDelta = new Vector2(listContainer.sizeDelta.x, availableHeight);
    }
    private void HandleClick(SelectNameModel model)
    {
		OnSelected(model.name);
    }
}
