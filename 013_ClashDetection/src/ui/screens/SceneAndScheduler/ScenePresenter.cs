/*
 * One node of the scene tree, owning two presenters: a main part under mainParent for name, icon,
 * indent and checkbox, and a column part under addParent. It merges both parts' clicks into its
 * own events. A ButtonStatesAggregator links their button controllers so that hover state is shown
 * on the column part. Hierarchy level, column widths, column order and Tick recurse through
 * Children. Expansion is recorded separately as set by the user or by the app, so filtering can
 * expand nodes and a cleared search can restore the user's choice.
 */
using SelInspector;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ui.screens.SceneAndScheduler
{
	public class ScenePresenter: IDrawableCustomHeight
	{
		public         CheckboxState     SelectionState;
		public         HeadData          data;
		public         bool              IsSelected;
		public         bool              IsExpanded;

		private        Transform         mainParent;
		private        Transform         addParent;
		private        SceneMainPresenter  mainPresenter;
		private        SceneAddContainerPresenter    addPresenter;
		private        ButtonStatesAggregator stateAggregator;
		private        bool              IsExpandedByUser;
		private        bool              IsExpandedByApp;
		private        bool              IsFinded = true;
		/// <summary>
		/// True only when both parts have live views; Create and Release rely on this to act on
		/// both parts together.
		/// </summary>
		public         bool              IsViewExist => mainPresenter.IsViewExist && addPresenter.IsViewExist;
		public         List<ScenePresenter> Children = new List<ScenePresenter>();
		public         bool isFiltered {get;set;}
		public         float height => HelperV5.UIElementHeight;
		public         int HierarchyLevel { get; private set; }
		public         ScenePresenter parent { get; private set; }
		public event   Action OnClick;
		public event   Action OnRightClick;
		public event   Action OnCheckboxClick;
		public event   Action OnExpandClick;

		public ScenePresenter( HeadData data
		                     , Transform mainParent
		                     , Transform addParent
		                     , SceneMainElement mainEltPrefab
		                     , SceneAddContainerElement addEltPrefab
		                     )
		{
			this.data = data;
			this.mainParent = mainParent;
			this.addParent = addParent;

			var icon = HelperV5.GetIconForEntity(data.entity, false);
			// Children goes in by reference, so the main part sees children added after
			// construction.
			mainPresenter  = new SceneMainPresenter (mainEltPrefab, data.Name, icon, Children);
			addPresenter = new SceneAddContainerPresenter(addEltPrefab);
			
			stateAggregator = new ButtonStatesAggregator();
			stateAggregator.OnRefreshEvent += StateAggregator_OnRefreshed;

			mainPresenter.OnClick           += ( ) => OnClick?.Invoke();
			mainPresenter.OnRightClick      += ( ) => OnRightClick?.Invoke();
			mainPresenter.OnCheckboxClick   += ( ) => OnCheckboxClick?.Invoke();
			mainPresenter.OnExpandBtnClick  += ( ) => OnExpandClick?.Invoke();
			
			addPresenter.OnClick            += ( ) => OnClick?.Invoke();
			addPresenter.OnRightClick       += ( ) => OnRightClick?.Invoke();

			// Initial selection follows whether the data is loaded.
			SetIsSelected(data.IsLoaded);

			data.OnColumnDataChanged += (type, value) =>
			                            {
				                            if (addPresenter != null)
					                            addPresenter.SetData(type, value);
			                            };
		}

		public ColumnData[] GetColumnsData()
		{
			return addPresenter.datas;
		}

		public void SetName(string name)
		{
			data.Name = name;
			mainPresenter.SetName(name);
		}

		public void SetIsFinded(bool value)
		{
			IsFinded = value;
			RefreshIsFiltered();
		}

		void RefreshIsFiltered()
		{
			isFiltered = !IsFinded;
		}

		public void SetSelectionState(CheckboxState state)
		{
			SelectionState = state;
			mainPresenter.SetSelectionState(state);
		}

		/// <summary>
		/// The node becomes one level deeper than its parent and its subtree follows. For example,
		/// a parent at level 2 puts this node at 3 and its children at 4. A null parent throws
		/// here.
		/// </summary>
		public void SetParent(ScenePresenter parent)
		{
			this.parent = parent;
			SetHierarchyLevel(parent.HierarchyLevel + 1);
		}

		public void RefreshSize(float[] array)
		{
			addPresenter.RefreshSize(array);

			foreach (var child in Children)
				child.RefreshSize(array);
		}

		/// <summary>
		/// Builds one ColumnData per header, in header order and with the header's width, so the
		/// column part follows the current column layout. Column types without a case get an empty
		/// value, and Size is the only column not aligned left.
		/// </summary>
		public void RefreshDataOrder(List<ColumnHeader> columns)
		{
			var array = new ColumnData[columns.Count];

			for (var i = 0; i < array.Length; i++)
			{
				var value = "";
				var alignText = true;

				switch (columns[i].columnType)
				{
					case ColumnType.LastExported:
						value = data.Exported;
						break;
					case ColumnType.LastExportedBy:
						value = data.ExportedBy;
						break;
					case ColumnType.LastSynced:
						value = data.Synced;
						break;
					case ColumnType.LastSyncedBy:
						value = data.SyncedBy;
						break;
					case ColumnType.OriginalName:
						value = data.OriginalName;
						break;
					case ColumnType.Size:
						value     = data.Size;
						alignText = false;
						break;
					case ColumnType.Positioning:
						value = data.Positioning;
						break;
					case ColumnType.UnitTransform:
						value = data.UnitTransform;
						break;
					case ColumnType.EvvirelExportVersion:
						value = data.EvvirelExportVersion;
						break;
					case ColumnType.LinkID:
						value = data.LinkID;
						break;
					default:
						break;
				}

				array[i] = new ColumnData()
				{
					Value = value,
					Width = columns[i].width,
					AlignTextOnLeftSide = alignText,
					Type= columns[i].columnType
				};
			}

			addPresenter.RefreshData(array);

			foreach (var presenter in Children)
				presenter.RefreshDataOrder(columns);
		}

		public void SetHierarchyLevel(int lvl)
		{
			HierarchyLevel = lvl;
			mainPresenter.SetHierarchyLevel(lvl);

			foreach (var child in Children)
				child.SetHierarchyLevel(lvl + 1);
		}

		/// <summary>
		/// Hover state reaches the column part only while the views exist.
		/// </summary>
		void StateAggregator_OnRefreshed(bool value)
		{
			if (IsViewExist)
				addPresenter.SetIsHover(value);
		}

		public void Tick()
		{
			foreach (var child in Children)
				child.Tick();

			stateAggregator.Tick();
		}

		/// <summary>
		/// Calling this again while views exist does nothing. Each part is created under the
		/// transform given at construction. The aggregator is linked only after both views exist,
		/// because the controllers come from the views and are null without them.
		/// </summary>
		public void Create(Transform parent)
		{
			if(IsViewExist)
				return;

			mainPresenter.Create(mainParent);
			addPresenter .Create(addParent);
			stateAggregator.LinkControllers(mainPresenter.GetButtonController(),
													   addPresenter .GetButtonController());
		}

		public void Release()
		{
			// Does nothing without views. The aggregator is cleared before the views are released.
			if(!IsViewExist) return;

			stateAggregator.Clear();

			mainPresenter.Release();
			addPresenter.Release();
		}

		public void SetPosition(float x, float y)
		{
			mainPresenter.SetPosition(x, y);
			addPresenter .SetPosition(x, y);
		}

		public void SetIsSelected(bool value)
		{
			IsSelected = value;

			mainPresenter.SetIsSelected(value);
			addPresenter .SetIsSelected(value);
		}

		/// <summary>
		/// Makes the user's last expansion current again, as done after a search is cleared.
		/// </summary>
		public void RefreshIsExpandedByUser()
		{
			SetIsExpanded(IsExpandedByUser, true);
		}

		/// <summary>
		/// Only the flag for the given source is stored, but IsExpanded and the view always take
		/// the latest value from either source.
		/// </summary>
		public void SetIsExpanded(bool value, bool byUser)
		{
			if (byUser)
				IsExpandedByUser = value;

			else
				IsExpandedByApp = value;

			IsExpanded = value;
			mainPresenter.SetIsExpanded(value);
		}

		private IEnumerable<ScenePresenter> GetEnumerationOfSelfAndChilds(ScenePresenter presenter)
		{
			yield return presenter;

			foreach (var child in presenter.Children)
			{
				var enumeration = GetEnumerationOfSelfAndChilds(child);

				foreach (var childChild in enumeration)
					yield return childChild;
			}
		}
	}
}
