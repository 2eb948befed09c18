/*
 * Region data enters through UpdateData, either passed in or fetched synchronously from Web, and
 * any change of RawRegions triggers Repaint. Repaint destroys the old toggles, clones one per
 * region and selects a default. SelectedItem switches toggles through id2control, updates the
 * header title, raises OnSelectedItemChanged and stores the chosen id in PlayerPrefs. Awake reads
 * that id back so the next build can preselect it. Expanded shows or hides the items area; the
 * expand button toggles it and a click outside folds it shortly after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using iGUI;
using UnityEngine;

/// <summary>
/// Выпадающий список для выбора региона (сервера, на котором работают данные пользователя), на который выполняется первый запрос.
/// Реализован через <see cref="ui.common.ToggleButton"/>, который клонируется для каждого элемента списка.
/// Строится динамически, в зависимости от списков регионов, доступных пользователю этого приложения.
/// Список серверов получается через <see cref="Web"/>
/// </summary>
public class RegionsDropdown : MonoBehaviour
{
    [SerializeField] private ui.common.ToggleButton expandButton;
    [SerializeField] private ui.common.ToggleButton expandButtonTextComponent;
    [Space]
    [SerializeField] private ui.common.Area itemsArea;
    [SerializeField] private Transform itemsContainer;
    [SerializeField] private iGUIScrollView scrollView;
    [SerializeField] private ui.common.ToggleButton itemPrefab;
    /// <summary>
    /// Cap for the visible items area; longer lists scroll inside it.
    /// </summary>
    [SerializeField] private float maxHeight = 204;
    [Space]
    [SerializeField] private string selectedRegionIdKey = "login.selected.region.id.key";
    [SerializeField] private bool autoRegionPresent = true;

    /// <summary>
    /// Maps region id to its toggle; rebuilt on every Repaint.
    /// </summary>
    private readonly Dictionary<string, ui.common.ToggleButton> id2control = new Dictionary<string, ui.common.ToggleButton>();
    private readonly List<ui.common.ToggleButton> toggleItems = new List<ui.common.ToggleButton>();

    private vim.ServerNode _selectedItem;
    private string _lastSelectedInComboBoxRegionId;

    public vim.ServerNode SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem == value)
            {
                return;
            }

            Debug.Log("selected item will changed: " + _selectedItem?.id + " => " + value?.id);

            if (_selectedItem != null)
            {
                // Lookups assume the region is in the current list; Repaint resets _selectedItem
                // first so the old item is not looked up after id2control is cleared.
                id2control[_selectedItem.id].Off();
            }

            _selectedItem = value;

            if (_selectedItem != null)
            {
                id2control[_selectedItem.id].On();
            }

            expandButtonTextComponent.Title = RegionName(_selectedItem);

            OnSelectedItemChanged?.Invoke();

            LastSelectedInComboBoxRegionId = _selectedItem != null ? _selectedItem.id : string.Empty;
        }
    }

    public event System.Action OnSelectedItemChanged;

    private void Awake()
    {
        // Read through the backing field so loading does not write the value back.
        _lastSelectedInComboBoxRegionId = PlayerPrefs.GetString(selectedRegionIdKey, string.Empty);

        itemsArea.clickCallback += () => { };

        // Folding is deferred by 0.1 s rather than done inside the click handler.
        itemsArea.OnExternalClick += () =>
        {
            StartCoroutine(FoldWithDelay());
        };

        expandButton.clickCallback += () =>
        {
            Expanded = !Expanded;
        };
    }

    private string LastSelectedInComboBoxRegionId
    {
        get => _lastSelectedInComboBoxRegionId;
        set
        {
            if (_lastSelectedInComboBoxRegionId == value)
            {
                return;
            }

            _lastSelectedInComboBoxRegionId = value;

            PlayerPrefs.SetString(selectedRegionIdKey, _lastSelectedInComboBoxRegionId);
        }
    }

    private vim.ServerNodes rawRegions;

    public vim.ServerNodes RawRegions
    {
        get => rawRegions;
        private set
        {
            if (rawRegions == value)
            {
                return;
            }
            rawRegions = value;
            Repaint();
        }
    }

    /// <summary>
    /// Without an argument the list is fetched by blocking on the async call and LastRequestResult
    /// is updated; a supplied list leaves LastRequestResult unchanged. Only a different reference
    /// repaints.
    /// </summary>
    public void UpdateData(vim.ServerNodes rawRegions = null)
    {
        if (rawRegions == null)
        {
            UpdateDataSync();
            return;
        }
        RawRegions = rawRegions;
    }

    private void UpdateDataSync()
    {
        (var result, var rawRegions) = Web.GetServersListAsync(default).Result;
        LastRequestResult = result;
        RawRegions = rawRegions;
    }

    public ResultInfo LastRequestResult { get; private set; }

    private async void UpdateDataAsync()
    {
        RawRegions = null;
        (var result, var rawRegions)  = await Web.GetServersListAsync(default);
        RawRegions = rawRegions;
    }

    public void Repaint()
    {
        Repaint(rawRegions, addAuto: autoRegionPresent);
    }

    private void Repaint(vim.ServerNodes rawRegions, bool addAuto)
    {
        (var regions, var defaultItem) = GetWrappedData(rawRegions, addAuto);
        Repaint(regions, defaultItem);
    }

    private (IEnumerable<vim.ServerNode> items, vim.ServerNode defaultItem) GetWrappedData(vim.ServerNodes rawRegions, bool addAuto)
    {
        var items = new List<vim.ServerNode>();
        vim.ServerNode defaultItem = null;

        // The auto region comes first and stays default unless a node matches the saved id.
        // Without it the first node is default and a node matching the saved id replaces it: nodes
        // A, B, C with saved id B give B, with no match A.
        if (addAuto && rawRegions != null)
        {
            defaultItem = rawRegions.auto;
            items.Add(defaultItem);
        }

        if (rawRegions?.nodes != null)
        {
            foreach (var region in rawRegions.nodes)
            {
                var item = region;
                items.Add(item);
                if (region.id == LastSelectedInComboBoxRegionId || defaultItem == null)
                {
                    defaultItem = item;
                }
            }
        }

        return (items, defaultItem);
    }

    private void Repaint(IEnumerable<vim.ServerNode> items, vim.ServerNode current)
    {
        // Items are detached before Destroy, which takes effect later in the frame, so they leave
        // the container now.
        toggleItems.ForEach(a =>
        {
            a.transform.parent = null;
            Destroy(a.gameObject);
        });
        toggleItems.Clear();
        id2control.Clear();
        _selectedItem = null;

        var gap = 3;
        int i = 0;
        var y = 0f;
        var itemHeight = itemPrefab.rect.height;
        foreach (var region in items)
        {
            var item = Instantiate(itemPrefab);
            item.transform.parent = itemsContainer;

            // With a 30-unit prefab and gap 3, items sit at y 0, 33, 66.
            item.order = i;
            item.positionAndSize.y = y;
            item.gameObject.name = string.Format("{0:000}.{1}", i, RegionName(region));

            // Captured per iteration so each click selects its own region.
            var id = region;
            item.clickCallback += () =>
            {
                SelectedItem = id;
                Expanded = false;
            };

            item.Title = RegionName(region);

            toggleItems.Add(item);

            id2control[region.id] = item;

            y += itemHeight + gap;
            i++;
        }

        scrollView.refreshRect();

        // Assigning through the property turns the default's toggle on, sets the title and
        // persists its id.
        SelectedItem = current;

        // Three 30-unit items give 30*3 + 3*2 = 96.
        var scrollAreaHeight = itemHeight * i + gap * (i - 1);
        UpdateLayout(scrollAreaHeight);
    }

    private void UpdateLayout(float height)
    {
        var offsetFix = 10f;
        // Adds 10 and caps at maxHeight: 96 becomes 106, 300 becomes 204 with the default cap.
        var visibleHeight = Mathf.Min(height + offsetFix, maxHeight);
        itemsArea.setHeight(visibleHeight);
        scrollView.areaHeight = height;
        // The expand button is blocked while nothing is selected.
        expandButton.Blocked = SelectedItem == null;
        scrollView.refreshRect();
    }

    private bool _expanded;

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value)
            {
                return;
            }

            _expanded = value;
            // Keeps the button's state index in step with the area: 1 expanded, 0 folded.
            itemsArea.setEnabled(_expanded);
            expandButton.CurrentState = _expanded ? 1 : 0;
        }
    }

    private IEnumerator FoldWithDelay()
    {
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }

    private static string RegionName(vim.ServerNode region)
    {
        // A null region or id "auto" shows the auto-detect caption; other ids are used as
        // localization keys.
        if (region != null && region.id != "auto")
        {
            return aux.UserText.GetLocalizedString(region.id);
        }
        return aux.UserText.AutoDetect;
    }
}
