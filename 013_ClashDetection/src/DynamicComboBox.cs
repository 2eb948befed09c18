/*
 * Drop-down selector over a list of named models. A toggle button shows the selected title, and a
 * radio group lists the items, optionally filtered by a search field. Changes to Models, to the
 * expansion or to the filter only set a repaint flag, and Update performs the repaint once while
 * the expand button is visible. Selection and click events are forwarded straight to the radio
 * group. The list opens only when there is more than one model, and it closes on an item click or
 * on a mouse press outside both the list and the button.
 */
using System;
using System.Collections.Generic;
using ui.common;
using ui5;
using UnityEngine;

public sealed class DynamicComboBox : MonoBehaviour
{
	[SerializeField]
	private ToggleButton expandElement;

	[SerializeField]
	private SimpleFilterViewImpl searchElement;

	[SerializeField]
	private NamedRadioGroup itemsGroupElement;

	[Space]
	[SerializeField]
	private int searchPanelHeight = 52;

	[SerializeField]
	private int bottomGap = 8;

	private bool _doesNeedRepaint;

	private bool _isExpanded;

	private FilterImpl<INamed> listFilter = new FilterImpl<INamed>();

	public EventedProperty<IReadOnlyCollection<INamed>> Models = new EventedProperty<IReadOnlyCollection<INamed>>();

	public INamed SelectedItem
	{
		get
		{
			return this.itemsGroupElement.SelectedItem;
		}
		set
		{
			this.itemsGroupElement.SelectedItem = value;
		}
	}

	public event Action<INamed> SelectedItemWasChanged
	{
		add
		{
			this.itemsGroupElement.OnSelectedItemWasChanged += value;
		}
		remove
		{
			this.itemsGroupElement.OnSelectedItemWasChanged -= value;
		}
	}

	public event Action<INamed> ItemWasClicked
	{
		add
		{
			this.itemsGroupElement.OnItemWasClicked += value;
		}
		remove
		{
			this.itemsGroupElement.OnItemWasClicked -= value;
		}
	}

	private void Repaint()
	{
		// With zero or one model there is nothing to choose: the button becomes passive and shows
		// state 0, and the list stays hidden even if IsExpanded is true.
		bool hasChoice = (this.Models.Value?.Count ?? 0) > 1;
		this.expandElement.Passive = !hasChoice;
		ToggleButton expandButton = this.expandElement;
		int currentState;
		if (!hasChoice || !this.IsExpanded)
		{
			currentState = 0;
		}
		else
		{
			currentState = 1;
		}
		expandButton.CurrentState = currentState;
		this.itemsGroupElement.Holder.setEnabled(hasChoice && this.IsExpanded);
		string text = this.itemsGroupElement.SelectedItem?.Title ?? string.Empty;
		this.expandElement.Title = text;
		this.UpdateLayout();
	}

	private void UpdateLayout()
	{
		if (this.IsExpanded)
		{
			this.UpdateDropDown();
		}
	}

	private void UpdateDropDown()
	{
		// Keeps the list's position and its holder's width. The height is the estimated item
		// height plus the search panel and the bottom gap, e.g. 120 + 52 + 8 = 180.
		Vector2 size = this.EstimateDropDownSize(this.itemsGroupElement);
		Vector2 position = this.itemsGroupElement.Holder.positionAndSize.position;
		Rect positionAndSize = new Rect(position, size);
		this.itemsGroupElement.Holder.setPositionAndSize(positionAndSize);
	}

	private Vector2 EstimateDropDownSize(NamedRadioGroup group)
	{
		float x = group.Holder.rect.width;
		float height = group.EstimateHeight();
		height += (float)this.searchPanelHeight;
		height += (float)this.bottomGap;
		return new Vector2(x, height);
	}

	public void FireRepaintRequest()
	{
		this._doesNeedRepaint = true;
		// The radio group is asked to refresh as well, so its items follow the same change.
		this.itemsGroupElement.FireRefreshRequest();
	}

	public void ResetView()
	{
		this._isExpanded = false;
		this.expandElement.CurrentState = 0;
		this.itemsGroupElement.Holder.setEnabled(false);
		this.FireRepaintRequest();
	}

	private void Start()
	{
		this.Models.OnChanged += delegate(IReadOnlyCollection<INamed> value)
		{
			// The selection is cleared before the new models arrive, so the box starts with no
			// selection after each model change.
			this.itemsGroupElement.SelectedItem = null;
			this.itemsGroupElement.Models = value;
			this.FireRepaintRequest();
		};
		this.expandElement.clickCallback += delegate
		{
			this.IsExpanded = !this.IsExpanded;
		};
		this.itemsGroupElement.OnItemWasClicked += delegate(INamed item)
		{
			this.itemsGroupElement.SelectedItem = item;
			this.IsExpanded = false;
		};
		this.itemsGroupElement.Holder.OnExternalClick += delegate
		{
			if (this.IsExternalClick)
			{
				this.IsExpanded = false;
			}
		};
		if (this.searchElement != null)
		{
			NamedRadioGroup.NodeSearchRequest searchRequest = new NamedRadioGroup.NodeSearchRequest(this.searchElement, 0);
			this.listFilter.ConnectRequest(searchRequest);
			this.listFilter.OnFilterChanged += delegate
			{
				this.itemsGroupElement.ResetView();
				this.FireRepaintRequest();
			};
			// The group treats a model as filtered out when that model fails the search filter.
			this.itemsGroupElement.IsNodeFilteredExternalChecher += ((INamed model) => !this.listFilter.PassFilter(model));
		}
	}

	public bool IsExpanded
	{
		get
		{
			return this._isExpanded;
		}
		set
		{
			if (this._isExpanded == value)
			{
				return;
			}
			this._isExpanded = value;
			this.FireRepaintRequest();
		}
	}

	private bool IsExternalClick
	{
		get
		{
			// Only a left or right press counts; a frame in which the middle button is also
			// pressed is ignored.
			if ((!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2))
			{
				return false;
			}
			if (Event.current == null)
			{
				return false;
			}
			if (this.itemsGroupElement.Holder.rect.Contains(Event.current.mousePosition))
			{
				return false;
			}
			// Presses on the expand button are excluded, so this handler does not act on top of
			// the button's own toggle.
			if (this.expandElement.rect.Contains(Event.current.mousePosition))
			{
				return false;
			}
			return true;
		}
	}

	private void Update()
	{
		// Requests stay pending while the button is hidden and are served once it becomes visible.
		if (!iGUIHelper.IsVisible(this.expandElement))
		{
			return;
		}
		if (this._doesNeedRepaint)
		{
			this.Repaint();
			this._doesNeedRepaint = false;
		}
	}
}
