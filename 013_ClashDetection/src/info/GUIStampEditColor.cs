/*
 * Lets the user pick one stamp color, or none, and returns it wrapped in a RefNullable. Awake
 * builds one presenter per value in StampsHelper.StampColors and links them to the list builder
 * once. Refresh then only moves the selection and stores the callback. Clicking a color, the
 * return button, the restore button and ForceClose all go through OnReturnClicked, which reports
 * null when nothing is selected. Clear releases the views and clears the selection, but the color
 * presenters stay for the next use.
 */
using System;
using System.Collections.Generic;
using common;
using ui;
using ui.common;
using ui6;
using UnityEngine;

namespace info
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public class GUIStampEditColor : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer,
		input2.IConsumer, IRefreshableBy<GUIStampEditColor.RefreshData>, IClearable
	{
		/// <summary>
		/// toSelect null means no color is preselected. OnReturn receives null for "no color" or a
		/// wrapped value.
		/// </summary>
		public struct RefreshData
		{
			public RefNullable<markup.ColorTypeEnum> toSelect;
			public bool canSelectNone;
			public Action<RefNullable<markup.ColorTypeEnum>> OnReturn;
		}

		[SerializeField] iGUI.iGUIElement container = null;
		[SerializeField] SelectableColor colorPrefab = null;
		[SerializeField] Element returnButton;
		[SerializeField] Element restoreButton;
		[SerializeField] CustomHeightListBuilderIGUI listBuilder;

		/// <summary>
		/// Filled once in Awake and never emptied, so every refresh reuses the same color
		/// presenters.
		/// </summary>
		private List<SelectableColorPresenter> presenters = new List<SelectableColorPresenter>();
		private ToggleHolder<SelectableColorPresenter> selectonHolder = new ToggleHolder<SelectableColorPresenter>();

		private event Action<RefNullable<markup.ColorTypeEnum>> OnReturn;

		private void Awake()
		{
			returnButton.clickCallback += OnReturnClicked;
			restoreButton.clickCallback += OnRestoreClicked;
			listBuilder.LinkList(new ElementsHolderCustom<SelectableColorPresenter>(presenters));
			colorPrefab.CreatePool(1);
			CreateColors();
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			listBuilder.SetScrollContainerPassive(visible);
		}

		/// <summary>
		/// Always inactive, and Consume and Fill are empty, so this panel takes no input2 input.
		/// </summary>
		bool input2.IToggleConsumer.IsActive
		{
			get
			{
				return false;
			}
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData)
		{
		}

		void input2.IConsumer.Fill(input2.Input2Log log)
		{
		}

		public bool IsOpen()
		{
			return container.enabled;
		}

		public void ToggleVisible(bool visible)
		{
			container.enabled = visible;
			listBuilder.IsActive = visible;
		}

		/// <summary>
		/// Public and used for IRefreshableBy. The selection is set before the callback is stored,
		/// so a selection made here triggers no report.
		/// </summary>
		public void Refresh(RefreshData data)
		{
			InnerRefresh(data.toSelect, data.canSelectNone);
			this.OnReturn = data.OnReturn;
		}

		private void CreateColors()
		{
			foreach (var enumVal in StampsHelper.StampColors)
			{
				SelectableColorPresenter colorPresenter = new SelectableColorPresenter(enumVal, colorPrefab, colorPrefab.height);
				// A click selects the color and reports it at once.
				colorPresenter.OnClick += () =>
				{
					ColorClicked(colorPresenter);
					OnReturnClicked();
				};
				presenters.Add(colorPresenter);
			}
		}

		void IClearable.Clear()
		{
			OnReturn = null;
			// Releases the views only. The presenters list stays filled for reuse.
			listBuilder.Release();
			ClearSelection();
		}

		private void InnerRefresh(RefNullable<markup.ColorTypeEnum> toSelect, bool canSelectNone)
		{
			if (toSelect != null)
			{
				// If the value has no presenter, Find returns null and the selection ends up
				// cleared.
				SelectColor(toSelect.Value);
			}
			else
			{
				ClearSelection();
			}

			restoreButton.setEnabled(canSelectNone);
		}

		private void ColorClicked(SelectableColorPresenter color)
		{
			SelectColor(color);
		}

		/// <summary>
		/// Looks up the presenter whose data equals the enum value, then passes it to the presenter
		/// overload.
		/// </summary>
		private void SelectColor(markup.ColorTypeEnum ecolor)
		{
			SelectableColorPresenter presenter = presenters.Find(s => s.data == ecolor);
			SelectColor(presenter);
		}

		private void ClearSelection()
		{
			// The cast chooses the presenter overload, because a bare null would match both.
			SelectColor((SelectableColorPresenter) null);
		}

		private void SelectColor(SelectableColorPresenter color)
		{
			selectonHolder.Set(color);
		}

		public void ForceClose()
		{
			OnReturnClicked();
		}

		private void OnRestoreClicked()
		{
			ClearSelection();
			OnReturnClicked();
		}

		private void OnReturnClicked()
		{
			if (OnReturn != null)
			{
				if (selectonHolder.current == null)
				{
					OnReturn(null);
				}
				else
				{
					// A new RefNullable wraps the value, so the caller can tell a chosen color
					// apart from null, which means none.
					OnReturn(new RefNullable<markup.ColorTypeEnum>(selectonHolder.current.data));
				}
			}
		}

		private class SelectableColorPresenter : ToggleablePresenter<SelectableColor, markup.ColorTypeEnum>
		{
			public SelectableColorPresenter(markup.ColorTypeEnum data, SelectableColor prefab, float height) : base(data, prefab, height)
			{
			}

			/// <summary>
			/// Updates the view only while one is attached, passing the color and whether it is
			/// toggled.
			/// </summary>
			protected override void RefreshView()
			{
				if (IsViewExist)
				{
					View.Refresh(data, IsToggled);
				}
			}
		}
	}
}
