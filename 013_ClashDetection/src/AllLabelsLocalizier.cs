/*
 * Localizes the iGUILabels under this object, using each label's text at Start as its lookup key.
 * Start drops empty labels and those carrying DontLocalizeThisLabel, copies the remaining texts
 * into keys, subscribes to language changes and applies the current language at once.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using Daltalia.Localization;

public class AllLabelsLocalizier:MonoBehaviour
{
    public iGUILabel[] labels;
    /// <summary>
    /// Original label texts, index-aligned with labels, so every language switch looks up the same
    /// key and never an already translated text; null when no label qualified, which tells
    /// OnDestroy no handler was added.
    /// </summary>
    string[] keys;
    void Start ()
    {
        labels = GetComponentsInChildren<iGUILabel>();

        List<iGUILabel> temp = new List<iGUILabel>();
        foreach (var item in labels) {
            if (!string.IsNullOrEmpty(item.label.text) && item.gameObject.GetComponent<DontLocalizeThisLabel>() == null) {
                temp.Add(item);
            }
        }
        labels = temp.ToArray();

        if (labels == null || labels.Length == 0)
            return;
        keys = new string[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            keys[i] = labels[i].label.text;
        }
        LocalizationImpl.Instance.OnLanguageWasChanged += InstanceOnLanguageChanged;

        InstanceOnLanguageChanged();
    }

    void InstanceOnLanguageChanged()
    {

        for (int i = 0; i < labels.Length; i++)
        {
            if (LocalizationImpl.Instance.CanLocalize(keys[i]))
            {
                labels[i].label.text = LocalizationImpl.Instance.Localize(keys[i]);
            }
        }
    }

    void OnDestroy()
    {
        if (keys != null)
            LocalizationImpl.Instance.OnLanguageWasChanged -= InstanceOnLanguageChanged;
    }
}
