/*
 * Holds the inspector references for the custom-properties manager: its canvas, list builder and
 * row prefab, and the context menu, main checkbox and search field. It also holds the sortable
 * column headers with their arrows, the add, rename and delete toolbar buttons, and the
 * selection-count label.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using ui;
using ui.common;
using static ralveto.Project.Props5;
using AppProfiler;
using aux;

public class ManageCustomPropertiesViewer : MonoBehaviour
{
    public Canvas canvas;
    public CustomHeightListBuilder5 listBuilder;
    public Button CloseBtn;
    public ManageCustomPropertiesRowElement rowElementPrefab;
    public AppProfiler.Dropdown ContextMenu;
    public MultiStateButton6 MainCheckbox;
    public InputField SearchInputField;

    /// <summary>
    /// The two header buttons are the ones that have up and down arrow objects below, for category
    /// and property.
    /// </summary>
    [Header("Headers")]
    [Space]
    public Button CategoryHeaderButton;
    public Button PropertyHeaderButton;
    public ManageCustomPropertiesColumn CategoryHeader;
    public ManageCustomPropertiesColumn PropertyHeader;
    public ManageCustomPropertiesColumn TypeHeader;
    public ManageCustomPropertiesColumn LiveObjectsHeader;
    public ManageCustomPropertiesColumn DeletedObjectsHeader;
    public GestureSystem gestureSystem;
    public GameObject CategoryArrowDown;
    public GameObject CategoryArrowUp;
    public GameObject PropertyArrowDown;
    public GameObject PropertyArrowUp;

    [Header("Toolbar")]
    [Space]
    public Button BtnAddProp;
    public Button BtnRename;
    public Button BtnDelete;

    [Header("Bottom")]
    [Space]
    public Text selectedOfLabel;
}
