/*
 * Presents one custom-selection entry of an appearance profile. It holds the selection and its
 * visual operation data, draws them into a bound view, and raises the view's remove, settings,
 * title and change-operation clicks as its own events. The button caption is computed once in the
 * constructor from the selection. The operation can be replaced later through SetOperation, and
 * GetOperation pairs the stored selection with the current operation data.
 */
using static SceneBuilder;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

namespace AppProfiler
{
	public class CustomSelectionPresenter : Presenter<AppearanceProfilerElementVisualOperation>, IVisualOperation
	{
		string title { get { return aux.UserText.AP_Presenters_CustomSelection; } }
		string defaultBtnText { get { return aux.UserText.AP_Presenters_Selection; } }

		private string btnText;
		private VisualOpData opData;
		private SmartSelection smartSelection;
		private Dropdown settingsDropdown;
		private Dropdown operationDropdown;

		public VisualOperationEnum visualOperation { get { return opData.op; } }
		public Color32 operationColor { get { return opData.color; } }
		public ConditionType ConditionType { get; set; }

		public event Action OnClickRemove;
		public event Action OnClickSettings;
		public event Action OnClickOnTitle;
		public event Action OnChangeOperationClicked;

		/// <summary>
		/// Reads the current opData, so the answer can change after SetOperation.
		/// </summary>
		public bool NeedRemoveBeforeApply => this.visualOperation == VisualOperationEnum.None;

		/// <summary>
		/// A fixed height of 72 that does not depend on the caption or the selection.
		/// </summary>
		public float height => 24f + 48f;

		public CustomSelectionPresenter(VisualOperation operation, AppearanceProfilerElementVisualOperation prefab, Dropdown setDropdown, Dropdown operationDropdown) : base(prefab)
		{
			this.opData = VisualOpData.CreateFromOP(operation);
			this.ConditionType = ConditionType.CustomSelection;
			smartSelection = operation.Selection;
			UpdateBtnText();
			settingsDropdown = setDropdown;
			this.operationDropdown = operationDropdown;
		}

		public void RefreshLayout()
		{
			if (this.IsViewExist)
			{
				this.View.RefreshLayoutGroup();
			}
		}

		/// <summary>
		/// The caption stays at the default text unless the selection holds exactly one
		/// SelectionCondition with exactly one id and a SceneBuilder instance exists. In that case
		/// it is the tree model's GetEvvirelName for that id. Example: one condition with ids [7]
		/// gives the name for 7, while two conditions, or one condition with two ids, give the
		/// default.
		/// </summary>
		void UpdateBtnText()
		{
			var btnTxt = this.defaultBtnText;
			if (this.smartSelection.Items.Count == 1 && this.smartSelection.Items[0] is SelectionCondition condition)
			{
				if (condition.Count == 1)
				{
					var id = condition.Items[0];
					if (SceneBuilder.Instance != null)
					{
						btnTxt = SceneBuilder.Instance.TreeModel.GetEvvirelName(id);
					}
				}
			}

			this.btnText = btnTxt;
		}

		public void SetOperation(VisualOpData opData)
		{
			this.opData = opData;

			// With no bound view only the data changes, and RefreshView applies it once a view is
			// attached.
			if (this.IsViewExist)
			{
				this.View.Refresh(this.visualOperation, this.operationColor);
			}
		}

		protected override void RefreshView()
		{
			this.View.Refresh(this.visualOperation, this.operationColor);
			this.View.SetConditionType(this.ConditionType);
			this.View.SetTitle(this.title);
			this.View.SetCustomSelectionBtnText(btnText);
			this.View.SetVisualOperationDropdown(this.operationDropdown);
			this.View.SetSettingsDropdown(this.settingsDropdown);
			// Each refresh clears the search-set changed marker.
			this.View.SetSearchSetIsChanged(false);
		}

		protected override void SubscribeForView()
		{
			this.View.OnClickRemove += Remove_ClickHandler;
			this.View.OnClickSettings += Settings_ClickHandler;
			this.View.OnClickOnTitle += View_ClickOnTitle;
			this.View.OnChangeOperationClicked += View_OnChangeOperationClicked;
		}

		/// <summary>
		/// Must remove exactly the handlers SubscribeForView added, so a reused view stops
		/// forwarding to this presenter.
		/// </summary>
		protected override void UnsubscribeFromView()
		{
			this.View.OnClickRemove -= Remove_ClickHandler;
			this.View.OnClickSettings -= Settings_ClickHandler;
			this.View.OnClickOnTitle -= View_ClickOnTitle;
			this.View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
		}

		private void View_OnChangeOperationClicked()
		{
			this.OnChangeOperationClicked?.Invoke();
		}

		private void View_ClickOnTitle()
		{
			this.OnClickOnTitle?.Invoke();
		}

		private void Remove_ClickHandler()
		{
			this.OnClickRemove?.Invoke();
		}

		private void Settings_ClickHandler()
		{
			this.OnClickSettings?.Invoke();
		}

		public VisualOperation GetOperation()
		{
			return VisualOperation.SafeCreate(this.smartSelection, this.opData);
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
		}
	}
}
