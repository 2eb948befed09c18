/*
 * Wraps the TextControl required on the same GameObject and re-raises its value changes as a
 * parameterless OnFilterValueChanged event. Clear empties the text.
 */
using System;
using ui.text;
using UnityEngine;

[RequireComponent(typeof(TextControl))]
public class SimpleFilterViewImpl : MonoBehaviour, FilterView
{
    /// <summary>
    /// Callback: OnFilterValueChanged()
    /// </summary>
    public event Action OnFilterValueChanged;
    public TextControl TextField { get; private set; }

    public void Clear()
    {
        if (TextField != null)
            TextField.Value = string.Empty;
    }

    protected virtual void Awake()
    {
        TextField = GetComponent<TextControl>();
    }

    protected virtual void Start()
    {
        // Awake has already fetched TextField, so subscribing in Start finds it set.
        TextField.valueChangeCallback += OnChangeCallback;
    }

    protected virtual void OnChangeCallback(TextControl textControl)
    {
        OnFilterValueChanged?.Invoke();
    }
}
