using System;

namespace ui6
{
	/// <summary>
	/// The small contracts that list items, their views and buttons share, named by the lists,
	/// holders and presenters that use them.
	/// </summary>
	public interface IClickable
	{
		event Action OnClick;
	}

	public interface IDoubleClickable
	{
		event Action OnDoubleClick;
	}

	public interface IHoverable
	{
		event Action OnBeginHover;
		event Action OnEndHover;
	}

	public interface ITogglable
	{
		void Toggle(bool state);
	}

	public interface IHasToggleState
	{
		bool IsToggled { get; }
	}

	/// <summary>
	/// A view that shows the name its presenter gives it (ToggleNamePresenter, the document picker rows).
	/// </summary>
	public interface INameable
	{
		void SetName(string name);
	}

	public interface ISelectable
	{
		void Select(bool state);
	}

	public interface IHasSelectedState
	{
		bool IsSelected { get; }
	}

	/// <summary>
	/// Set by a list's filter; a filtered item is left out of the layout.
	/// </summary>
	public interface IFilterable
	{
		bool isFiltered { get; set; }
	}

	public interface IStringFilterable
	{
		string filterString { get; }
	}

	public interface IFilterableByString
	{
		string filterString { get; }
	}

	public interface IInteractable
	{
		bool Interactable { get; set; }
	}

	public interface IInteractableButton : IClickable, IInteractable
	{
	}
}
