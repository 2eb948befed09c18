using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Controller of a gallery: holds its elements in order, the ids of the selected ones and the
	/// focused one, and lays the elements that pass the filter out in rows of cells in the scroll
	/// view. With no element it shows the builder's message, with none passing the filter's.
	/// </summary>
	public class GalleryScrollView : MonoBehaviour
	{
		[SerializeField]
		iGUIScrollView content;
		[SerializeField]
		Element messageElement;
		[SerializeField]
		Vector2 cellSize = new Vector2(220, 180);

		readonly List<GalleryElementModel> elements = new List<GalleryElementModel>();
		readonly HashSet<GalleryElementModel> hidden = new HashSet<GalleryElementModel>();
		List<GalleryElementModel> passed = new List<GalleryElementModel>();
		GalleryElementModel focusedItem;
		Filter<GalleryElementModel> filter;

		/// <summary>
		/// Ids of the selected elements, in the order they were selected.
		/// </summary>
		public sealed class SelectionSet : IEnumerable<string>
		{
			readonly List<string> ids = new List<string>();

			public event Action<int> OnCountWasChanged;

			public int Count => ids.Count;

			public bool Contains(string id) => ids.Contains(id);

			public void Add(string id)
			{
				if (string.IsNullOrEmpty(id) || ids.Contains(id))
					return;
				ids.Add(id);
				OnCountWasChanged?.Invoke(Count);
			}

			public void Remove(string id)
			{
				if (ids.Remove(id))
					OnCountWasChanged?.Invoke(Count);
			}

			public void Clear()
			{
				if (ids.Count == 0)
					return;
				ids.Clear();
				OnCountWasChanged?.Invoke(Count);
			}

			// A copy is enumerated, so elements can be unselected or removed on the way.
			public IEnumerator<string> GetEnumerator() => ids.ToList().GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		public event Action<GalleryElementModel> OnElementWasAdded;
		public event Action<GalleryElementModel> OnElementWasChanged;
		public event Action<GalleryElementModel> OnElementWillRemoved;
		public event Action<GalleryElementModel> OnFocusedItemWasChanged;
		public event Action<GalleryElementModel> OnFocusedItemWillShow;
		public event Action<GalleryElementModel> OnFocusedItemWillHide;

		public SelectionSet SelectedItems { get; } = new SelectionSet();

		public iGUIScrollView Content => content;

		public GalleryElemetsBuilder Builder { get; set; }

		/// Set by the screen while it is shown.
		public bool IsVisible { get; set; }

		public Filter<GalleryElementModel> Filter
		{
			get => filter;
			set
			{
				if (filter != null)
					filter.OnFilterChanged -= FilterChanged;
				filter = value;
				if (filter != null)
					filter.OnFilterChanged += FilterChanged;
			}
		}

		public int Count => elements.Count;

		public int NumberOfFilterPassedElements => passed.Count;

		public bool WasFilterApplied => filter != null && filter.IsActive;

		public GalleryElementModel FocusedItem
		{
			get => focusedItem;
			set
			{
				if (focusedItem == value)
					return;
				focusedItem = value;
				OnFocusedItemWasChanged?.Invoke(focusedItem);
			}
		}

		void FilterChanged()
		{
			Refresh();
		}

		public GalleryElementModel Find(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			return elements.Find(e => e.Id == id);
		}

		public List<GalleryElementModel> FindAll(Predicate<GalleryElementModel> predicate) => elements.FindAll(predicate);

		public void ForEach(Action<GalleryElementModel> action)
		{
			foreach (var element in elements.ToList())
				action(element);
		}

		public bool AddItem2Gallery(GalleryElementModel model)
		{
			if (model == null || Find(model.Id) != null)
				return false;
			elements.Add(model);
			model.OnDataWasChanged += ElementWasChanged;
			OnElementWasAdded?.Invoke(model);
			if (IsVisible)
				Refresh(false);
			return true;
		}

		void ElementWasChanged(GalleryElementModel model, ChangesEnum5 changes)
		{
			OnElementWasChanged?.Invoke(model);
			// A changed kind can change what passes the filter.
			if (changes.Has(ChangesEnum5.Kind) && IsVisible)
				Refresh(false);
		}

		/// Removes the element; the callback gets whether it was in the gallery.
		public bool RemoveElement(GalleryElementModel model, bool refresh = true, Action<bool> callback = null)
		{
			if (model == null || !elements.Contains(model))
			{
				callback?.Invoke(false);
				return false;
			}
			OnElementWillRemoved?.Invoke(model);
			elements.Remove(model);
			hidden.Remove(model);
			passed.Remove(model);
			model.OnDataWasChanged -= ElementWasChanged;
			SelectedItems.Remove(model.Id);
			if (focusedItem == model)
				FocusedItem = null;
			model.Hide();
			if (refresh)
				Refresh(false);
			callback?.Invoke(true);
			return true;
		}

		/// Keeps the element out of the layout until the next refresh.
		public void HideElement(GalleryElementModel model)
		{
			if (model == null || !hidden.Add(model))
				return;
			if (model == focusedItem && model.View != null)
				OnFocusedItemWillHide?.Invoke(model);
			model.Hide();
		}

		public void SelectItem(GalleryElementModel model)
		{
			SelectedItems.Add(model.Id);
			model.VisualState |= GalleryElementModel.VisualStateEnum.Selected;
		}

		public void UnSelectItem(GalleryElementModel model)
		{
			SelectedItems.Remove(model.Id);
			model.VisualState &= ~GalleryElementModel.VisualStateEnum.Selected;
		}

		public void Clear()
		{
			foreach (var model in elements)
			{
				model.OnDataWasChanged -= ElementWasChanged;
				model.Hide();
			}
			elements.Clear();
			hidden.Clear();
			passed.Clear();
			SelectedItems.Clear();
			FocusedItem = null;
			Refresh(false);
		}

		/// Builds the gallery again from its source.
		public void Rebuild()
		{
			Clear();
			Builder?.Build();
		}

		/// The newest elements first.
		public void ReorderElements()
		{
			var ordered = elements.OrderByDescending(e => e.ModificationDate).ToList();
			elements.Clear();
			elements.AddRange(ordered);
		}

		public int Index(string id) => string.IsNullOrEmpty(id) ? -1 : passed.FindIndex(e => e.Id == id);

		public string NextId(string id)
		{
			var index = Index(id);
			return index >= 0 && index + 1 < passed.Count ? passed[index + 1].Id : null;
		}

		public string PreviuosId(string id)
		{
			var index = Index(id);
			return index > 0 ? passed[index - 1].Id : null;
		}

		public void FocusElement(string id)
		{
			var model = Find(id);
			if (model == null)
				return;
			FocusedItem = model;
			CenterTheFocusedItem();
		}

		/// Scrolls so that the focused element's row is in the middle of the view.
		public void CenterTheFocusedItem()
		{
			var index = focusedItem != null ? passed.IndexOf(focusedItem) : -1;
			if (index < 0 || content == null)
				return;
			var row = index / Columns;
			content.scrollToVertical(Mathf.Max(0, row * cellSize.y - (content.rect.height - cellSize.y) * 0.5f));
		}

		int Columns => content == null ? 1 : Mathf.Max(1, (int)(content.rect.width / cellSize.x));

		/// Lays out the elements that pass the filter; the others lose their views.
		/// <param name="centerFocused">Scroll to the focused element afterwards.</param>
		public void Refresh(bool centerFocused = true)
		{
			hidden.Clear();
			var candidates = filter == null ? elements.ToList() : elements.Where(filter.PassFilter).ToList();
			passed = candidates.Where(e => !hidden.Contains(e)).ToList();
			foreach (var model in elements)
			{
				if (passed.Contains(model))
					continue;
				if (model == focusedItem && model.View != null)
					OnFocusedItemWillHide?.Invoke(model);
				model.Hide();
			}
			var columns = Columns;
			for (int i = 0; i < passed.Count; ++i)
			{
				var model = passed[i];
				if (model == focusedItem && model.View == null)
					OnFocusedItemWillShow?.Invoke(model);
				model.Repaint(i % columns * cellSize.x, i / columns * cellSize.y);
			}
			if (content != null)
				content.setAreaHeight((passed.Count + columns - 1) / columns * cellSize.y);
			RefreshMessage();
			if (centerFocused)
				CenterTheFocusedItem();
		}

		void RefreshMessage()
		{
			if (messageElement == null)
				return;
			string message = null;
			if (elements.Count == 0)
				message = Builder != null ? (Builder.IsBuilding ? UserText.Loading : Builder.NoElementsMessage) : null;
			else if (passed.Count == 0)
				message = filter != null ? filter.NoMatchesFoundMessage : null;
			messageElement.setEnabled(!string.IsNullOrEmpty(message));
			messageElement.Title = message ?? string.Empty;
		}
	}
}
