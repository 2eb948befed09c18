/*
 * Builds the context menu for one property category and carries out its actions against the
 * scene's tree model. StartEditCategory refills a single shared option list for the chosen
 * category and hands it to the dropdown, and each option's delegate captures that category.
 * Creating and removing act on the current selection and then raise
 * OnRefreshCurrentPropertiesRequested so a listener can reload the shown properties. Renaming and
 * property creation are passed to the edit-properties window.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using AppProfiler;
using aux;
using static SceneBuilder;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;

namespace PropsHelper
{
	public class CategoryDropdown
	{
		public Dropdown dropdown;
		private IEditPropertyWindow editPropertiesWindow;
		/// <summary>
		/// This list is reused: it is cleared and refilled on every menu refresh, so options from
		/// an earlier category do not linger.
		/// </summary>
		private List<DropdownOptions> options;

		public event Action OnRefreshCurrentPropertiesRequested;

		public CategoryDropdown(Dropdown dropdown, IEditPropertyWindow editPropertiesWindow)
		{
			this.editPropertiesWindow = editPropertiesWindow;
			this.dropdown = dropdown;
			options = new List<DropdownOptions>();
		}

		private void RefreshContextMenu(PropertiesCategoryPresenter category)
		{
			options.Clear();
			// Rename is offered only when management is enabled. Delete and create-property are
			// always listed, and their last argument is read from the assign-or-manage flag when
			// the menu is built.
			if (GlobalObservers.isManageObjectPropertiesEnabled.Value)
			{
				options.Add(new DropdownOptions(UserText.Rename, null, null, delegate
				{
					RenameCategory(category);
				}));
			}
			options.Add(new DropdownOptions(UserText.Delete, null, null, delegate
			{
				RemoveCategory(category);
			}, 0, GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value));
			options.Add(new DropdownOptions(UserText.Properties_CreateNewProperty, null, null, delegate
			{
				CreateCategory(category);
			}, 1, GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value));
			dropdown.SetOptions(options);
		}

		/// <summary>
		/// Collects the selected entities from index 0 up to CountSelected and asks the window to
		/// add a new property under this category for them. The callback requests a refresh only on
		/// true, and nothing happens without a tree model.
		/// </summary>
		private void CreateCategory(PropertiesCategoryPresenter category)
		{
			var treeModel = SceneBuilder.Instance?.TreeModel;
			if (treeModel != null)
			{
				Action<bool> callback = delegate(bool value)
				{
					if (value)
					{
						OnRefreshCurrentPropertiesRequested?.Invoke();
					}
				};
				List<EntityID> entities = new List<EntityID>();
				treeModel.GetSelected(entities, 0, treeModel.CountSelected);
				editPropertiesWindow?.CreateNewPropertyForEntitysCategory(entities, category.CategoryNameType, callback);
			}
		}

		/// <summary>
		/// Deletion waits for confirmation. On OK it deletes each UserAttrib of the category from
		/// all selected entities and skips any other attrib types. A failed deletion is logged and
		/// the loop goes on, and a refresh is requested either way.
		/// </summary>
		private void RemoveCategory(PropertiesCategoryPresenter category)
		{
			string message = string.Format(UserText.Properties_RemoveCustomCategory, category.Name);
			Action<bool> callback = delegate(bool value)
			{
				if (value)
				{
					if (SceneBuilder.Instance?.TreeModel != null)
					{
						List<EntityID> list = new List<EntityID>();
						SceneBuilder.Instance.TreeModel.GetAllSelected(list);
						foreach (PropertiesPropertyPresenter prop in category.props)
						{
							UserAttrib attrib = prop.attribValue.Attrib as UserAttrib;
							if (attrib != null)
							{
								ResultInfo resultInfo = SceneBuilder.Instance.TreeModel.Delete(list, attrib);
								if (!resultInfo.IsOk)
								{
									UnityEngine.Debug.LogError("Can't remove property " + attrib.display_name + ". Reason: " + resultInfo);
								}
							}
						}
					}
					OnRefreshCurrentPropertiesRequested?.Invoke();
				}
			};
			// The statistic is recorded when the dialog opens, before the user answers, and falls
			// back to "0" without a tree model.
			Statistics.AddStat(vim.StatActionType.CustomCategoryRemoved, "objectCount", SceneBuilder.Instance?.TreeModel?.CountSelected.ToString() ?? "0");
			MessageBoxPopup.Instance.ShowConfirmation(message, UserText.OK, UserText.Cancel, callback);
		}

		private void RenameCategory(PropertiesCategoryPresenter category)
		{
			editPropertiesWindow?.RenameCategory(category.CategoryNameType);
		}

		public void StartEditCategory(PropertiesCategoryPresenter category)
		{
			RefreshContextMenu(category);
		}
	}
}
