/*
 * Lets the user choose how imported sheets are named, using three toggle buttons mapped to the
 * three naming modes. Init must run first: it labels and wires the buttons, then restores the last
 * saved mode from PlayerPrefs without raising OnNamingChanged. Clicking a different mode saves it
 * and raises the event, while SetValueSilentNotSaveInPrefs changes the mode and does neither.
 */
using System;
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;

public class SheetNamingPicker : MonoBehaviour
{
    [SerializeField]
    private TextButton5 selectedNaming;
    
    [SerializeField]
    private TextButtonToggle5 parsedFilenameBtn;
    [SerializeField]
    private TextButtonToggle5 pageLabelBtn;
    [SerializeField]
    private TextButtonToggle5 fullFilenameBtn;

    private const eNaming DEFAULT_NAMING = eNaming.PARSED_FILENAME;
    private const string keySheetFilenaming = "keySheetFilenaming";

    private Dictionary<eNaming, Data> naming2data;

    public eNaming NamingValue { get; private set; }
    
    public event Action OnNamingChanged;

    public void Init()
    {
        naming2data = new Dictionary<eNaming, Data>();
        naming2data.Add(eNaming.PAGE_LABEL, new Data
        {
            button = pageLabelBtn,
            localizedValue = UserText.GetLocalizedString(UserText.SheetNamingPageLableKey)
        });
        naming2data.Add(eNaming.FULL_FILENAME_AND_PAGE_NUMBER, new Data
        {
            button = fullFilenameBtn,
            localizedValue = UserText.GetLocalizedString(UserText.SheetNamingFullFileNameKey)
        });
        naming2data.Add(eNaming.PARSED_FILENAME, new Data
        {
            button = parsedFilenameBtn,
            localizedValue = UserText.GetLocalizedString(UserText.NewSheetNamingParsedFilenameKey)
        });

        foreach (var kv in naming2data)
        {
            // Each click callback keeps its own copy of the entry, so every button reports its own
            // mode.
            var local = kv;
            var b = kv.Value.button;
            b.Title = local.Value.localizedValue;
            b.clickCallback += () => SetIfNotCurrent(local.Key);
        }

        // When nothing is saved yet, PARSED_FILENAME is used, and the same default is passed as
        // the fallback when converting the stored int back.
        var savedNaming = PlayerPrefs.GetInt(keySheetFilenaming, (int)DEFAULT_NAMING);
        var savedValue = EnumUtil.FromInt(savedNaming, DEFAULT_NAMING);
        ToggleNaming(savedValue, true, true);
    }
    
    public void SetValueSilentNotSaveInPrefs(eNaming value)
    {
        ToggleNaming(value, true, false);
    }
    
    /// <summary>
    /// Clicking the mode that is already active does nothing: no save and no event.
    /// </summary>
    private void SetIfNotCurrent(eNaming naming)
    {
        if (NamingValue != naming)
        {
            ToggleNaming(naming);
        }
    }
    
    private void ToggleNaming(eNaming value, bool silent = false, bool saveInPrefs = true)
    {
        NamingValue = value;

        if (saveInPrefs)
        {
            PlayerPrefs.SetInt(keySheetFilenaming, (int)NamingValue);
        }

        foreach (var kv in naming2data)
        {
            var localValue = kv.Key;
            // Only the button of the selected mode is switched on.
            kv.Value.button.SetState(NamingValue == localValue);
        }
        
        selectedNaming.text = naming2data[NamingValue].localizedValue;

        if (!silent)
        {
            OnNamingChanged?.Invoke();
        }
    }

    /// <summary>
    /// Values are stored in PlayerPrefs as ints, so reordering or inserting members changes what
    /// saved preferences mean.
    /// </summary>
    public enum eNaming
    {
        PAGE_LABEL,
        FULL_FILENAME_AND_PAGE_NUMBER,
        PARSED_FILENAME,
    }

    private struct Data
    {
        public TextButtonToggle5 button;
        public string localizedValue;
    }
}
