/*
 * Project dropdown with a search filter. Model sets the listed projects, and SelectedItem is
 * passed on to the items controller. The title shows the selected project, or a prompt when
 * nothing is selected.
 */
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer.import
{
	public sealed class ProjectSelectionComboBox2 : BaseDynamicComboBox5<ProjectWrapper, ProjectSelectionItemView>
	{
		public readonly EventedProperty<List<ProjectWrapper>> Model = new EventedProperty<List<ProjectWrapper>>();
		public readonly EventedProperty<ProjectWrapper> SelectedItem = new EventedProperty<ProjectWrapper>();

		[Header("Extra data")]
		[SerializeField]
		private Text expandTitleElement;

		[SerializeField]
		private SimpleFilterViewImpl5 searchElement;

		[SerializeField]
		private ProjectSelectionRadioGroup5 itemsGroupElement;

		/// <summary>
		/// The dropdown stays disabled until a project list has been assigned.
		/// </summary>
		protected override bool IsInteractable => Model.Value != null;

		protected override DynamicRadioGroupBase5<ProjectWrapper, ProjectSelectionItemView> ItemsController => itemsGroupElement;

		private FilterImpl<ProjectWrapper> listFilter = new FilterImpl<ProjectWrapper>();

		protected override void Repaint()
		{
			base.Repaint();

			expandTitleElement.text = ItemsController.SelectedItem?.Title ?? UserText.SettingsTransferSelectProject;
		}

		protected override void Start()
		{
			base.Start();

			Model.SetHandlerAndRefresh(model =>
			{
				// A null model is ignored, so the old items stay shown.
				if (model == null) return;

				ItemsController.Models = model;
				// A new list always resets the selection.
				SelectedItem.Value = null;
			});

			SelectedItem.OnChanged += value =>
			{
				ItemsController.SelectedItem = value;
			};

			{
				// The search field's request feeds the filter, and any filter change repaints the
				// list.
				var searchRequest = new NodeSearchRequest(searchElement);
				listFilter.ConnectRequest(searchRequest);

				listFilter.OnFilterChanged += FireRepaintRequest;
				// An item is hidden when it fails the filter.
				ItemsController.IsNodeFilteredExternalChecher += id => listFilter.PassFilter(id) == false;
			}
		}

		// [--] IGetEventedProperty<IExpandableRepaintableComponent>
		public override bool IsExpanded
		{
			get => base.IsExpanded;
			set
			{
				// Collapsing clears the search text, so the next expand shows every project.
				if (base.IsExpanded == value) return;

				base.IsExpanded = value;

				if (base.IsExpanded == false)
				{
					searchElement.Clear();
				}
			}
		}
		// [/--] IGetEventedProperty<IExpandableRepaintableComponent>

		public class NodeSearchRequest : SearchRequest5<ProjectWrapper>
		{
			public override bool MatchFilter(ProjectWrapper item)
			{
				// An inactive search passes every project.
				if (IsActive == false)
				{
					return true;
				}

				// Only the project title is tested against the wildcard pattern.
				if (wildcardRegex.IsMatch(item.Title))
				{
					return true;
				}

				return false;
			}

			public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, true)
			{
			}
		}
	}
}
