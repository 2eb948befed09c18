/*
 * Wraps one resizable column header view and keeps its width within limits. The starting, minimum
 * and maximum widths come from HeadersBuilderHelper for the header type, and each later width
 * change is clamped before it is passed to the view.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ClashDetection.ResultsPanel;

namespace ClashDetection.ArchivedTestsScreen
{
	public class HeaderPresenter : ResizableColumnBuilder.IHeader
	{
		public enum eHeaderType
		{
			Name,
			Number,
			DeletedAt,
			DeletedBy,
			CreatedAt,
			CreatedBy,
			TotalClashes,
			ClashGroups,
			Issues
		}

		private ResizableHeader view;

		public float Width
		{
			get; private set;
		}

		public float MaxWidth
		{
			get; set;
		}

		public float MinWidth
		{
			get; private set;
		}

		public eHeaderType Type
		{
			get; private set;
		}

		public HeaderPresenter(ResizableHeader view, eHeaderType type)
		{
			this.view = view;
			Type = type;

			Width = HeadersBuilderHelper.GetWidth(type);
			MinWidth = HeadersBuilderHelper.GetMinWidth(type);
			MaxWidth = HeadersBuilderHelper.GetMaxWidth(type);

			view.SetWidth(Width);
		}

		public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
		{
			return view.GetHoverHandler(mousePos);
		}

		public void SetWidth(float w)
		{
			// A MaxWidth of 0 or less means no upper limit. For example, Number (min 50, max 0)
			// given 30 becomes 50 and given 900 stays 900, while Name is held between 100 and 400.
			Width = Mathf.Clamp(w, MinWidth, MaxWidth > 0 ? MaxWidth : float.MaxValue);
			view.SetWidth(Width);
		}

		public void SetPosition(float x)
		{
			view.SetPosition(x);
		}
	}
}
