/*
 * Creates the presenters of the condition list, each bound to the prefab of its view kind. Awake
 * calls CreatePool on all seven prefabs, so presenters should only be created after this component
 * is awake. Groups receive the factory itself, and the isInGroup flag tells the other presenters
 * whether they sit inside a group.
 */
using System;
using UnityEngine;
using FindItems;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;

public class FindItemsConditionListItemFactory : MonoBehaviour {

    [SerializeField] PropertyConditionView propertyConditionPrefab;
    [SerializeField] SearchSetConditionView searchSetConditionPrefab;
    [SerializeField] SelectionConditionView selectionConditionPrefab;
    [SerializeField] SectionBoxConditionView sectionBoxPrefab;
    [SerializeField] GroupView groupPrefab;
    [SerializeField] LogicalTokenView logicalPrefab;
    [SerializeField] AddTokenView addTokenPrefab;



    // ------------ ITEM CREATION ---------------

    void Awake() {
        propertyConditionPrefab.CreatePool();
        searchSetConditionPrefab.CreatePool();
        selectionConditionPrefab.CreatePool();
        sectionBoxPrefab.CreatePool();
        groupPrefab.CreatePool();
        logicalPrefab.CreatePool();
        addTokenPrefab.CreatePool();
    }

    public LogicalTokenPresenter CreateLogicalItem() {
        return new LogicalTokenPresenter(logicalPrefab);
    } 

    public AddTokenPresenter CreateAddTokenItem() {
        return new AddTokenPresenter(addTokenPrefab);

    }
    /// <summary>
    /// The group receives this factory too, together with the width, flag provider and replace
    /// dropdown.
    /// </summary>
    public GroupPresenter CreateGroup(float availableWidth, Func<PropertyCondition.FlagsEnum> flagsForNewConditionProvider, AppProfiler.Dropdown replaceWithAnotherConditionDropdown) {
        return new GroupPresenter(groupPrefab, this, availableWidth, flagsForNewConditionProvider, replaceWithAnotherConditionDropdown);
    }

    /// <summary>
    /// Only property conditions get the available width; search set, selection and section box
    /// items take just isInGroup.
    /// </summary>
    public PropertyConditionPresenter CreatePropertyConditionItem(bool isInGroup, float availableWidth) {
        return new PropertyConditionPresenter(propertyConditionPrefab, isInGroup, availableWidth);
    }

    public SearchSetConditionPresenter CreateSearchSetConditionItem(bool isInGroup) {
        return new SearchSetConditionPresenter(searchSetConditionPrefab, isInGroup);
    }

    public SelectionConditionPresenter CreateSelectionItem(bool isInGroup) {
        return new SelectionConditionPresenter(selectionConditionPrefab, isInGroup);
    }

    public SectionBoxConditionPresenter CreateSectionBoxItem(bool isInGroup) {
        return new SectionBoxConditionPresenter(sectionBoxPrefab, isInGroup);
    }
}
