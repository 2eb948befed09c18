/*
 * Holds scene references for a grouping popup: the group, group-name and clash-name components, an
 * add-group dropdown, and Next, Back and Skip All buttons.
 */
using AppProfiler;
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class GroupingPopupView : PopupBaseView
	{
		public GroupsComponent GroupsComponent;
		public GroupNameComponent GroupNameComponent;
		public ClashNameComponent ClashNameComponent;
		public AppProfiler.Dropdown AddNewGroupDropdown;
		public Button ButtonNext;
		public Button ButtonBack;
		public Button ButtonSkipAll;
	}
}
