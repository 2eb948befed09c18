/*
 * Unity field that shows an on/off toggle with an edit button, is refreshed from RefreshData, and
 * is shown or hidden through its container.
 */
using System;
using UnityEngine;
using ui.common;

namespace info
{
	public class ToggleInfoSingleField : MonoBehaviour, IRefreshableBy<ToggleInfoSingleField.RefreshData>, IChangeVisible, IClearable
	{
		[SerializeField]
		private iGUI.iGUIElement container;
		[SerializeField]
		private ToggleButton toggle;
		[SerializeField]
		private GUIInfoButton editButton;

		private GUIInfoButton editButtonController;

		private void Awake() 
		{
			// The button controller is created in Awake around the toggle, so Refresh and Clear
			// must not be called before Awake.
			editButtonController = new GUIInfoButton(toggle);
		}

		void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
		{
			editButtonController.Refresh(data.EditHandler, data.isIntercatable);
			// The bool maps to toggle state 1 for true and 0 for false.
			toggle.CurrentState = data.state ? 1 : 0;
		}

		void IChangeVisible.SetVisible(bool visible)
		{
			container.enabled = visible;
		}

		void IClearable.Clear()
		{
			editButtonController.Clear();
		}

		public struct RefreshData
		{
			public bool state;
			public Action EditHandler;
			public bool isIntercatable;
		}
	}
}
