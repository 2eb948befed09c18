/*
 * A dropdown body with one toggle per condition flag, plus prune and elements-only toggles. Clicks
 * are only reported through events, and the owner pushes the shown states back with RefreshFlags,
 * SetIsPrune and SetElementsOnly. OnClose drops every subscriber, so handlers must be attached
 * again for each opening.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.PropertyCondition;

namespace AppProfiler
{
	public class PropertyConditionFlagsComponent : DropdownComponent
	{
		[SerializeField]
		private RectTransform bodyRT;

		[SerializeField]
		private FlagItem[] flagItems;

		[SerializeField]
		private ToggleButton6 toggleIsPrune;

		[SerializeField]
		private ToggleButton6 toggleElementsOnly;

		[SerializeField]
		private LayoutElement[] rowLayoutElements;

		private bool isActive;
		public override float height => this.bodyRT.rect.height;

		public event Action<FlagsEnum> OnToggleFlag;
		public event Action OnToggleIsPrune;
		public event Action OnToggleElementsOnly;

		public override bool IsActive => this.isActive;

		void Awake()
		{
			foreach (var item in this.flagItems)
			{
				// Each loop iteration has its own item, so every lambda reports its own flag.
				item.toggle.OnClick.AddListener(() =>
				{
					this.OnToggleFlag?.Invoke(item.flag);
				});
			}

			this.toggleIsPrune.OnClick.AddListener(() =>
			{
				this.OnToggleIsPrune?.Invoke();
			});

			this.toggleElementsOnly.OnClick.AddListener(() =>
			{
				this.OnToggleElementsOnly?.Invoke();
			});

			foreach (var item in this.rowLayoutElements)
			{
				// Every row takes the shared UI element height as its minimum height.
				item.minHeight = HelperV5.UIElementHeight;
			}
		}

		public void SetIsPrune(bool value)
		{
			this.toggleIsPrune.SetState(value);
		}

		public void SetElementsOnly(bool value)
		{
			this.toggleElementsOnly.SetState(value);
		}

		public void RefreshFlags(FlagsEnum flags)
		{
			foreach (var item in this.flagItems)
			{
				// A toggle is on when any bit of its flag is set in flags. With flags A|B, the A
				// item is on and a C item is off.
				var isEnabled = (flags & item.flag) != 0;
				item.toggle.SetState(isEnabled);
			}
		}

		public void SetIsActive(bool value)
		{
			this.isActive = value;
			this.gameObject.SetActive(value);
		}

		public override void OnClose()
		{
			this.OnToggleFlag = null;
			this.OnToggleIsPrune = null;
			this.OnToggleElementsOnly = null;
		}

		public override void OnOpen()
		{
		}

		[Serializable]
		private struct FlagItem
		{
			public ToggleButton6 toggle;
			public FlagsEnum flag;
		}
	}
}
