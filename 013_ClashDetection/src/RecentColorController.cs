/*
 * Keeps the list of recently used colors. Each color is stored once, keyed by its 8-bit Color32
 * value, and its presenter is held both in a dictionary for lookup and in an ordered list shared
 * with RecentColorListBuilder, which creates and lays out the visible elements. New colors go to
 * the end of the list, and the oldest are dropped once there are more than 42. In default mode a
 * click raises OnColorSelected; in delete mode a click removes the color. The list is written to
 * PlayerPrefs as JSON on quit or pause and read back in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using System;
using ui6;
using UnityEngine.UI;

using vim;
using Color = UnityEngine.Color;

public class RecentColorController : MonoBehaviour
{
    private Dictionary<Color32, RecentColorPresenter> dict = new Dictionary<Color32, RecentColorPresenter>();
    private List<RecentColorPresenter> presenters;

    public event Action<Color> OnColorSelected;

    [SerializeField] private Transform colorElementsParent;
    [SerializeField] private RecentColorElement colorElementPrefab;
    [SerializeField] private ToggleButton6 deleteToggleButton;
    [SerializeField] private GameObject bottomLayerDefaultMode;
    [SerializeField] private GameObject bottomLayerDeleteMode;
    [SerializeField] private RecentColorListBuilder listBuilder;
    [SerializeField] private Button deleteModeDoneButton;
    [SerializeField] private ScrollRect scrollRect;

    private const int MaxRecentColorsCount = 42;

    private void Awake()
    {
        // The builder keeps this same list instance, so the list must exist before LinkList and
        // must not be replaced later. Loading runs last, after the builder is linked.
        presenters = new List<RecentColorPresenter>(MaxRecentColorsCount);

        deleteToggleButton.OnClick.AddListener(DeleteToggleBtnHandler);

        listBuilder.LinkList(presenters);
        listBuilder.IsActive = true;

        deleteModeDoneButton.onClick.AddListener(() => ChangeState(WindowStateEnum.Default));

        LoadRecentColors();
    }

    private void OnApplicationQuit()
    {
        SaveRecentColors();
    }

    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            SaveRecentColors();
        }
    }

    /// <summary>
    /// Releases the element's view if one exists, drops the color from both collections and asks
    /// the builder to lay out again. Returns false when the color is not stored.
    /// </summary>
    private bool RemoveColor(Color32 color)
    {
        if (dict.ContainsKey(color))
        {
            var presenter = dict[color];
            if (presenter.IsViewExist)
            {
                presenter.Release();
            }

            presenters.Remove(presenter);
            dict.Remove(color);
            listBuilder.SetIsDirty();
            return true;
        }

        return false;
    }

    public void OnOpen()
    {
        ChangeState(WindowStateEnum.Default);
        UIHelper.SetTopOffset(scrollRect, 0);
    }

    public Color GetRecentColor()
    {
        // Returns white when nothing is stored; otherwise returns the newest entry, which is the
        // last one added.
        if (presenters.Count == 0)
        {
            return Color.white;
        }
        return presenters[presenters.Count - 1].Color;
    }

    private Color32 lastSelectedColor;
    public void SetSelectedColor(Color _color)
    {
        // Converting to Color32 rounds each channel to 8 bits, so nearby colors map to the same
        // key.
        var color32 = (Color32)_color;

        // Only one element is highlighted. The previous one is cleared even if the new color is
        // not stored, and the new key is remembered either way.
        if (dict.ContainsKey(lastSelectedColor))
        {
            dict[lastSelectedColor].SetIsSelected(false);
        }

        if (dict.ContainsKey(color32))
        {
            dict[color32].SetIsSelected(true);
        }

        lastSelectedColor = color32;
    }

    public void AddColor(Color _color)
    {
        var color32 = (Color32)_color;
        // A color that is already stored stays where it is; adding it again does not move it to
        // the newest position.
        if (!dict.ContainsKey(color32))
        {
            var presenter = SpawnRecentColorElement(color32);
            dict[color32] = presenter;
            CheckCount();
            listBuilder.SetIsDirty();
        }
    }

    private RecentColorPresenter SpawnRecentColorElement(Color32 color)
    {
        RecentColorPresenter presenter = null;
        presenter = new RecentColorPresenter(colorElementPrefab, color);
        presenter.OnClick += ColorElement_OnClick;
        presenters.Add(presenter);
        return presenter;
    }

    private void DeleteToggleBtnHandler()
    {
        // When the toggle reports on, the window returns to default mode; otherwise it enters
        // delete mode. ChangeState then sets the toggle to match.
        ChangeState(deleteToggleButton.IsOn.Value ? WindowStateEnum.Default : WindowStateEnum.DeleteRecent);
    }

    private WindowStateEnum state;

    private void ChangeState(WindowStateEnum value)
    {
        state = value;

        bottomLayerDefaultMode.SetActive(state == WindowStateEnum.Default);
        bottomLayerDeleteMode.SetActive(state == WindowStateEnum.DeleteRecent);

        deleteToggleButton.SetState(state == WindowStateEnum.DeleteRecent);
        // Every stored presenter is switched, including those that have no view at the moment, so
        // views created later show the right mode.
        foreach (var pair in dict)
        {
            pair.Value.SetIsRemoveMode(state == WindowStateEnum.DeleteRecent);
        }
    }

    private void ColorElement_OnClick(RecentColorPresenter element)
    {
        // The statistic is recorded for every click, in either mode.
        Statistics.AddStat(StatActionType.TaperecentColorChoosed);
        if (state == WindowStateEnum.Default)
        {
            OnColorSelected?.Invoke((Color)element.Color);
        }
        else
        {
            RemoveColor(element.Color);
        }
    }

    /// <summary>
    /// If there are elements more than maximum then delete older.
    /// </summary>
    private void CheckCount()
    {
        if (presenters.Count > MaxRecentColorsCount)
        {
            var diff = presenters.Count - MaxRecentColorsCount;
            RemoveOldest(diff);
        }
    }

    /// <summary>
    /// Remove older element
    /// </summary>
    private void RemoveOldest(int count)
    {
        // Each successful removal takes index 0, so i is stepped back to stay at 0 while count
        // shrinks. Example: 44 entries with a limit of 42 give count 2, and presenters[0] is
        // removed twice. A failed removal moves on to the next index.
        for (int i = 0; i < count; i++)
        {
            var success = RemoveColor(presenters[i].Color);
            if (success)
            {
                i--;
                count--;
            }
        }
    }

    private const string SaveRecentColorKey = "ColorPicker_RecentColors";

    private void LoadRecentColors()
    {
        // A missing key reads as an empty string, and when no data comes back the list stays
        // empty. Colors are re-added in saved order, oldest first.
        var saveObj = JsonMapper.TryToObject<RecentColorSaveData?>(
                    PlayerPrefs.GetString(SaveRecentColorKey, ""));
        if (saveObj != null)
        {
            foreach (var color in ((RecentColorSaveData)saveObj).Colors)
            {
                AddColor(color);
            }
        }
    }

    private void SaveRecentColors()
    {
        // Saves the colors in list order, so the oldest-first order survives a reload.
        var json = JsonMapper.ToJson(new RecentColorSaveData(presenters));
        PlayerPrefs.SetString(SaveRecentColorKey, json);
        PlayerPrefs.Save();
    }

    [Serializable]
    private struct RecentColorSaveData
    {
        public Color32[] Colors;

        public RecentColorSaveData(List<RecentColorPresenter> list)
        {
            Colors = new Color32[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                Colors[i] = list[i].Color;
            }
        }
    }

    private enum WindowStateEnum
    {
        Default = 0,
        DeleteRecent = 1,
    }
}
