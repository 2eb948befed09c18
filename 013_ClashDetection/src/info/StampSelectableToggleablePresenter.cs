/*
 * Wraps a stamp entry for a grouped, filterable toggle list. The constructor builds a
 * StampSelectableData from the creation data and keeps the original data as creationData. It also
 * stores the group placement, applies the initial toggle state and computes a lowercase filter
 * string. RefreshView sends the toggle state and data to the view only when a view exists.
 */
using System;
using UnityEngine;
using aux;
using ui6;
using ui.groups_list;

namespace info
{
	public class StampSelectableToggleablePresenter :  SelectableToggleablePresenter<SelectAbrInfoElementView, StampSelectableData>, IToggleablePresenterInGroup, IFilterableByString
    {
		public string groupId {get; set;}
		public string orderInGroup {get; set;}
		public string filterString { get; private set; }
		public IStampDataForList creationData { get; private set; }

        protected override void RefreshView()
        {
			if(IsViewExist)
			{
				View.Toggle(IsToggled);
				View.RefreshFromData(data);
			}
        }

		public StampSelectableToggleablePresenter(InitData initData) 
			: base(new StampSelectableData(initData.data as IStampDataForCreation), initData.prefab, initData.height)
		{
            creationData = initData.data;
			this.groupId = initData.groupId;
			this.orderInGroup = initData.orderInGroup;
			Toggle(initData.toggled);

			// The filter string is computed once, in lowercase. Nothing in this class updates it
			// afterwards, even if data changes.
			this.filterString = StampsHelper.GetUICaption(data.Abr, data.Desc).ToLower();
		}

        public struct InitData
		{
			public IStampDataForList data;
			public string groupId;
			public string orderInGroup;
			public SelectAbrInfoElementView prefab;
			public float height;
			public bool toggled;

			public InitData(IStampDataForList data, string groupId, string orderInGroup, SelectAbrInfoElementView prefab, bool toggled)
			{
				this.data = data;
				this.groupId = groupId;
				this.orderInGroup = orderInGroup;
				this.prefab = prefab;
				// Height is read from the prefab, so prefab must not be null when this constructor
				// runs.
				this.height = prefab.height;
				this.toggled = toggled;
			}
		}
	}
}
